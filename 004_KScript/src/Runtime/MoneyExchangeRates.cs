namespace KScript.Runtime;

/// <summary>
/// The exchange rates money arithmetic uses when two amounts are in different currencies: those set
/// for this run with @set_exchange_rate(), then the project's money.exchange_rates setting, a map of
/// each currency to the rates it converts at: <c>{ "EUR": { "GBP": 0.8 } }</c> (one EUR buys 0.8 GBP).
/// </summary>
public static class MoneyExchangeRates
{
    private const string HostKey = "KScript.Money.ExchangeRates";

    /// <summary>Registers a rate for this run: one unit of from buys rate units of to.</summary>
    public static void Set(KScriptHost host, string from, string to, object? rate)
    {
        var source = CurrencyType.Find(from) ?? throw new KScriptException($"'{from}' isn't an ISO 4217 currency code.", "Argument");
        var target = CurrencyType.Find(to) ?? throw new KScriptException($"'{to}' isn't an ISO 4217 currency code.", "Argument");
        var value = MoneyType.RequireRate(rate);
        lock (host.Items)
        {
            if (!(host.Items.TryGetValue(HostKey, out var held) && held is Dictionary<string, decimal> rates))
                host.Items[HostKey] = rates = new Dictionary<string, decimal>(StringComparer.Ordinal);
            rates[source.Text + "/" + target.Text] = value;
        }
    }

    /// <summary>The rate from one currency to another: this run's first, then the project's setting.</summary>
    public static bool TryGet(KScriptHost host, string? directory, string from, string to, out decimal rate)
    {
        lock (host.Items)
            if (host.Items.TryGetValue(HostKey, out var held) && held is Dictionary<string, decimal> rates && rates.TryGetValue(from + "/" + to, out rate))
                return true;
        rate = 0;
        if (host.EvaluatingConfig) return false;
        var settings = ConfigValue.For(host, directory).Values;
        if (!ConfigLoader.TryGet(settings, "money.exchange_rates", out var table) || Values.Unwrap(table) is not Dictionary<string, object> byCurrency) return false;
        var entry = byCurrency.FirstOrDefault(e => CurrencyType.Find(e.Key)?.Text == from).Value;
        if (Values.Unwrap(entry) is not Dictionary<string, object> targets) return false;
        var given = targets.FirstOrDefault(e => CurrencyType.Find(e.Key)?.Text == to).Value;
        if (given is null) return false;
        rate = MoneyType.RequireRate(given);
        return true;
    }

    /// <summary>Fails on a money.exchange_rates setting that isn't a map of currencies to rate tables.</summary>
    public static void ValidateSettings(Dictionary<string, object> settings)
    {
        if (!ConfigLoader.TryGet(settings, "money.exchange_rates", out var table) || table is null) return;
        if (Values.Unwrap(table) is not Dictionary<string, object> byCurrency)
            throw new KScriptException("money.exchange_rates should be a map of currencies to their rates, such as { \"EUR\": { \"GBP\": 0.8 } }.", "Config");
        foreach (var (code, rates) in byCurrency)
        {
            if (CurrencyType.Find(code) is null)
                throw new KScriptException($"'{code}' in money.exchange_rates must be an ISO 4217 currency code.", "Config");
            if (MoneyType.RatesProblem(rates) is { } problem)
                throw new KScriptException($"money.exchange_rates.{code}: {problem}", "Config");
        }
    }
}
