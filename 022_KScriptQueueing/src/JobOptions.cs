namespace KScript.Queueing;

/// <summary>
/// What a job type declares about running (doc/spec/queues.md): where it goes, how many tries it gets,
/// its timeout, what the retries look like, and what makes it unique.
/// </summary>
public sealed class JobOptions
{
    public string Queue { get; set; } = "default";

    /// <summary>The connection the job goes to: one of the project's named ones, else the default.</summary>
    public string? Connection { get; set; }

    public int Tries { get; set; } = 3;

    /// <summary>The job's timeout in seconds.</summary>
    public double Timeout { get; set; } = 60;

    /// <summary>Seconds between attempts, indexed by the number of the attempt that just failed (1-based).</summary>
    public List<double>? Backoff { get; set; }

    /// <summary>The retry deadline in seconds, null for none.</summary>
    public double? RetryUntil { get; set; }

    /// <summary>Exception type names that are retried rather than failed.</summary>
    public List<string> RetryOn { get; set; } = new();

    /// <summary>Exception type names that always go straight to failed.</summary>
    public List<string> FailOn { get; set; } = new();

    /// <summary>The fields that decide the unique id, empty for all of them.</summary>
    public List<string> UniqueBy { get; set; } = new();

    /// <summary>Seconds the unique lock lasts, null forever.</summary>
    public double? UniqueFor { get; set; }

    /// <summary>
    /// With a list, the attempt is clamped to 1..Count, so [10, 30] gives 10 for attempts 0 and 1,
    /// then 30 for every later one. Without a list: 2^attempt, so 2, 4, 8..., capped at
    /// MaxExponential (attempt 10 gives 600, not 1024).
    /// </summary>
    public double BackoffAfter(int attempt)
    {
        if (this.Backoff is { Count: > 0 } values)
        {
            var index = Math.Min(values.Count, Math.Max(1, attempt)) - 1;
            return values[index];
        }

        return Math.Min(MaxExponential, Math.Pow(2, Math.Max(1, attempt)));
    }

    public const double MaxExponential = 600;
}
