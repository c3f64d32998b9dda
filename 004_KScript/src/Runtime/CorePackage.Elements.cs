/*
 * Registers the core package's built-in elements with a PackageBuilder. Each p.Element call pairs
 * an ElementInfo with a handler: the ElementInfo holds the name, help text, content kind,
 * attributes, example and placement rules such as MustBeInside and MustFollow, and the handler
 * receives the running element as run. Handlers read attributes through run, declare names in
 * run.Scope, and return the element's result. Control flow is signalled in one of two ways: by
 * storing a BreakSignal, ContinueSignal or ReturnSignal in Interpreter.Pending, or by throwing a
 * signal or an error. Several elements that belong inside a parent, such as <field>, <case> and
 * <item>, have handlers that only raise an error when run as a statement.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>
/// The built-in elements: flow (if/while/for/match), variables, types, errors,
/// functions, echo and exit. The <c>&lt;elif&gt;</c> and <c>&lt;else&gt;</c>
/// handlers read run.Chain: whether an earlier branch of the chain ran.
/// </summary>
public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// Adds each element definition below to p. A handler's return value is the element's result,
    /// which is null for plain statements and a bool for &lt;if&gt; and &lt;elif&gt;.
    /// </summary>
    private static void RegisterElements(PackageBuilder p)
    {
        // The script root has no attributes of its own. It runs its children in order, and its
        // result is null.
        p.Element(new ElementInfo("kscript", "The root of a script. Everything the script does goes inside.", ContentKind.LineBlock)
          {
              Context = ElementContext.ScriptRoot,
              Example = "<kscript>\n  <echo>Hello!</echo>\n</kscript>",
          },
          run =>
          {
              // RunChildren is used here, while <if>, <elif> and <else> call
              // RunChildrenPassingSignals for their bodies.
              run.RunChildren();
              return null;
          });

        // <let> and <set> share Assign. The declare flag tells it whether to create a new name in
        // the current scope (true) or to change one that already exists (false).
        p.Element(new ElementInfo("let", "Declares a variable in the current scope. The value goes in `value`, or in the element text for longer values. Without `name`, the text is assignment statements such as `$x = 3`.",
                  ContentKind.Expression,
                  attributes:
                  [
                      new("name", AttributeKind.Name, "The variable to declare."),
                      new("value", AttributeKind.Expression, "The initial value. Can be written as the element's text instead."),
                      new("type", AttributeKind.Type, "Convert the value to this type, or fail early: a built-in such as int, an <enum>, a <type>, T[] for a list, T? to allow null.", false, Values.DeclarableTypes.ToArray()),
                      new("const", AttributeKind.Flag, "true makes a later <set> an error."),
                  ])
          {
              Example = "<let name=\"count\" value=\"0\" />\n<let name=\"people\">[{ name: 'Joan', age: 82 }]</let>\n<let>$x = 3</let>",
          }, run => Assign(run, declare: true));

        // Unlike <let>, a <const> is always declared with isConst set, and its name attribute is
        // required.
        p.Element(new ElementInfo("const", "Declares a value that can't change: the same as <let const=\"true\">. Top-level consts are exported to scripts that import this one.",
                  ContentKind.Expression,
                  [
                      new("name", AttributeKind.Name, "The constant to declare.", required: true),
                      new("value", AttributeKind.Expression, "Its value. Can be written as the element's text instead."),
                      new("type", AttributeKind.Type, "Convert the value to this type, or fail early: a built-in such as int, an <enum>, a <type>, T[] for a list, T? to allow null.", false, Values.DeclarableTypes.ToArray()),
                      new("description", AttributeKind.Text, "What the constant is for, shown on hover."),
                  ])
          {
              Role = ElementRole.Constant,
              Example = "<const name=\"max_size\" value=\"10 * 1024\" />",
          },
          run =>
          {
              // The name is read first, because it is also the label used when a conversion fails
              // ("$" + name).
              var name = run.VariableName("name");
              // type is the raw attribute text, such as "int" or "Repo[]". It is null when the
              // attribute is absent, and in that case the value is kept as evaluated.
              var type = run.Raw("type");
              // A value attribute takes precedence over the element's text. Both paths receive the
              // type, so evaluation can take it into account before the explicit conversion below.
              object? value = run.Has("value") ? run.EvalTyped("value", type) : run.EvalContentTyped(type);
              // Conversion runs only when a type was given. The "$" + name label means that for
              // name="max_size" a failure is reported against $max_size.
              if (type is not null)
                  value = Shapes.Convert(run.Interpreter, value, type, "$" + name, run.Scope, run.Module);
              // isConst: true is what makes a later <set> of this name an error.
              run.Scope.Declare(name, value, isConst: true);
              return null;
          });

        // Declares an EnumType as a const in the current scope, under the enum's own name.
        p.Element(new ElementInfo("enum", "Declares a set of named values. `Size.small` is 'small', and a parameter typed with it (`params=\"size: Size\"`) only takes those values, which calls can write bare: `@pack(large)`.", ContentKind.Empty,
                  attributes:
                  [
                      new("name", AttributeKind.Name, "The enum's name, used as a parameter type and as Name (Size.small).", required: true),
                      new("values", AttributeKind.Text, "The values, as a list: `[small, medium, large]` (in XML, `small, medium, large`).", required: true) { NameList = true },
                      new("description", AttributeKind.Text, "What the enum is for, shown on hover."),
                  ])
          {
              Role = ElementRole.Enum,
              Example = "<enum name=\"Size\" values=\"small, medium, large\" />\n<fn name=\"pack\" params=\"size: Size\" value=\"'Packing ' + $size\" />\n<echo>{ @pack(large) }</echo>",
          },
          run =>
          {
              // The values text is checked with EnumValues.Problem before it is read. A malformed
              // list is reported against the values attribute instead of failing inside Read.
              var name = run.VariableName("name");
              if (EnumValues.Problem(name, run.Raw("values")) is { } problem)
                  throw run.Error(problem, "values");
              var values = EnumValues.Read(run.Raw("values"));
              // ThrowIfDeclared runs after the values are parsed but before Declare. A clash with
              // an existing name fails before anything is added to the scope.
              ThrowIfDeclared(run, name, "A type");
              // DeclarationOffset is the start of the element's name span, a position in the
              // module's source, and it is recorded alongside the module. The enum is stored as a
              // const so that it can't be reassigned.
              run.Scope.Declare(name, new EnumType(name, values)
              {
                  Module = run.Module,
                  DeclarationOffset = run.Element.NameSpan.Start,
              }, isConst: true);
              return null;
          });

        // The attribute table here serves as the help and completion data. Building the type from
        // these attributes and from the child <field>, <validate>, <normalize> and <value>
        // elements is left to Shapes.Declare.
        p.Element(new ElementInfo("type", "Declares the shape of some data, such as an API response. `->convert(from: json, as: Repo)`, `Repo($data)`, `<let type=\"Repo\">` and `repo: Repo` parameters check data against it and turn it into a record: a map whose fields the editor knows. Every problem is reported at once, with its JSON path.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("name", AttributeKind.Name, "The type's name, used as `type=\"Repo\"`, `as: Repo` and Repo.", required: true),
                      new("fields", AttributeKind.Map, "A short type's fields on one line, like fn params: `login: string, id: int, avatar_url?: string`. Bigger types list their fields one per line instead (<field> elements).") { For = TypeOptions.For("fields") },
                      new("path", AttributeKind.Path, "A JSON file holding a sample of the data. Its keys become fields; <field> elements and `fields` replace the ones they name.") { For = TypeOptions.For("path") },
                      new("extra", AttributeKind.Keyword, "Keys in the data that the type doesn't list: drop them (the default), keep them, or make them an error. Written in brackets after the type's name: `type Repo(extra: error) { name: string }`.") { Type = "drop|keep|error", For = TypeOptions.For("extra") },
                      new("extends", AttributeKind.Text, "A type whose required method signatures this type implements.") { For = TypeOptions.For("extends") },
                      new("with", AttributeKind.Union, "Other types this one is made from. Types with fields are joined: `with=\"User, Auditable\"` has all their fields and rules, and fits wherever they do. One built-in type, such as `with=\"int\"` or `with=\"handle\"`, makes a type with rules instead of fields: min, max, pattern, one_of, not, <validate>, <normalize> and <value>.", false, Values.DeclarableTypes.ToArray()),
                      new("min", AttributeKind.Text, "The smallest value allowed, read by the base type: a number for int and float, a date for date, a length for text (a handle's name without its @), and a count for lists. `type Age with [int] { min: 0 }`.") { For = TypeOptions.For("min"), ValueHint = "a number, a date, a length or a count" },
                      new("max", AttributeKind.Text, "The largest value allowed, read by the base type: a number for int and float, a date for date, a length for text, and a count for lists. `type Age with [int] { max: 150 }`.") { For = TypeOptions.For("max"), ValueHint = "a number, a date, a length or a count" },
                      new("pattern", AttributeKind.Text, "A regular expression the value's text must match: `/^[a-z0-9-]+$/`. On a type made from a number, the text is its digits, so a pattern of letters is an error. On a type with fields, its named groups fill the fields of the same name, so the type can be made from text.") { For = TypeOptions.For("pattern"), ValueHint = "a regular expression: `/^[a-z]+$/`" },
                      new("parse", AttributeKind.Expression, "On a type with fields: an expression that turns text into a map of the fields, with the text as $value and the pattern's match (if any) as $match.") { For = TypeOptions.For("parse") },
                      new("one_of", AttributeKind.Text, "The only values allowed, each a value of the base type: `[gb, ie]` for a country, `[1, 2, 3]` for an int. Compared after converting and normalising.") { For = TypeOptions.For("one_of"), ValueHint = "a list of values of the base type: `[a, b]`" },
                      new("not", AttributeKind.Text, "Values that aren't allowed, each a value of the base type, such as reserved names: `[@admin, @root]` for a handle.") { For = TypeOptions.For("not"), ValueHint = "a list of values of the base type: `[a, b]`" },
                      new("factory", AttributeKind.Expression, "What a value of this type is made into, once it passes the type's own rules: `factory(label) => try each $label |> NumberEntry, MultiplierEntry`, or `factory: ...` with the value as `$value`. It gives back a value of the type or of a type made from it, which keeps that type wherever it goes. `MicrowaveButton('[*11]')` runs it; `MultiplierEntry('[*11]')` doesn't.") { For = TypeOptions.For("factory"), ValueHint = "an expression of `$value`: `try each $value |> NumberEntry, MultiplierEntry`" },
                      new("description", AttributeKind.Text, "What the type is, shown on hover."),
                  ])
          {
              Role = ElementRole.Type,
              Example = "<type name=\"User\">\n  <field name=\"login\" type=\"string\" />\n  <field name=\"id\" type=\"int\" />\n</type>\n<type name=\"Repo\">\n  <field name=\"name\" type=\"string\" />\n  <field name=\"stars\" type=\"int\" from=\"stargazers_count\" />\n  <field name=\"owner\" type=\"User\" />\n</type>\n<let name=\"repo\" value=\"Repo({ name: 'kscript', stargazers_count: 12, owner: { login: 'robin', id: 1 } })\" />\n<echo>$repo.name has $repo.stars stars</echo>",
          },
          run =>
          {
              // Shapes.Declare builds the type from the running element. The handler then only
              // checks the name and declares it.
              var type = Shapes.Declare(run);
              // The type is looked up and declared under type.ToText(), not the raw name
              // attribute, so the duplicate check and the declaration use the same key.
              ThrowIfDeclared(run, type.ToText(), "A type");
              run.Scope.Declare(type.ToText(), type, isConst: true);
              return null;
          });

        // Declares an error type as a const, so that throw, catch and constructor calls can refer
        // to it by name.
        p.Element(new ElementInfo("error", "Declares an error type. `throw NotFound(id: 42)` raises one, `catch NotFound as e` catches it and the error types that extend it, and `$e.id` reads its fields. A `status` (its own or a parent's) is the HTTP status a KScript.Http route answers with when nothing catches it.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("name", AttributeKind.Name, "The error type's name, starting with a capital letter: NotFound, PaymentFailed.", required: true),
                      new("extends", AttributeKind.Error, "The error type it is a kind of, such as Validation or another <error>. `catch` of that type catches this one too, and it inherits its fields, message and status. Defaults to Error."),
                      new("message", AttributeKind.Template, "The message, with the fields as variables: `No {$kind} with id {$id}`. `throw NotFound(id: 1, message: '...')` gives one instead."),
                      new("status", AttributeKind.Text, "The HTTP status a KScript.Http route answers with, such as 404. Inherited from the type it extends."),
                      new("fields", AttributeKind.Map, "The fields on one line, like fn params: `id: int, kind: string = 'item'`."),
                      new("description", AttributeKind.Text, "What the error means, shown on hover."),
                  ])
          {
              Role = ElementRole.Error,
              Example = "<error name=\"PersonNotFound\" extends=\"NotFound\" fields=\"id: int\" message=\"No person with id {$id}\" />\n<try>\n  <throw value=\"PersonNotFound(id: 42)\" />\n  <catch type=\"NotFound\" as=\"e\">\n    <echo>{ $e.message } ({ $e.status })</echo>\n  </catch>\n</try>",
          },
          run =>
          {
              // DeclareError builds the error type from the element. The duplicate check and the
              // declaration both use its Name, with "An error type" as the label in a clash
              // message.
              var type = DeclareError(run);
              ThrowIfDeclared(run, type.Name, "An error type");
              run.Scope.Declare(type.Name, type, isConst: true);
              return null;
          });

        // Every handler from here through <value> only throws. These elements carry data for the
        // enclosing declaration, and running one on its own is reported as being in the wrong
        // place.
        p.Element(new ElementInfo("field", "One field of a <type>, <error>, <model> or <job>: in a .kscript file, one line of the block, `stars: int from stargazers_count`.",
                  ContentKind.Empty,
                  [
                      new("name", AttributeKind.Text, "The field's name. End it with ? to make it optional.", required: true),
                      new("type", AttributeKind.Type, "The field's type: a built-in such as string or int, an <enum>, another <type>, T[] for a list, T? to allow null. Defaults to any.", false, Values.DeclarableTypes.ToArray()),
                      new("from", AttributeKind.Text, "Where to read the value, when it isn't the field's name: `stargazers_count`, `owner.login`, `items[0].name`."),
                      new("default", AttributeKind.Expression, "The value when the data has none (makes the field optional)."),
                      new("optional", AttributeKind.Flag, "true lets the value be missing or null."),
                      new("value", AttributeKind.Expression, "Works the field out from the others (they are $name) instead of reading it: `$first + ' ' + $last`."),
                      new("min", AttributeKind.Text, "The smallest value allowed: a number, a date, or the length of text or a list."),
                      new("max", AttributeKind.Text, "The largest value allowed: a number, a date, or the length of text or a list."),
                      new("pattern", AttributeKind.Text, "A regular expression the value's text must match."),
                      new("one_of", AttributeKind.Text, "The only values allowed: `gb, ie` or `['gb', 'ie']`."),
                      new("not", AttributeKind.Text, "Values that aren't allowed, such as reserved names."),
                      new("description", AttributeKind.Text, "What the field holds, shown on hover and completion."),
                      new("private", AttributeKind.Flag, "true keeps the field to the type's own methods: other code can't read, set or pass it. In a .kscript file, `private count: int`."),
                  ])
          {
              // MustBeInside names six possible parents, while the runtime message names four. The
              // list is what describes where the element is allowed.
              Role = ElementRole.Field,
              Example = "<type name=\"Repo\">\n  <field name=\"name\" type=\"string\" />\n  <field name=\"stars\" type=\"int(min: 0)\" from=\"stargazers_count\" />\n  <field name=\"topics\" type=\"string[]\" default=\"[]\" />\n</type>\n<let name=\"repo\" value=\"Repo({ name: 'kscript', stargazers_count: 42 })\" />\n<echo>{ $repo.name } has { $repo.stars } stars and { $repo.topics->count() } topics</echo>",
              MustBeInside = ["type", "error", "model", "job", "event", "construct"],
          },
                  run => { throw run.Error("<field> must be directly inside <type>, <error>, <model> or <job>."); });

        // Like <field>, <construct> has no runtime behaviour of its own. Running it directly as a
        // statement is an error.
        p.Element(new ElementInfo("construct", "A type's constructor. Its fields are what a caller may pass, as `Point(x: 1)` or as a component's attributes, and every other field of the type is the value's own state. The statements run once when a value is made, with the fields as variables they can set. In a .kscript file: `construct({ x: number, y: number = 0 }) { ... }`.",
                  ContentKind.LineBlock,
                  [
                      new("description", AttributeKind.Text, "What the constructor does, shown on hover."),
                  ])
          {
              MustBeInside = ["type"],
              Example = "<type name=\"Point\">\n  <construct>\n    <field name=\"x\" type=\"number\" />\n    <field name=\"y\" type=\"number\" default=\"0\" />\n    <set name=\"sum\" value=\"$x + $y\" />\n  </construct>\n  <field name=\"sum\" type=\"number\" />\n</type>\n<echo>{ Point(x: 3, y: 4).sum }</echo>",
          },
                  run => { throw run.Error("<construct> must be directly inside <type>."); });

        // MustBeInside allows <type> and <model>. Reaching this handler as a statement raises the
        // error shown.
        p.Element(new ElementInfo("validate", "A rule a <type> checks: the test must be true. In a type made from one other type, the value is `$value`. In a type with fields, each field is a variable (`$end > $start`). Every rule that fails is reported, with its message.",
                  ContentKind.Empty,
                  [
                      new("test", AttributeKind.Expression, "What must be true: `$value % 5 == 0`, `$end > $start`.", required: true),
                      new("message", AttributeKind.Text, "What to say when it isn't, such as `must end after it starts`."),
                  ])
          {
              MustBeInside = ["type", "model"],
              Example = "<type name=\"Even\" with=\"int\">\n  <validate test=\"$value % 2 == 0\" message=\"must be even\" />\n</type>\n<echo>{ Even(4) }</echo>",
          },
                  run => { throw run.Error("<validate> must be directly inside <type>."); });

        // A normalizer's Role is Normalizer, and it is allowed only inside <type>. Running it on
        // its own throws.
        p.Element(new ElementInfo("normalize", "Cleans up a value before a <type>'s rules check it, such as trimming or lower-casing. The value is `$value`; the result is converted to the type again.",
                  ContentKind.Empty,
                  [
                      new("value", AttributeKind.Expression, "The cleaned-up value: `$value->trim()->lower()`.", required: true),
                  ])
          {
              Role = ElementRole.Normalizer,
              MustBeInside = ["type"],
              Example = "<type name=\"Slug\" with=\"string\" pattern=\"^[a-z0-9-]+$\">\n  <normalize value=\"$value->trim()->lower()\" />\n</type>\n<echo>{ Slug(' Hello-World ') }</echo>",
          },
                  run => { throw run.Error("<normalize> must be directly inside <type>."); });

        // The <value> element shares its name with the value attribute used by many other
        // elements. Its own handler only throws when it runs outside a <type>.
        p.Element(new ElementInfo("value", "What a value of a <type> made from one other type reads as wherever it is used, worked out once its rules have passed. `$value` is the checked value (after normalize), and `.group(1)` reads what the pattern captured. The result can be of another type: `value: .group(1)->to_int()` makes the value read as a number.",
                  ContentKind.Empty,
                  [
                      new("value", AttributeKind.Expression, "What the value reads as: `.group(1)->to_int()`, `$value->split(',')`.", required: true),
                  ])
          {
              MustBeInside = ["type"],
              Example = "<type name=\"Multiplier\" with=\"string\" pattern=\"^x(\\d+)$\">\n  <value value=\".group(1)->to_int()\" />\n</type>\n<echo>{ Multiplier('x11') + 1 }</echo>",
          },
                  run => { throw run.Error("<value> must be directly inside <type>."); });

        // The same Assign as <let>, called with declare: false. The op attribute's Type string
        // lists the accepted operators: =, +=, -=, *=, /= and ??=.
        p.Element(new ElementInfo("set", "Changes an existing variable. Fails if the variable was never declared (a typo guard) or is const. Without `name`, the text is assignment statements.",
                  ContentKind.Expression,
                  attributes:
                  [
                      new("name", AttributeKind.VariableReference, "The variable to change."),
                      new("value", AttributeKind.Expression, "The new value. Can be written as the element's text instead."),
                      new("op", AttributeKind.Keyword, "Update instead of replace: op=\"+=\" value=\"1\".") { Type = "'='|'+='|'-='|'*='|'/='|'??='" },
                      new("type", AttributeKind.Type, "Convert the value to this type, or fail: a built-in such as int, an <enum>, a <type>, T[] for a list, T? to allow null.", false, Values.DeclarableTypes.ToArray()),
                  ])
          {
              Example = "<let name=\"total\" value=\"0\" />\n<let name=\"count\" value=\"0\" />\n<set name=\"total\" value=\"$total + 2.50 * 3\" />\n<set>$count += 1</set>\n<echo>$count item, $total</echo>",
          }, run => Assign(run, declare: false));

        // DoElement handles the element's code content as a method group, not a lambda.
        p.Element(new ElementInfo("do", "Runs assignment statements and calls, separated by `;`. A call that names a statement, such as `locale(set: 'fr')`, runs that statement, as the same line does in a .kscript file.",
                  ContentKind.Code)
          {
              Example = "<let name=\"total\" value=\"10\" />\n<do>$total += 5; $total *= 2</do>\n<echo>$total</echo>",
          },
          DoElement);

        // Printing is done by Echo. The format attribute's Type restricts it to text, json or
        // markdown.
        p.Element(new ElementInfo("echo", "Prints its text. `{ expr }` inserts a value; `$name` and `$name->method()` work directly.",
                  ContentKind.Inline,
                  attributes:
                  [
                      new("value", AttributeKind.Expression, "Print this value instead of the text."),
                      new("format", AttributeKind.Keyword, "How to print: text (the default), json (indented and, in a terminal, coloured), or markdown (with KScript.Terminal). A map or nested list on its own is printed as json.") { Type = "text|'json'|'markdown'" },
                      new("newline", AttributeKind.Flag, "no leaves the cursor at the end of the line."),
                  ])
          {
              Example = "<let name=\"name\" value=\"'Joan'\" />\n<let name=\"items\" value=\"['tea', 'cake']\" />\n<echo>Hello, $name! You have { $items->count() } items.</echo>",
          }, Echo);

        // Returns whether its body ran. The bool becomes the element's result, which is what a
        // following <elif> or <else> reads as the chain state.
        p.Element(new ElementInfo("if", "Runs its body when the test is true. Follow it with <elif> and <else> for other cases.",
                  ContentKind.LineBlock, [Test])
          {
              Example = "<let name=\"score\" value=\"80\" />\n<if $score ge 90>\n  <echo>A</echo>\n</if>\n<elif $score ge 75>\n  <echo>B</echo>\n</elif>\n<else>\n  <echo>C</echo>\n</else>",
          },
          run =>
          {
              // Values.Truthy decides the branch, so the test doesn't have to be a bool. Its rules
              // for other values are defined by Values.
              var branch = Values.Truthy(run.Eval("test"));
              // The body runs only when the test is truthy. RunChildrenPassingSignals is used so
              // that a break, continue or return inside the body can reach the enclosing loop or
              // function.
              if (branch)
                  run.RunChildrenPassingSignals();
              // The result is true when the body ran and false otherwise, never null.
              return branch;
          });

        // <guard> returns null and is not part of an if/elif/else chain. Its body runs only when
        // the test fails.
        p.Element(new ElementInfo("guard", "Checks a precondition. When the test is false, its body must leave the current flow.",
                  ContentKind.LineBlock, [Test])
          {
              Example = "<fn name=\"half\" params=\"n: number\">\n  <guard test=\"$n ge 0\">\n    <return value=\"0\" />\n  </guard>\n  <return value=\"$n / 2\" />\n</fn>\n<echo>{ @half(10) } { @half(-4) }</echo>",
          },
          run =>
          {
              // A truthy test skips the body entirely. The element then has no effect.
              if (!Values.Truthy(run.Eval("test")))
              {
                  // The failed-guard body is expected to leave with return, throw, break, continue
                  // or exit.
                  run.RunChildren();
                  // This line is reached only when RunChildren returned normally. For example, a
                  // body containing only an <echo> prints and then hits this error.
                  throw run.Error("The guard's failure block must leave with return, throw, break, continue or exit.");
              }
              return null;
          });

        // Reads run.Chain, which is null when there is no preceding chain, true when an earlier
        // branch ran, and false when none has run yet.
        p.Element(new ElementInfo("elif", "Runs when the earlier <if>/<elif> tests were false and this test is true.",
                  ContentKind.LineBlock, [Test])
          {
              Example = "<let name=\"n\" value=\"7\" />\n<if $n lt 5>\n  <echo>small</echo>\n</if>\n<elif $n lt 10>\n  <echo>medium</echo>\n</elif>\n<else>\n  <echo>large</echo>\n</else>",
              MustFollow = ["if", "elif"],
          },
          run =>
          {
              // A null chain means the element isn't directly after an <if> or <elif>. That is an
              // error at run time, in addition to the MustFollow rule.
              if (run.Chain is null)
                  throw run.Error("<elif> must come right after an <if> or <elif>.");
              // Returning true when an earlier branch ran keeps the result reporting a taken
              // chain. A later <elif> or <else> in the same chain then also skips.
              if (run.Chain == true)
                  return true; // already taken — this test isn't evaluated
              // For <if $n lt 5>…<elif $n lt 10> with n = 7, the chain is false here, the test is
              // true, the body runs and the result is true.
              bool branch = Values.Truthy(run.Eval("test"));
              if (branch)
                  run.RunChildrenPassingSignals();
              // Like <if>, the result is whether this body ran, so the next element in the chain
              // can see it.
              return branch;
          });

        // Ends a chain after <if>, <elif> or <for>. For a <for>, the help text says the body runs
        // when there was nothing to loop over.
        p.Element(new ElementInfo("else", "Runs when the earlier <if>/<elif> tests were all false, or after a <for> that had nothing to loop over.",
                  ContentKind.LineBlock)
          {
              Example = "<let name=\"names\" value=\"[]\" />\n<for each=\"name\" in=\"$names\">\n  <echo>$name</echo>\n</for>\n<else>\n  <echo>Nobody here</echo>\n</else>",
              MustFollow = ["if", "elif", "for"],
          },
          run =>
          {
              // A null chain means no <if>, <elif> or <for> comes directly before. The same check
              // as <elif> applies.
              if (run.Chain is null)
                  throw run.Error("<else> must come right after an <if>, <elif> or <for>.");
              // The body runs only when the chain is exactly false. A true chain (a branch already
              // ran) skips it.
              if (run.Chain == false)
                  run.RunChildrenPassingSignals();
              // <else> returns null, not a bool, so it doesn't extend the chain for any element
              // after it.
              return null;
          });

        // IsLoop marks this element as a loop. The iteration itself, including $loop and the at
        // variable, is implemented in For.
        p.Element(new ElementInfo("for", "Loops over a list, a map or a range such as 0..10 (end exclusive) or 0..100 step 5. `$loop` holds index, first, last and count.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("each", AttributeKind.Names, "The loop variable, or `key, value` for a map.", required: true),
                      new("in", AttributeKind.Expression, "What to loop over: a list, a map, a range, a number (0 up to it) or text (its characters).", required: true),
                      new("at", AttributeKind.Name, "A variable for the position, from 0."),
                  ])
          {
              IsLoop = true,
              Example = "<let name=\"people\" value=\"[{ name: 'Joan' }, { name: 'Sam' }]\" />\n<for each=\"p\" in=\"$people\">\n  <echo>{$p.name}</echo>\n</for>\n<for each=\"i\" in=\"0..10\"><echo>$i</echo></for>\n<let name=\"settings\" value=\"{ host: 'localhost', port: 8080 }\" />\n<for each=\"key, value\" in=\"$settings\"><echo>$key = $value</echo></for>",
          }, For);

        // The test is evaluated again before every turn. A body that never makes it false must
        // leave through <break/> or another signal.
        p.Element(new ElementInfo("while", "Loops while the test is true. `test=\"true\"` loops until <break/>.",
                  ContentKind.LineBlock, [Test])
          {
              IsLoop = true,
              Example = "<let name=\"n\" value=\"0\" />\n<while $n lt 3>\n  <set name=\"n\" value=\"$n + 1\" />\n</while>\n<echo>$n</echo>",
          },
          run =>
          {
              // With test="true", Values.Truthy is true on every turn. The loop then only ends
              // through break, a thrown signal, or a handed-off one.
              while (Values.Truthy(run.Eval("test")))
              {
                  // signal holds what RunChildrenSignalled returns for this turn. null means the
                  // body finished normally.
                  ControlSignal? signal;
                  try
                  {
                      // A body can end a turn in two ways: a signal thrown out of
                      // RunChildrenSignalled, or a signal returned from it. Both are handled
                      // below.
                      signal = run.RunChildrenSignalled();
                  }
                  catch (BreakSignal)
                  {
                      // A thrown BreakSignal ends the loop. The loop itself returns null.
                      break;
                  }
                  catch (ContinueSignal)
                  {
                      // A thrown ContinueSignal goes straight back to re-evaluating the test.
                      continue;
                  }

                  // A returned BreakSignal (such as one set in Pending by <break />) ends the loop
                  // in the same way as a thrown one.
                  if (signal is BreakSignal)
                      break;
                  // A returned ContinueSignal and a null signal both start the next turn with a
                  // fresh test.
                  if (signal is ContinueSignal or null)
                      continue;

                  // any other signal: hand it outward
                  Interpreter.Pending = signal;
                  // For example, a ReturnSignal from a <return> inside the loop is put back in
                  // Interpreter.Pending. The loop stops so that the enclosing function sees it.
                  break;
              }
              // <while> always yields null, whatever signal ended it.
              return null;
          });

        // <break/> doesn't throw. It records a BreakSignal, with its module and source offset, in
        // Interpreter.Pending for the enclosing loop to pick up.
        p.Element(new ElementInfo("break", "Leaves the innermost loop.", ContentKind.Empty)
          {
              Example = "<for each=\"n\" in=\"1..100\">\n  <if $n gt 3>\n    <break />\n  </if>\n  <echo>$n</echo>\n</for>",
          },
          run =>
          {
              // The Offset is the start of the element's span. Together with Module, it locates
              // the <break/> if the signal is reported somewhere that is not a loop.
              Interpreter.Pending = new BreakSignal { Module = run.Module, Offset = run.Element.Span.Start };
              // Returning null right after setting Pending leaves the decision on how far to
              // unwind to whoever runs this element.
              return null;
          });

        // Works like <break/>, but stores a ContinueSignal, which <while> treats as "next turn".
        p.Element(new ElementInfo("continue", "Skips to the next turn of the innermost loop.", ContentKind.Empty)
          {
              Example = "<for each=\"n\" in=\"1..6\">\n  <if $n % 2 eq 0>\n    <continue />\n  </if>\n  <echo>$n</echo>\n</for>",
          },
          run =>
          {
              // Records where the <continue/> is, using the same module and offset fields as
              // <break/>.
              Interpreter.Pending = new ContinueSignal { Module = run.Module, Offset = run.Element.Span.Start };
              return null;
          });

        // Case selection, and binding of $it to the value, are done by Match. The value attribute
        // is required.
        p.Element(new ElementInfo("match", "Compares one value against several cases. Inside, `$it` is the value.",
                  ContentKind.LineBlock,
                  attributes: [new("value", AttributeKind.Expression, "The value to compare.", required: true)])
          {
              Example = "<let name=\"choice\" value=\"'other'\" />\n<match $choice>\n  <case is=\"1\"><echo>One</echo></case>\n  <case is=\"2, 3\"><echo>Two or three</echo></case>\n  <case when=\"$choice gt 9\"><echo>Big</echo></case>\n  <default><echo>Unknown</echo></default>\n</match>",
          }, Match);

        // Handled entirely through its parent <match>. The handler only raises an error if a
        // <case> is run as a statement.
        p.Element(new ElementInfo("case", "A branch of <match>: runs when the value equals one of `is`, or when `when` is true (with both, the value must match and `when` must be true). In a .kscript file a branch is an arm: `1, 2 => ...`, `_ when $n > 9 => ...`.",
                  ContentKind.LineBlock,
                  attributes: [
                      new("is", AttributeKind.List, "Values to compare with, comma separated."),
                      new("when", AttributeKind.Expression, "A condition."),
                  ])
          {
              Example = "<let name=\"n\" value=\"12\" />\n<match $n>\n  <case is=\"1, 2\"><echo>a couple</echo></case>\n  <case when=\"$n gt 9\"><echo>lots</echo></case>\n  <default><echo>a few</echo></default>\n</match>",
              MustBeInside = ["match"],
          }, run => { throw run.Error("<case> must be directly inside <match>."); });

        // The same pattern as <case>: running <default> as a statement is an error.
        p.Element(new ElementInfo("default", "The branch of <match> that runs when no case matched. In a .kscript file it is the arm `_ => ...`.",
                  ContentKind.LineBlock)
          {
              Example = "<let name=\"day\" value=\"'Tuesday'\" />\n<match $day>\n  <case is=\"'Saturday', 'Sunday'\"><echo>Weekend</echo></case>\n  <default><echo>Weekday</echo></default>\n</match>",
              MustBeInside = ["match"],
          }, run => { throw run.Error("<default> must be directly inside <match>."); });

        // Adding the methods is left to Extensions.Declare. This handler returns null.
        p.Element(new ElementInfo("extend", "Adds methods to a type: a built-in one such as date, string or list, a package's (file, response), or a <type>. Each <fn> inside becomes a method, with the value it is called on as $this: `extend date { fn api_date() => $this->format('yyyy-MM-dd') }` makes `@today()->api_date()` work. Scripts that import the file get the methods too, and in a project every file in the extensions folder applies everywhere.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("type", AttributeKind.Text, "The type to add methods to: date, string, number, bool, list, map, fn, email, handle, uuid, regex, password, a package's type such as file or response, or a <type>'s name.", required: true),
                      new("description", AttributeKind.Text, "What the methods are for, shown on hover."),
                  ])
          {
              Role = ElementRole.Extension,
              Example = "<extend type=\"date\">\n  <fn name=\"is_payday\" value=\"$this.day == 25\" />\n</extend>\n<echo>{ @today()->is_payday() }</echo>",
          },
          run =>
          {
              // Extensions.Declare reads the running element itself. The type attribute is
              // required, and the nested <fn> elements give the methods.
              Extensions.Declare(run);
              return null;
          });

        // A <fn> is normally declared before its line runs. The help text says functions can be
        // called before the line that declares them.
        p.Element(new ElementInfo("fn", "Declares a function, called like a command: `@name(args)`, or piped: `$x |> @name()`. Functions can be called before the line that declares them.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("name", AttributeKind.Command, "The function's name.", required: true),
                      new("generics", AttributeKind.Text, "Type parameters a call fills in, used in the parameter and return types: `T` for `fn first<T>(items: T[]): T`."),
                      new("params", AttributeKind.Parameters, "Parameters, with optional types and defaults: `who, greeting = 'Hello'` or `count: int = 1`."),
                      new("value", AttributeKind.Expression, "For one-line functions: the result, instead of a body."),
                      new("returns", AttributeKind.Text, "The declared return type."),
                      new("signature", AttributeKind.Text, "Declares a method signature without an implementation."),
                      new("optional", AttributeKind.Text, "The method may be omitted by a type implementing this signature."),
                      new("surface", AttributeKind.Keyword, "For a component's render: where it draws, when its content doesn't show it.") { Type = WordUnion.Write(ComponentScript.Surfaces) },
                      new("private", AttributeKind.Flag, "Inside a <type> or <model>: true keeps the method to the type's own methods. In a .kscript file, `private fn tally()`."),
                      new("override", AttributeKind.Flag, "Inside <extend>: true replaces the type's built-in method of the same name. Without it, reusing a built-in method's name is an error."),
                      new("description", AttributeKind.Text, "What the function does. Shown in hover, and to a model when used as an <llm> tool."),
                  ])
          {
              // A <fn> that is already declared in this scope is left alone, so executing the
              // element is a no-op in the usual case.
              Example = "<fn name=\"greet\" params=\"who: string, greeting = 'Hello'\">\n  <return value=\"$greeting + ', ' + $who + '!'\" />\n</fn>\n<echo>@greet('World')</echo>",
          },
          run =>
          {
              // During execution, a <fn> that wasn't hoisted gets declared now.
              if (!run.Scope.HasOwn(run.VariableName("name")))
                  run.Interpreter.DeclareFunction(run.Element, run.Scope, run.Module, null);
              // Declaring a function produces no result. A <fn> element always yields null.
              return null;
          });

        // <slot> is registered from ComponentElements, using its ElementInfo and handler as they
        // stand.
        p.Element(ComponentElements.SlotInfo, ComponentElements.Slot);

        // <return> hands a ReturnSignal to the enclosing function. A plain value goes through
        // Interpreter.Pending, while a markup, style or component-source value is thrown directly.
        p.Element(new ElementInfo("return", "Ends the function with a value.", ContentKind.Empty,
                  attributes:
                  [
                      new("value", AttributeKind.Expression, "The result. Without it the function returns null.")
                  ])
          {
              Example = "<fn name=\"area\" params=\"w: number, h: number\">\n  <return value=\"$w * $h\" />\n</fn>\n<echo>{ @area(3, 4) }</echo>",
              MustBeInside = ["fn"],
          },
          run =>
          {
              // An element already known to return a plain value skips the
              // markup, style and component checks.
              if (PlainReturns.TryGetValue(run.Element, out _))
              {
                  // This is the fast path: only the value expression is evaluated, and it is
                  // placed in Pending as a ReturnSignal.
                  Interpreter.Pending = new ReturnSignal(run.Eval("value"));
                  // Returning null after setting Pending matches <break/> and <continue/>. The
                  // signal is carried by Pending, not by an exception.
                  return null;
              }

              // The nearest enclosing <fn>. Markup, style and component-source detection all look
              // at this function together with the value attribute.
              var fn = run.Element.Ancestors().FirstOrDefault(e => e.Name == "fn");
              // The raw value text is passed to the detectors below. It is null when the attribute
              // is missing.
              var valueAttribute = run.Element.GetAttribute("value")?.Value;

              // A value written as markup returns a component template.
              var markup = ComponentScript.HtmlBlock(fn!, valueAttribute);
              // Only markup without an error becomes a ComponentTemplate. Markup with an error
              // falls through to the next check.
              if (markup is not null && markup.Error is null)
                  throw new ReturnSignal(new ComponentTemplate(markup, run.Scope, run.Module, valueAttribute));

              // A style block is tried only after markup, so a value that parses as markup is
              // never treated as a stylesheet.
              var stylesheet = ComponentScript.StyleBlock(fn!, valueAttribute);
              // A stylesheet without errors returns a ComponentStyle, built from its text, its
              // language and the current module.
              if (stylesheet is not null && stylesheet.Error is null)
                  throw new ReturnSignal(new ComponentStyle(stylesheet.Value, stylesheet.Language, run.Module));

              // The last special kind: a component source built from the function, the value, the
              // scope and the module.
              if (ComponentSource.From(fn!, valueAttribute, run.Scope, run.Module) is { } source)
                  throw new ReturnSignal(source);

              // Each element only tries to build its own kind of return value
              // once: a plain value executed repeatedly pays one lookup.
              PlainReturns.AddOrUpdate(run.Element, null);

              // Ordinary path: the value is evaluated and returned through Pending. Without a
              // value attribute, the help text says the function returns null.
              Interpreter.Pending = new ReturnSignal(run.Eval("value"));
              return null;
          });

        // Resolving the function and keeping the result in into is done by Call.
        p.Element(new ElementInfo("call", "Calls a function for its effect, optionally keeping the result.", ContentKind.Empty,
                  attributes:
                  [
                      new("fn", AttributeKind.Call, "The function (or command) to call: `@greet` (in XML, fn=\"greet\").", required: true),
                      new("args", AttributeKind.List, "Arguments, comma separated."),
                      new("into", AttributeKind.VariableName, "A variable for the result."),
                  ])
          {
              Example = "<fn name=\"greet\" params=\"who: string\"><echo>Hello, $who!</echo></fn>\n<call fn=\"greet\" args=\"'World'\" />",
          }, Call);

        // Spawn starts the function in the background. The help text says the script waits for it
        // before it ends.
        p.Element(new ElementInfo("spawn", "Runs a function in the background. The script waits for it before it ends.", ContentKind.Empty,
                  attributes:
                  [
                      new("fn", AttributeKind.Call, "The function to run: `@count_to` (in XML, fn=\"count_to\").", required: true),
                      new("args", AttributeKind.List, "Arguments, comma separated."),
                  ])
          {
              Example = "<fn name=\"count_to\" params=\"n: int\"><echo>Counted to { @range(1, $n + 1)->last() }</echo></fn>\n<spawn fn=\"count_to\" args=\"1000\" />\n<echo>Started counting</echo>",
          },
          run =>
          {
              // FindFunction resolves the required fn attribute, such as "count_to", before any
              // arguments are evaluated.
              var function = FindFunction(run, run.RequiredRaw("fn"));
              // Without args, the function is spawned with an empty argument list. With
              // args="1000", the list holds the single evaluated value.
              run.Interpreter.Spawn(function, run.Has("args") ? run.EvalList("args") : [], run.Module);
              return null;
          });

        // The body, <catch> and <finally> are run by Try.
        p.Element(new ElementInfo("try", "Runs its body, handing errors to its <catch> elements. <finally> always runs.",
                  ContentKind.LineBlock)
          {
              Example = "<let name=\"text\" value=\"'not json'\" />\n<try>\n  <let name=\"data\" value=\"$text->convert(from: json)\" />\n  <catch as=\"err\" when=\"$err.type eq 'Json'\">\n    <echo>That isn't JSON: {$err.message}</echo>\n  </catch>\n  <finally><echo>done</echo></finally>\n</try>",
          }, Try);

        // <catch> is only data for its enclosing try, fn, type or model. Running it as a statement
        // does nothing and returns null.
        p.Element(new ElementInfo("catch", "Handles matching errors in a try block, a function call, or calls to methods of a type or model. The nearest matching handler runs first. The bound error exposes its type, message, location, status, cause and custom fields. A bare throw passes it to the next enclosing handler.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("as", AttributeKind.Name, "A variable for the error. Defaults to err."),
                      new("when", AttributeKind.Expression, "Only handle errors for which this is true, such as `$err.status == 404`."),
                      new("type", AttributeKind.Error, "Only handle errors of these types, or types that extend them: `NotFound`, `[IO, Network]`. Error catches everything."),
                  ])
          {
              Example = "<try>\n  <throw type=\"NotFound\" message=\"No such order\" />\n  <catch type=\"NotFound\" as=\"e\">\n    <echo>{ $e.type } ({ $e.status }): { $e.message }</echo>\n  </catch>\n</try>",
              MustBeInside = ["try", "fn", "type", "model"],
          }, run => { return null; });

        // Like <catch>, <finally> does nothing when reached as a statement.
        p.Element(new ElementInfo("finally", "Runs after the <try> body and any <catch>, whether or not there was an error.",
                  ContentKind.LineBlock)
          {
              Example = "<try>\n  <echo>working</echo>\n  <throw message=\"Oops\" />\n  <catch as=\"err\"><echo>caught: { $err.message }</echo></catch>\n  <finally><echo>cleaned up</echo></finally>\n</try>",
              MustBeInside = ["try"],
          }, run => { return null; });

        // Building and raising the error is done by Throw. The message attribute is marked
        // SatisfiedByContent, so the element's text can stand in for it.
        p.Element(new ElementInfo("throw", "Raises an error, which a <catch> can handle. Without a <try>, the script stops with the message. `value` throws an error made from a type (`NotFound(id: 42)`) or a caught one again; a bare <throw /> inside a <catch> rethrows the error it is handling.",
                  ContentKind.Inline,
                  attributes:
                  [
                      new("type", AttributeKind.Error, "The error type, such as Validation or an <error>. Defaults to Error."),
                      new("message", AttributeKind.Template, "What went wrong. Can be written as the element's text instead.") { SatisfiedByContent = true },
                      new("value", AttributeKind.Expression, "The error to throw: `NotFound(id: 42)`, `Validation('Too short')`, or a caught `$err`."),
                      new("cause", AttributeKind.Expression, "The error that led to this one, such as the $err of the <catch> around it. It is $e.cause on the new error."),
                  ])
          {
              Example = "<let name=\"age\" value=\"-1\" />\n<try>\n  <throw type=\"Validation\" message=\"Age must be positive, got {$age}\" />\n  <catch as=\"err\"><echo>{ $err.type }: { $err.message }</echo></catch>\n</try>",
          }, Throw);

        // Only path imports do work in this handler. A package-only import passes the check and
        // returns without declaring anything here.
        p.Element(new ElementInfo("import", "Imports a package (`package=\"KScript.Terminal\"`), or the top-level <fn> functions and <let const> values of another script (`path`). Goes at the top of the script.", ContentKind.Empty,
                  attributes:
                  [
                      new("package", AttributeKind.Text, "A package such as KScript.Terminal, KScript.Math, KScript.IO or KScript.Net."),
                      new("path", AttributeKind.Path, "A script to import, relative to this file."),
                      new("as", AttributeKind.Name, "Use the import under a prefix: `@math.sqrt(2)`, `str.slugify()`."),
                      new("names", AttributeKind.Commands, "Import only these names from a script, callable directly: `@slugify()`."),
                  ])
          {
              Example = "<import package=\"KScript.Terminal\" />\n<import package=\"KScript.Math\" as=\"math\" />\n<import path=\"lib/strings.ks.xml\" as=\"str\" />",
          },
          run =>
          {
              // At least one of package and path is required. An <import> with neither raises the
              // explanatory error.
              if (!run.Has("package") && !run.Has("path"))
                  throw run.Error("<import> needs package=\"...\" (such as KScript.Terminal) or path=\"...\" (a script file).");
              // A path import hands the element, scope and module to ImportScript, which brings in
              // the other script's names.
              if (run.Has("path"))
                  run.Interpreter.ImportScript(run.Element, run.Scope, run.Module);
              return null;
          });

        // <strict> has no runtime effect. Its handler returns null.
        p.Element(new ElementInfo("strict", "Turns on strict types for the script: every value needs a type the checker can prove, and a type mistake is an error that stops the script before it runs. Goes at the top of the script, before anything but imports. `\"strict\": true` in kscript.json does the same for every script in a project.", ContentKind.Empty)
          {
              Example = "<strict />\n<fn name=\"area\" params=\"width: number, height: number\" returns=\"number\" value=\"$width * $height\" />\n<echo value=\"@area(3, 4)\" />",
          },
          // Only the checker reads it: running it does nothing.
          run => { return null; });

        // <exit> throws an ExitSignal instead of returning. The code defaults to 0, and the cast
        // to int truncates, so code="2.7" exits with 2.
        p.Element(new ElementInfo("exit", "Ends the script, with an exit code for the shell (0 means success).", ContentKind.Empty,
                  attributes: [new("code", AttributeKind.Expression, "The exit code. Defaults to 0.")])
          {
              Example = "<exit code=\"1\" />",
          },
          run => throw new ExitSignal((int)run.Number("code", 0)));

        // duration is typed as "duration". The help text's examples are 500ms, 2s and 1m30s, and a
        // plain number means seconds.
        p.Element(new ElementInfo("wait", "Pauses the script.", ContentKind.Empty,
                  attributes: [new("duration", AttributeKind.Expression, "How long to wait: 500ms, 2s, 1m30s. A plain number is seconds.", required: true) { Type = "duration" }])
          {
              Example = "<wait duration=\"1.5s\" />",
          },
          run =>
          {
              // A missing or unreadable duration gives null from Seconds, which becomes 0.
              var seconds = run.Seconds("duration") ?? 0;
              // Zero and negative durations skip the delay. For "1.5s", seconds is 1.5 and the
              // wait is TimeSpan.FromSeconds(1.5), which is 1500 ms.
              if (seconds > 0)
                  Task.Delay(TimeSpan.FromSeconds(seconds), run.Interpreter.Options.Cancellation).GetAwaiter().GetResult();
              // The delay blocks the current thread through GetAwaiter().GetResult(). If the
              // interpreter's cancellation token fires, the wait ends with a cancellation
              // exception instead of completing.
              return null;
          });

        // StepsOnly is set on this element. Building the list or map from the nested <item>
        // elements is done by Items.
        p.Element(new ElementInfo("collection", "Builds a list or map from nested <item> elements, for data that reads better as markup than as a literal.",
                  ContentKind.LineBlock,
                  attributes:
                  [
                      new("name", AttributeKind.Name, "The variable to declare.", required: true),
                      new("const", AttributeKind.Flag, "true makes a later <set> an error."),
                  ])
          {
              Example = "<collection name=\"person\">\n  <item key=\"name\">Joan</item>\n  <item key=\"age\">82</item>\n</collection>",
              StepsOnly = true,
          },
          run =>
          {
              // Items walks the element's own children. Whether the result is a map or a list
              // follows the help text: items with a key make map entries, items without one make
              // list items.
              var value = Items(run, run.Element);
              // The name comes from the required name attribute. The const flag decides whether a
              // later <set> of it is an error.
              run.Scope.Declare(run.VariableName("name"), value, isConst: run.Flag("const"));
              return null;
          });

        // The final true argument is passed to p.Element alongside the handler. Running <item> as
        // a statement is an error, because its value is read by Items when the enclosing
        // <collection> runs.
        p.Element(new ElementInfo("item", "An entry of <collection>. With `key` it is a map entry, without it a list item. Its text is the value (numbers become numbers); nested items make a list or map.",
                  ContentKind.Inline,
                  attributes:
                  [
                      new("key", AttributeKind.Text, "The key in the enclosing map."),
                      new("value", AttributeKind.Expression, "The value as an expression, instead of text."),
                  ])
          {
              Example = "<collection name=\"order\">\n  <item key=\"id\">42</item>\n  <item key=\"lines\">\n    <item>Tea</item>\n    <item>Cake</item>\n  </item>\n</collection>\n<echo>{ $order.id }: { $order.lines }</echo>",
              MustBeInside = ["collection", "item"],
          },
          run => { throw run.Error("<item> must be inside <collection>."); },
          true);
    }
}
