/*
 * Records a runnable script example for each member of the core package and registers the @format_
 * commands that turn dates, durations, byte counts, lists and ordinals into words.
 * RegisterExamples hands the builder one large batch of (key, snippet) pairs, then calls
 * RegisterTextExamples and RegisterDateExamples, which each add a further batch to the same
 * builder. A key has one of three forms: "type->name" for a method, "type.name" for a property and
 * "@name" for a function. RegisterHumanFormats declares each command through p.Command with five
 * parts: a signature string, a description, a result type, a handler over CallContext and an
 * example. The date-taking handlers read their date arguments through DateArg.
 */
namespace KScript.Runtime;

/// <summary>The built-in package. Registers type checks, @functions and the methods on values.</summary>
public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>Records an example for each member.</summary>
    private static void RegisterExamples(PackageBuilder p)
    {
        // Every pair is a key and a snippet of script. A snippet is either a bare expression, such
        // as "[1, 2, 3]->map(fn(n) => $n * 10)", or a markup block that sets things up with <let>,
        // <type>, <error>, <config>, <log_provider> or <try> and then shows output through <echo>
        // or runs code through <do>. Some keys, such as list->count, map->count and string->count,
        // share a method name across types, so the part before the arrow picks the receiver. Where
        // a result depends on the machine, the snippet is written to hold anyway. config->sources
        // tests count() >= 0, which is true for any number of sources, and date->timestamp tests >
        // 0 rather than a fixed value.
        p.Examples(
            ("list->flat_map", """<echo>{ [1, 2]->flat_map(fn(n) => [$n, -$n]) }</echo>"""),
            ("list->partition", """<echo>{ [1, 2, 3]->partition(fn(n) => $n->is_odd()) }</echo>"""),
            ("map->pick", """<echo>{ { name: 'Ada', active: true }->pick(['name']) }</echo>"""),
            ("map->omit", """<echo>{ { name: 'Ada', active: true }->omit(['active']) }</echo>"""),
            ("map->deep_merge", """<echo>{ { nav: { order: 1 } }->deep_merge({ nav: { label: 'Home' } }) }</echo>"""),
            ("string->strip", """<echo>{ 'draft-notes.md'->strip(prefix: 'draft-', suffix: '.md') }</echo>"""),
            ("string->normalize_unicode", """<echo>{ ('e' + @char_of(769))->normalize_unicode() }</echo>"""),
            // Any: work on every value, whatever it is.
            ("any->type", "[1, 2]->type()"),
            ("any->to_string", "42->to_string() + '!'"),
            ("any->is_null", "null->is_null()"),
            ("any->or", "''->or('nobody')"),
            ("fn->call", """
<let name="area" value="fn(width, height) => $width * $height" />
<!-- 42, because call gives 6 to width and 7 to height. -->
<echo>{ $area->call(6, 7) }</echo>
<!-- 'Hello Ada'. The brackets end the fn: without them, |> call('Ada') would be part of its body, and nothing would call it. -->
<echo>{ (fn(name) => 'Hello ' + $name) |> call('Ada') }</echo>
"""),
            // Booleans.
            ("bool->not", "true->not()"),
            // Lists.
            ("list->count", "['a', 'b', 'c']->count()"),
            ("list->count_of", "[1, 2, 3, 4]->count_of(fn(n) => $n > 2)"),
            ("list->is_empty", "[]->is_empty()"),
            ("list->first", "['tea', 'coffee']->first()"),
            ("list->last", "['tea', 'coffee']->last()"),
            ("list->at", "['a', 'b', 'c']->at(-1)"),
            ("list->filter", "[1, 2, 3, 4, 5]->filter(fn(n) => $n % 2 == 1)"),
            ("list->reject", "[1, 2, 3, 4, 5]->reject(fn(n) => $n % 2 == 1)"),
            ("list->pluck", "[{ name: 'Joan', age: 82 }, { name: 'Sam', age: 35 }]->pluck([name, age])"),
            ("list->map", "[1, 2, 3]->map(fn(n) => $n * 10)"),
            ("list->find", "[{ id: 1, name: 'Joan' }, { id: 2, name: 'Sam' }]->find(fn(p) => $p.id == 2).name"),
            ("list->any", "[3, 8, 1]->any(fn(n) => $n > 5)"),
            ("list->all", "[3, 8, 1]->all(fn(n) => $n > 0)"),
            ("list->each", """
<do>['a', 'b']->each(fn(x) => $x->upper())</do>
<echo>each runs fn for every item and returns the list.</echo>
"""),
            ("list->reduce", "[1, 2, 3, 4]->reduce(fn(total, n) => $total + $n, 0)"),
            ("list->sort", "[{ name: 'Joan', age: 82 }, { name: 'Sam', age: 35 }]->sort(by: fn(p) => $p.age, order: desc)->map(fn(p) => $p.name)"),
            ("list->max", "[{ name: 'Joan', age: 82 }, { name: 'Sam', age: 35 }]->max(by: .age).name"),
            ("list->min", "[4, 9, 2]->min()"),
            ("list->sum", "[{ price: 2.5 }, { price: 4 }]->sum(fn(item) => $item.price)"),
            ("list->average", "[4, 8, 9]->average()"),
            ("list->group_by", "['apple', 'avocado', 'banana']->group_by(fn(f) => $f->first())"),
            ("list->reverse", "[1, 2, 3]->reverse()"),
            ("list->join", "['a', 'b', 'c']->join(' / ')"),
            ("list->contains", "['tea', 'coffee']->contains('tea')"),
            ("list->index_of", "['a', 'b', 'c']->index_of('c')"),
            ("list->slice", "['a', 'b', 'c', 'd']->slice(1, 3)"),
            ("list->take", "[1, 2, 3, 4]->take(2)"),
            ("list->skip", "[1, 2, 3, 4]->skip(2)"),
            ("list->unique", "[1, 2, 2, 3, 1]->unique()"),
            ("list->push", "[1, 2]->push(3, 4)"),
            ("list->prepend", "[2, 3]->prepend(1)"),
            ("list->insert", "['a', 'c']->insert(1, 'b')"),
            ("list->pop", "[1, 2, 3]->pop()"),
            ("list->remove", "['a', 'b', 'c']->remove('b')"),
            ("list->remove_at", "['a', 'b', 'c']->remove_at(0)"),
            ("list->flatten", "[[1, 2], [3], [4, 5]]->flatten()"),
            ("list->chunk", "[1, 2, 3, 4, 5]->chunk(2)"),
            ("list->zip", "['a', 'b']->zip([1, 2])"),
            ("list->to_map", "[{ id: 'j', name: 'Joan' }, { id: 's', name: 'Sam' }]->to_map(fn(p) => $p.id)"),
            // Maps.
            ("map->keys", "{ name: 'Joan', age: 82 }->keys()"),
            ("map->values", "{ name: 'Joan', age: 82 }->values()"),
            ("map->entries", "{ a: 1, b: 2 }->entries()"),
            ("map->has", "{ name: 'Joan' }->has('age')"),
            ("map->get", "{ name: 'Joan' }->get('age', 0)"),
            ("map->set", "{ name: 'Joan' }->set('age', 82)"),
            ("map->remove", "{ name: 'Joan', age: 82 }->remove('age')"),
            ("map->merge", "{ port: 80, host: 'localhost' }->merge({ port: 8080 })"),
            ("map->count", "{ a: 1, b: 2 }->count()"),
            ("map->is_empty", "{}->is_empty()"),
            ("map->map", "{ apples: 3, pears: 5 }->map(fn(n) => $n * 2)"),
            ("map->filter", "{ apples: 3, pears: 0, plums: 2 }->filter(fn(n) => $n > 0)"),
            // Numbers.
            ("number->round", "3.14159->round(digits: 2)"),
            ("number->floor", "3.7->floor()"),
            ("number->to_date", "1795996800->to_date()->timestamp()"),
            ("number->ceil", "3.2->ceil()"),
            ("number->abs", "-5->abs()"),
            ("number->min", "12->min(10)"),
            ("number->max", "3->max(10)"),
            ("number->clamp", "150->clamp(0, 100)"),
            ("number->bits", "12->bits(and: 10)"),
            ("number->to_number", "'42'->to_number() + 1"),
            ("number->to_int", "9.99->to_int()"),
            ("number->format", "1234567.891->format('N2')"),
            ("number->increment", "41->increment()"),
            ("number->decrement", "43->decrement()"),
            ("number->is_even", "10->is_even()"),
            ("number->is_odd", "10->is_odd()"),
            ("number->times", "3->times(fn(i) => $i * $i)"),
            // Dates.
            ("date->format", "'2026-11-19 14:30'->to_date()->format('dddd d MMMM yyyy, HH:mm')"),
            ("date.year", "'2026-11-19'->to_date().year"),
            ("date.month", "'2026-11-19'->to_date().month"),
            ("date.day", "'2026-11-19'->to_date().day"),
            ("date.hour", "'2026-11-19 14:30'->to_date().hour"),
            ("date.minute", "'2026-11-19 14:30'->to_date().minute"),
            ("date.second", "'2026-11-19 14:30:15'->to_date().second"),
            ("date.weekday", "'2026-11-19'->to_date().weekday"),
            ("date->add", "'2026-11-30'->to_date()->add(months: 3, days: 1)->format()"),
            ("date->subtract", "'2026-11-19'->to_date()->subtract(weeks: 2)->format()"),
            ("date->date", "'2026-11-19 14:30'->to_date()->date()->format('yyyy-MM-dd HH:mm')"),
            ("date->iso", "'2026-11-19 14:30'->to_date()->iso()"),
            ("date->timestamp", "'2026-01-01'->to_date()->timestamp() > 0"),
            // Strings.
            ("string->upper", "'hello'->upper()"),
            ("string->lower", "'HELLO'->lower()"),
            ("string->trim", "'  hello  '->trim() + '!'"),
            ("string->count", "'hello'->count()"),
            ("string->count_of", "'banana'->count_of('a')"),
            ("string->is_empty", "''->is_empty()"),
            ("string->is_blank", "'   '->is_blank()"),
            ("string->contains", "'hello world'->contains('world')"),
            ("string->starts_with", "'kscript.json'->starts_with('kscript')"),
            ("string->ends_with", "'notes.txt'->ends_with('.txt')"),
            ("string->replace", "'Hello, World'->replace(old: 'World', new: 'Joan')"),
            ("string->split", "'a,b,c'->split(',')"),
            ("string->lines", "('one' + @char_of(10) + 'two')->lines()"),
            ("string->chars", "'abc'->chars()"),
            ("string->index_of", "'hello'->index_of('l')"),
            ("string->repeat", "'ab'->repeat(3)"),
            ("string->reverse", "'stressed'->reverse()"),
            ("string->first", "'Joan'->first()"),
            ("string->last", "'Joan'->last()"),
            ("string->slice", "'KScript'->slice(1, 4)"),
            ("string->truncate", "'A long sentence about nothing'->truncate(12)"),
            ("string->pad", "'7'->pad(3, '0', start)"),
            ("string->capitalize", "'hello world'->capitalize()"),
            ("string->title", "'the quick brown fox'->title()"),
            ("string->escape", "'Say \"hi\" > 3'->escape()"),
            ("string->url_encode", "'a b/c?d'->url_encode()"),
            ("string->url_decode", "'a%20b%2Fc'->url_decode()"),
            ("string->to_number", "'3.5'->to_number() * 2"),
            ("string->to_int", "'42'->to_int() + 1"),
            ("string->to_bool", "'yes'->to_bool()"),
            ("string->to_date", "'2026-11-19'->to_date().weekday"),
            ("string->to_base64", "'hello'->to_base64()"),
            ("string->from_base64", "'aGVsbG8='->from_base64()"),
            ("string->md5", "'hello'->md5()"),
            ("string->sha256", "'hello'->sha256()"),
            ("string->matches", "'2026-11-19'->matches('^[0-9]{4}-[0-9]{2}-[0-9]{2}$')"),
            ("string->find_all", "'Call 555-1234 or 555-9876'->find_all('[0-9]{3}-[0-9]{4}')"),
            // Types.
            ("type->check", """
<type name="User" fields="login: string, id: int" />
<echo>{ User->check({ login: 'joan', id: 'seven' })->map(fn(p) => $p.message) }</echo>
"""),
            ("type->schema", """
<type name="User" fields="login: string, id?: int" />
<echo>{ User->schema() }</echo>
"""),
            ("type.fields", """
<type name="User" fields="login: string, id: int" />
<echo>{ User.fields->map(fn(f) => $f.name) }</echo>
"""),
            ("type.name", """
<type name="User" fields="login: string" />
<echo>{ User.name }</echo>
"""),
            ("type->is", """
<type name="User" fields="login: string" />
<type name="Admin" with="User" fields="level: int" />
<let name="joan" value="Admin({ login: 'joan', level: 2 })" />
<echo>{ User->is($joan) } { User->is(Admin) } { Admin->is(User) }</echo>
"""),
            // Errors.
            ("error->is", """
<try>
  <throw value="FileNotFound('No settings.json')" />
  <catch as="err"><echo>{ $err->is(IO) }</echo></catch>
</try>
"""),
            ("error->chain", """
<error name="PersonNotFound" extends="NotFound" />
<try>
  <throw value="PersonNotFound()" />
  <catch as="err"><echo>{ $err->chain() }</echo></catch>
</try>
"""),
            ("error_type.fields", """
<error name="OutOfStock" fields="item: string, left?: int" />
<echo>{ OutOfStock.fields->map(fn(f) => $f.name) }</echo>
"""),
            // config: read by path, check a value and where each comes from.
            ("config->get", """$config->get('server.port', 8080)"""),
            ("config->has", """$config->has('database.url')"""),
            ("config->require", """
<config defaults="{ app: { name: 'Shop' } }" />
<echo>{ $config->require('app.name') }</echo>
"""),
            ("config->environment", """$config->environment()"""),
            ("config->all", """
<config defaults="{ server: { port: 8080 } }" />
<echo>{ $config->all() }</echo>
"""),
            ("config->sources", """$config->sources()->count() >= 0"""),
            ("config->reload", """$config->reload()->get('server.port', 8080)"""),
            ("logger->trace", """
<log_provider type="console" level="trace" />
<do>$log->trace('Looking up the user', { id: 7 })</do>
"""),
            ("logger->debug", """
<log_provider type="console" level="debug" />
<do>$log->debug('Cache miss', { key: 'user:7' })</do>
"""),
            ("logger->info", """<do>$log->info('Order placed', { order: 42, total: 30 })</do>"""),
            ("logger->warn", """<do>$log->warn('Disk is nearly full', { free: '2 GB' })</do>"""),
            ("logger->error", """<do>$log->error('Payment failed', { order: 42 })</do>"""),
            ("logger->fatal", """<do>$log->fatal('Out of memory')</do>"""),
            ("logger->log", """<do>$log->log('warn', 'Retrying', { attempt: 2 })</do>"""),
            ("logger->with", """<do>$log->with({ request: 'abc123' })->info('Handled')</do>"""),
            ("logger->named", """<do>$log->named('payments')->info('Charged the card')</do>"""),
            ("logger->is_enabled", """$log->is_enabled('debug')"""),
            ("logger->entries", """
<log_provider type="memory" />
<do>$log->info('One'); $log->warn('Two')</do>
<echo>{ $log->entries()->map(fn(e) => $e.level + ': ' + $e.message) }</echo>
"""),
            ("logger->flush", """<do>$log->info('Saved'); $log->flush()</do>"""),
            // Functions.
            ("@today", """@today()->format('yyyy-MM-dd HH:mm')"""),
            ("@range", """@range(1, 10, step: 3)"""),
            ("@min", """@min(4, 9, 2)"""),
            ("@max", """@max(4, 9, 2)"""),
            ("@char_of", """@char_of(75) + @char_of(83)"""),
            ("@env", """@env('KSCRIPT_DOCS_EXAMPLE', 'not set')"""),
            ("@has_t", """@has_t('cart.items')"""),
            ("@locale", """@locale()"""),
            ("@locales", """@locales()"""),
            ("@plural", """[0, 1, 5]->map(fn(n) => @plural($n))"""),
            ("@format_number", """@format_number(1234567.891, decimals: 2)"""),
            ("@format_percent", """@format_percent(0.256, decimals: 1)"""),
            ("@format_currency", """@format_currency(19.99, currency: 'EUR', locale: 'fr')"""),
            ("@format_date", """@format_date('2026-11-19'->to_date(), style: 'long')"""));

        // Adds the set-like list methods, the grid and number helpers, the extra map methods and
        // the hashing and reshaping text methods as a separate batch on the same builder.
        RegisterTextExamples(p);
        // Adds the remaining date properties, such as quarter, week and is_weekend, and the
        // methods start_of, end_of, since and is_same. Several of these examples, such as
        // is_future and is_today, are built from @now(), so they read the moment they run rather
        // than a fixed date.
        RegisterDateExamples(p);
    }

    /// <summary>The rest of the date surface.</summary>
    private static void RegisterDateExamples(PackageBuilder p) => p.Examples(
            ("date.quarter", "'2026-11-19'->to_date().quarter"),
            ("date.day_of_year", "'2026-11-19'->to_date().day_of_year"),
            ("date.week", "'2026-11-19'->to_date().week"),
            ("date.days_in_month", "'2028-02-10'->to_date().days_in_month"),
            ("date.is_past", "'2000-01-01'->to_date().is_past"),
            ("date.is_future", "@now()->add(days: 1).is_future"),
            ("date.is_today", "@now().is_today"),
            ("date.is_weekend", "'2026-11-21'->to_date().is_weekend"),
            ("date->start_of", "'2026-11-19 14:30'->to_date()->start_of(month)->format('yyyy-MM-dd HH:mm')"),
            ("date->end_of", "'2026-11-19 14:30'->to_date()->end_of(week, week_start: monday)->format('yyyy-MM-dd HH:mm')"),
            ("date->since", "'2026-11-19'->to_date()->since('1990-12-01'->to_date(), in: years)"),
            ("date->is_same", "'2026-11-19 09:00'->to_date()->is_same('2026-11-30'->to_date(), month)"));

    /// <summary>The text and list additions.</summary>
    private static void RegisterTextExamples(PackageBuilder p) => p.Examples(

            // Lists.
            ("list->difference", "[1, 2, 3, 4]->difference([2, 4])"),
            ("list->intersect", "['tea', 'coffee', 'milk']->intersect(['milk', 'tea'])"),
            ("list->union", "[1, 2, 3]->union([3, 4])"),
            ("list->count_by", "['apple', 'avocado', 'banana']->count_by(fn(f) => $f->first())"),
            ("list->common", "[3, 7, 7, 9, 9, 9]->common(2)"),
            ("list->split", "['tea', 'milk', '', 'juice']->split('')"),
            ("list->product", "[2, 3, 4]->product()"),
            ("list->combinations", "[1, 2, 3]->combinations(2)"),
            ("list->permutations", "['a', 'b', 'c']->permutations()"),
            ("list->scan", "[1, 2, 3, 4]->scan(fn(total, n) => $total + $n)"),
            ("list->cells", "[[1, 2, 3], [4, 5, 6]]->cells(columns)"),
            ("list->shapes", "[['#', '#'], ['#', '#']]->shapes(square, of: '#')->count()"),
            ("string->shapes", "('##' + @char_of(10) + '##')->shapes(square, of: '#')->count()"),
            ("list->positions_of", "('#.' + @char_of(10) + '.#')->grid()->positions_of('#')"),
            ("list->rotate", "[1, 2, 3, 4]->rotate(1)"),
            ("string->numbers", "'x=-3, y=12'->numbers()"),
            ("list->numbers", "['-3 4', 5]->numbers()"),
            ("string->blocks", "('a' + @char_of(10) + @char_of(10) + 'b')->blocks()"),
            ("string->grid", "('#.' + @char_of(10) + '.#')->grid()"),
            ("list->take_while", "[2, 4, 5, 6]->take_while(fn(n) => $n->is_even())"),
            ("list->skip_while", "[2, 4, 5, 6]->skip_while(fn(n) => $n->is_even())"),
            ("list->window", "[1, 2, 3, 4]->window(2)"),
            ("list->replace_at", "['a', 'x', 'c']->replace_at(1, 'b')"),

            // Maps.
            ("map->reject", "{ apples: 3, pears: 0, plums: 2 }->reject(fn(n) => $n > 0)"),
            ("map->any", "{ apples: 3, pears: 0 }->any(fn(n) => $n == 0)"),
            ("map->all", "{ apples: 3, pears: 0 }->all(fn(n) => $n > 0)"),
            // Keeps the matching entry: its key reads as well as its value.
            ("map->find", "{ apples: 3, pears: 0 }->find(fn(n) => $n == 0).key"),
            ("map->reduce", "{ apples: 3, pears: 5 }->reduce(fn(total, n) => $total + $n, 0)"),
            // Rewrites every key and keeps its value.
            ("map->map_keys", "{ first_name: 'Ada' }->map_keys(fn(key) => $key->case(camel))"),
            // Orders the entries by a fn, where list sorts its items.
            ("map->sort", "{ pears: 5, apples: 3, plums: 9 }->sort(by: fn(n) => $n, order: desc)->keys()"),

            // Text: hashed, reshaped and pulled apart.
            ("string->sha1", "'hello'->sha1()"),
            ("string->sha512", "'hello'->sha512()->slice(0, 16)"),
            ("string->hmac", "'{\"id\": 1}'->hmac('whsec_test')"),
            // Rebuilds the text from its words, in the convention naming wants.
            ("string->case", "'Order Total'->case(snake)"),
            ("string->before", "'joan@example.com'->before('@')"),
            ("string->after", "'joan@example.com'->after('@')"),
            ("string->squish", "'  too   many    spaces '->squish()"),
            ("string->words", "'Hello, world! A well-known phrase.'->words()"),
            ("string->wrap", "'The quick brown fox jumps over the lazy dog'->wrap(width: 15)->lines()"),
            ("string->mask", "'4242424242424242'->mask('*', keep_end: 4)"),
            ("string->is_numeric", "['42', '-3.5', 'abc']->map(fn(t) => $t->is_numeric())"));

    /// <summary>The date a value holds.</summary>
    private static DateTime DateArg(object? value) => (DateTime)Values.Unwrap(value)!;

    /// <summary>
    /// Words for the moment, in the reader's language, which a report or an email otherwise writes by hand.
    /// </summary>
    private static void RegisterHumanFormats(PackageBuilder p)
    {
        // Signature positions line up with the handler's reads: date is position 0, from is
        // position 1 (also accepted by name) and locale is position 2. For the example, the
        // handler subtracts from (12:00) from the date (09:00) on the same day, which gives −3
        // hours, or −10800 seconds. The value is negative because the date lies before from.
        // HumanFormats.Relative then turns that count into words for the locale.
        p.Command("format_relative", "date: date, from?: date, locale?",
            "How long ago or ahead a date is, in words for the locale: 3 hours ago, in 2 days, il y a 3 jours. Measured"
            + " from now (which @with_clock() fixes in tests) or from another date.", "string",
            (CallContext c) =>
            {
                // Position 0 is required. DateArg unwraps the script value and unboxes it straight
                // to DateTime, so the argument must unwrap to a DateTime and the cast accepts
                // nothing else.
                var then = DateArg(c.Need(0));
                // The property pattern `{ } f` matches any non-null value, so a from given by
                // position or by name is used as the reference point. When from is left out, the
                // handler uses the host's current time. That clock is the one the description says
                // @with_clock() fixes, so tests get repeatable output.
                var from = c.Arg(1, "from") is { } f ? DateArg(f) : c.Host.Now;
                // SameClock is given both dates, and only its result for then is converted.
                // Wrapping each DateTime in a DateTimeOffset makes the subtraction compare
                // instants rather than raw clock readings. A Utc DateTime gets offset zero, and a
                // Local or Unspecified one gets the machine's local offset. The sign is kept: it
                // is negative when then is earlier than from and positive when it is later.
                var seconds = (new DateTimeOffset(SameClock(then, from)) - new DateTimeOffset(from)).TotalSeconds;
                // The locale is read from position 2, after the two dates, matching its place in
                // the signature.
                var locale = LocaleArg(c, 2);
                // The translator is looked up for the calling interpreter and module, so the
                // wording comes from whatever translations that module sees. The locale and the
                // signed second count are passed alongside it.
                return HumanFormats.Relative(TranslatorFor(c.Interpreter, c.Module), locale, seconds);
            },
            "@format_relative('2026-11-19 09:00'->to_date(), from: '2026-11-19 12:00'->to_date())");

        // Signature positions: duration is position 0 and locale is position 1. The example's
        // 1h30m is 90 minutes, which is 5400 seconds once converted.
        p.Command("format_duration", "duration: duration, locale?",
            "A length of time in words for the locale: 1h30m is 1 hour 30 minutes, 1 heure 30 minutes in fr.", "string",
            (CallContext c) =>
            {
                // Duration.Seconds reads the required first argument as a count of seconds, and
                // the label string names the argument being read. For 1h30m this gives 60 × 60 +
                // 30 × 60 = 5400.
                var seconds = Duration.Seconds(c.Need(0), "@format_duration() duration");
                // The translator and locale are resolved the same way as in format_relative, so
                // both commands word their output from the same translations.
                return HumanFormats.Duration(TranslatorFor(c.Interpreter, c.Module), LocaleArg(c, 1), seconds);
            },
            "@format_duration(1h30m)");

        // Unlike the other commands here, this one passes only the locale and no translator to
        // HumanFormats. binary is read at position 1 and defaults to false, which selects powers
        // of 1000. For the example, 1400000 / 1000² = 1.4 MB. With binary: true it is 1400000 /
        // 1024² ≈ 1.335, which the description shows as 1.3 MiB.
        p.Command("format_bytes", "bytes: number, binary?: bool, locale?",
            "A number of bytes for people: 1.4 MB, in powers of 1000. With binary: true, powers of 1024 (1.3 MiB).",
            "string",
            (CallContext c) => HumanFormats.Bytes(c.Num(0), c.Bool(1, false), LocaleArg(c, 2)),
            "@format_bytes(1400000)");

        // Each item goes through Values.ToStr before joining, so numbers, booleans and other
        // values in the list are joined as their text. style defaults to "and", and only the exact
        // string "or" switches to or-style; any other value falls back to and. The example ['tea',
        // 'coffee', 'milk'] follows the a, b and c form. The locale sits at position 2, after
        // items and style.
        p.Command("format_list", "items: list, style?: and|or, locale?",
            "Items joined for the locale: a, b and c (or a, b or c with style: or).", "string",
            (CallContext c) => HumanFormats.List(TranslatorFor(c.Interpreter, c.Module), LocaleArg(c, 2),
                c.List(0).Select(Values.ToStr).ToList(), c.Str(1, "and") == "or"),
            "@format_list(['tea', 'coffee', 'milk'])");

        // Math.Truncate drops the fraction toward zero before the cast to long, so 23.9 becomes 23
        // and −2.5 becomes −2. Only the whole part decides the suffix, which gives 23rd for the
        // example in en.
        p.Command("format_ordinal", "number: number, locale?",
            "A whole number as an ordinal for the locale: 1st, 2nd, 23rd in en, 1er and 2e in fr.", "string",
            (CallContext c) => HumanFormats.Ordinal(TranslatorFor(c.Interpreter, c.Module), LocaleArg(c, 1),
                (long)Math.Truncate(c.Num(0))),
            "@format_ordinal(23)");
    }
}
