/*
 * Registers the KScript.Web package. It supplies metadata for the page tags, the fields of the
 * current request, the visit command with its page_visit methods and fields, and the commands a
 * live action can call. Each page tag goes through Page, whose handler always throws a Context
 * error, so here the tag only describes itself. All visit methods pass through VisitMethod to
 * PageVisit.TryCallMethod. The live-action commands fetch the PageContext stored in the host's
 * Items under "KScript.Web.Page", check their arguments against fixed limits and record effects on
 * it, except stream, which sends its update at once.
 */
using KScript.Metadata;
using KScript.Pages;
using KScript.Runtime;
using KScript.Style;
using KScript.Syntax;

namespace KScript.Web;

/// <summary>The page tags and commands for sites run by kscript serve.</summary>
public sealed class WebPackage : KScriptPackage
{
  /// <summary>
  /// Packages refer to each other by this name, as this one refers to KScript.Markdown in Register.
  /// </summary>
  public override string Name => "KScript.Web";

  public override string Description =>
    "Web pages run by kscript serve: layouts, components and live blocks.";

  protected override void Register(PackageBuilder p)
  {
    // Declares a dependency on the KScript.Markdown package.
    p.Requires("KScript.Markdown");
    // Live blocks: server-rendered, event-driven, no page JavaScript.
    Page(
      p,
      new ElementInfo(
        "live",
        "A reactive block: its on-* handlers run on the server and only this block is redrawn. No page JavaScript needed.",
        ContentKind.Markup,
        new[]
        {
          new AttributeInfo("id", AttributeKind.Text, "A name for the block, unique on the page. Omit it to assign one in render order."),
          new AttributeInfo("lazy", AttributeKind.Bool, "Load the block when it enters the viewport."),
          new AttributeInfo("defer", AttributeKind.Bool, "Load the block after the initial document is ready."),
        }
      )
      {
        Context = ElementContext.Page,
        Example =
          "<live id=\"counter\">\n"
          + "  <state name=\"count\" value=\"0\" />\n"
          + "  <button on-click=\"$count += 1\">{$count}</button>\n"
          + "</live>",
      }
    );
    // MustBeInside ties placeholder to a live parent, and state below is tied the same way.
    Page(
      p,
      new ElementInfo(
        "placeholder",
        "What a lazy or deferred live component shows before it loads.",
        ContentKind.Markup
      )
      {
        Example =
          "<live id=\"report\" lazy>\n"
          + "  <placeholder><p>Loading the report…</p></placeholder>\n"
          + "  <state name=\"day\" value=\"@today()\" />\n"
          + "  <p>The report for {$day}</p>\n"
          + "</live>",
        Context = ElementContext.Page,
        MustBeInside = new[] { "live" },
      }
    );
    // Both name and value are marked required. The session, locked and query attributes are
    // optional on the same declaration.
    Page(
      p,
      new ElementInfo(
        "state",
        "A variable of a <live> block that keeps its value between events.",
        ContentKind.Empty,
        new[]
        {
          new AttributeInfo("name", AttributeKind.DeclareVariable, "The variable to declare.", required: true),
          new AttributeInfo("value", AttributeKind.Expression, "Its starting value.", required: true),
          new AttributeInfo("session", AttributeKind.Text, "A session key used to keep this state across page visits."),
          new AttributeInfo("locked", AttributeKind.Bool, "Only actions on the server can change this state."),
          new AttributeInfo("query", AttributeKind.Text, "A URL query parameter synchronized with this state."),
        }
      )
      {
        Context = ElementContext.Page,
        MustBeInside = new[] { "live" },
        Example = "<live id=\"search\"><state name=\"query\" value=\"''\" /><input @bind($query)></live>",
      }
    );

    // AllowsExtraAttributes lets attributes other than path through, and the description says
    // these become the included file's variables.
    Page(
      p,
      new ElementInfo(
        "include",
        "Renders another page file here. Other attributes become its variables.",
        ContentKind.Empty,
        new[]
        {
          new AttributeInfo("path", AttributeKind.Path, "The file to include, relative to this page.", required: true),
        }
      )
      {
        Example = "<include path=\"_partials/card.html\" title=\"Welcome\" body=\"Thanks for signing up.\" />",
        Context = ElementContext.Page,
        AllowsExtraAttributes = true,
      }
    );
    Page(
      p,
      new ElementInfo(
        "layout",
        "Wraps the page in a layout file. Extra attributes become variables in the layout (`$title`).",
        ContentKind.Markup,
        new[]
        {
          new AttributeInfo("path", AttributeKind.Path, "The layout file, such as _layout.html.", required: true),
        }
      )
      {
        Example = "<layout path=\"_layouts/main.html\" title=\"About us\">\n"
          + "  <h1>About us</h1>\n"
          + "  <p>We make tools for people who write scripts.</p>\n"
          + "</layout>",
        AllowsExtraAttributes = true,
        Context = ElementContext.Page,
      }
    );
    Page(
      p,
      new ElementInfo(
        "prop",
        "Declares a value a layout or component receives from its caller.",
        ContentKind.Empty,
        new[]
        {
          new AttributeInfo("name", AttributeKind.Text, "The input name, available as a variable in the template.", required: true),
          new AttributeInfo("required", AttributeKind.Bool, "Require the caller to supply a non-null value."),
        }
      )
      {
        Context = ElementContext.Page,
        Example = "<prop name=\"title\" required />",
      }
    );
    // The body is template text (ContentKind.Template), such as the Not found in the first
    // example.
    Page(
      p,
      new ElementInfo(
        "respond",
        "Ends the request with this response. header-<name>=\"...\" attributes send headers, such as header-set-cookie.",
        ContentKind.Template,
        new[]
        {
          new AttributeInfo("status", AttributeKind.Expression, "The HTTP status code."),
          new AttributeInfo("json", AttributeKind.Expression, "Send this value as JSON."),
          new AttributeInfo("redirect", AttributeKind.Template, "Send the visitor to this address instead. The status is 302 unless status says otherwise."),
          new AttributeInfo("type", AttributeKind.Text, "The Content-Type."),
        }
      )
      {
        Context = ElementContext.Page,
        Example =
          "<respond status=\"404\">Not found</respond>\n<respond json=\"$people\" />\n<respond redirect=\"/thanks\" />",
      }
    );

    Page(
      p,
      new ElementInfo(
        "markdown",
        "Renders its Markdown text (with `{ }` values, escaped) to HTML.",
        ContentKind.Template
      )
      {
        Example = "<markdown>\n# Hello, {$name}\n\nYou have **{$count}** new messages.\n</markdown>",
        Context = ElementContext.Page,
      }
    );

    // The fields of the current request.
    foreach (var field in RequestFields.Common)
      p.Field(field.Receiver, field.Name, field.Type, field.Description);

    // The fourth argument names page_visit, the receiver type that the VisitMethod methods and the
    // fields below attach to.
    p.Command(
      "visit",
      "path: string, options?: map, bearer?: string",
      "For tests: renders a page of this project as a browser gets it, the way kscript serve answers it: its routes first (a view: route or a controller, with their middleware), then the file pages under serve.root. `options` takes `headers`, as @api() does (`{ headers: { Cookie: 'guest=abc' } }`), and @acting_as() signs the visit in. `->click('Add')` runs a live handler, `->fill('draft', 'milk')` types into a bound input, and `.text`, `.html` and `->classes('Buy milk')` show the result.",
      "page_visit",
      (call) =>
      {
        // An options value that isn't a map doesn't fail: the as cast just leaves options null.
        var path = Values.ToStr(call.Arg(0));
        var options = Values.Unwrap(call.Arg(1, "options")) as Dictionary<string, object?>;
        // The bearer is passed on as null when absent and converted to a string otherwise.
        var bearer = call.Arg(2, "bearer");
        return PageVisit.Open(call, path, options, bearer is null ? null : Values.ToStr(bearer));
      },
      "<let name=\"page\" value=\"@visit('/tasks')->fill('draft', 'Buy milk')->click('Add')\" />\n<echo>{ $page.text }</echo>"
    );
    // Each line registers a page_visit method that forwards to PageVisit. All but classes return
    // page_visit, which lets calls chain.
    VisitMethod(p, "click", "text: string", "Runs the live on-click handler of the element with this text (or aria-label or title) and redraws its block. Returns the page, so clicks chain.");
    VisitMethod(p, "change", "text: string", "Runs the on-change handler of the input with this label (the text of the <label> around it), such as a checkbox, and redraws its block.");
    VisitMethod(p, "press", "key, in?: string", "Presses a key on the element with on-keydown (the one with this text, label or placeholder, when given in:): press('enter'), press(['ctrl', 's']).");
    VisitMethod(p, "submit", "text?: string", "Runs the on-submit handler of the form (the one with this text, when given) and redraws its block.");
    VisitMethod(p, "fill", "field: string, value", "Types a value into the input bound to this field (bind=\"$draft\"), sent with the next click or submit.");
    VisitMethod(p, "classes", "text: string", "The classes of the first element whose own text is this: classes('Buy milk').", returns: "list");
    // These fields are only declared here, with their types, for page_visit values.
    p.Field("page_visit", "html", "string", "The page's HTML as it is now, after any clicks.");
    p.Field("page_visit", "text", "string", "The words on the page as it is now, without tags and with runs of spaces made one.");
    p.Field("page_visit", "path", "string", "The address visited.");
    p.Field("page_visit", "status", "number", "The HTTP status of the last render.");
    // Each example is keyed by receiver->method, matching the names that VisitMethod registers.
    p.Examples(
      ("page_visit->click", "<let name=\"page\" value=\"@visit('/counter')->click('Add one')->click('Add one')\" />\n<expect value=\"$page.text\" contains=\"'2'\" />"),
      ("page_visit->change", "<let name=\"page\" value=\"@visit('/settings')->change('Email me updates')\" />\n<expect value=\"$page.text\" contains=\"'Saved'\" />"),
      ("page_visit->press", "<let name=\"page\" value=\"@visit('/tasks')->fill('draft', 'Buy milk')->press('enter', in: 'New task')\" />\n<expect value=\"$page.text\" contains=\"'Buy milk'\" />"),
      ("page_visit->submit", "<let name=\"page\" value=\"@visit('/signup')->fill('email', 'joan@example.com')->submit('Sign up')\" />\n<expect value=\"$page.text\" contains=\"'Check your email'\" />"),
      ("page_visit->fill", "<let name=\"page\" value=\"@visit('/tasks')->fill('draft', 'Buy milk')->click('Add')\" />\n<expect value=\"$page.text\" contains=\"'Buy milk'\" />"),
      ("page_visit->classes", "<let name=\"page\" value=\"@visit('/tasks')->click('Buy milk')\" />\n<expect value=\"$page->classes('Buy milk')\" contains=\"'done'\" />")
    );

    // Live actions: server-side work after an event, before the block redraws.
    p.Command(
      "emit_event",
      "name, data?, target?",
      "Sends an event from a live action to the page's live blocks. A target limits it to one block ID.",
      returns: "null",
      EmitEvent,
      "@emit_event('items-changed', data: $item.id, target: 'summary')"
    );
    p.Command(
      "live_redirect",
      "path",
      "Sends the browser to a path on this site after a live action.",
      returns: "null",
      RedirectLive,
      "@live_redirect('/account')"
    );
    p.Command(
      "live_download",
      "name, bytes: base64",
      "Downloads bytes from a live action as a file. Use a filename without directory separators.",
      returns: "null",
      DownloadLive,
      "@live_download('report.txt', bytes: 'Hello'->to_base64())"
    );
    // Unlike the other live commands, stream sends its update at once through LiveActionStream
    // instead of recording it on the page.
    p.Command(
      "stream",
      "target, text, mode?: append|replace, html?: bool",
      "Sends an update to a visible live-stream target before the action finishes. Text is literal by default. Use mode: replace to replace the target's contents, or html: true for trusted HTML.",
      returns: "null",
      StreamLive,
      "@stream('progress', 'Working…', mode: replace)"
    );
    p.Command(
      "skip_render",
      "",
      returns: "null",
      description: "Keeps the current HTML after a live action while saving its state and sending any effects.",
      handler: (call) =>
      {
        // The flag is set on the PageContext. LiveAction throws first if no live action is
        // running.
        LiveAction(call).SkipLiveRender = true;
        return null;
      },
      example: "@skip_render()"
    );

    // The current HTTP request on a page.
    p.Variable("request", "request", "The current HTTP request on a page.", (_, _) => null);
  }

  private static object? EmitEvent(CallContext call)
  {
    // Outside a live action this fails with a Context error before any argument is read.
    var page = LiveAction(call);
    var name = call.Str(0);
    // For example, an empty name or one of 81 characters throws, and a name of 80 characters
    // passes.
    if (name.Length is < 1 or > 80)
      throw new KScriptException((Wording)"An event name needs 1–80 characters.", "Argument");
    // The count is checked before the add, so with 16 effects already recorded the 17th call
    // throws.
    if (page.LiveEffects.Count == 16)
      throw new KScriptException((Wording)"A live action can emit up to 16 events.", "Limit");
    // The limit applies to the JSON text, not to the value. A plain string of 4,095 characters
    // becomes 4,097 with its quotes and fails. The stored data is that JSON parsed back, so the
    // effect holds whatever the JSON form keeps.
    string data = Values.ToJson(call.Arg(1), false);
    if (data.Length > 4096)
      throw new KScriptException((Wording)"A live event payload can contain up to 4,096 characters.", "Limit");
    page.LiveEffects.Add(new Dictionary<string, object?>
    {
      ["name"] = name,
      ["data"] = Values.ParseJson(data),
      ["target"] = call.Arg(2) is null ? null : call.Str(2),
    });
    return null;
  }

  private static object? RedirectLive(CallContext call)
  {
    var page = LiveAction(call);
    var path = call.Str(0);
    // Only a path that begins with a single slash is accepted. //host is a protocol-relative
    // address to another site, and browsers may read a backslash as a slash, so /\host could act
    // the same way. /account passes, and a full URL fails because it doesn't begin with a slash.
    if (
      !path.StartsWith('/')
      || path.StartsWith("//", StringComparison.Ordinal)
      || path.Contains('\\')
      || path.Any(char.IsControl)
    )
      throw new KScriptException((Wording)"A live redirect needs a path on this site, such as /account.", "Argument");
    // Stored on the page, so a second call in the same action replaces the first.
    page.LiveRedirect = path;
    return null;
  }

  private static object? DownloadLive(CallContext call)
  {
    var page = LiveAction(call);
    var name = call.Str(0);
    // Rejects blank names, . and .., names over 255 characters, and any slash, backslash or
    // control character, so the name can't point into a folder.
    if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.Length > 255
      || name.Contains('/') || name.Contains('\\') || name.Any(char.IsControl))
      throw new KScriptException((Wording)"A live download needs a filename without directory separators.", "Argument");
    string bytes = call.Str(1);
    // The limit counts base64 characters: 12 × 1024 × 1024 = 12,582,912, which decodes to at most
    // 9,437,184 bytes at three bytes per four characters. The text is stored as given and isn't
    // decoded here.
    if (bytes.Length > 12 * 1024 * 1024)
      throw new KScriptException((Wording)"A live download can contain up to 12 MiB of base64 text.", "Limit");
    page.LiveDownload = new Dictionary<string, object?> { ["name"] = name, ["bytes"] = bytes };
    return null;
  }

  private static object? StreamLive(CallContext call)
  {
    var page = LiveAction(call);
    var target = call.Str(0);
    // When there is no target set, the ?. gives null, which isn't true, so a component without
    // targets throws too.
    if (page.LiveStreamTargets?.Contains(target) != true)
      throw new KScriptException((Wording)"The stream needs a visible live-stream target in this component.", "Argument");
    // The mode defaults to append, and any word other than append or replace throws.
    var mode = call.Str(2, "append");
    if (mode is not ("append" or "replace"))
      throw new KScriptException((Wording)"A live stream mode must be append or replace.", "Argument");
    // call.Bool(3) is the html flag, and the text goes out before the action ends.
    LiveActionStream.Emit(page.Request, target, call.Str(1), mode, call.Bool(3));
    return null;
  }

  private static void VisitMethod(
    PackageBuilder p,
    string name,
    string parameters,
    string description,
    string returns = "page_visit"
  ) =>
    p.Method(
      "page_visit",
      name,
      parameters,
      description,
      returns,
      (target, call) =>
      {
        // The closure captures name, so one handler shape serves every method. A target that isn't
        // a PageVisit, or whose TryCallMethod returns false, gets a Type error.
        if (target is PageVisit visit && visit.TryCallMethod(call, name, out var result))
          return result;
        throw call.Error((Wording)$"->{name}() doesn't work on {Values.Describe(target)}.", "Type");
      }
    );

  /// <summary>
  /// Every live-action command starts here, so each one fails the same way outside an action and
  /// gets back the PageContext to write its effects onto.
  /// </summary>
  private static PageContext LiveAction(CallContext call)
  {
    // Fails when the host has no page item, when the item isn't a PageContext, or when it is one
    // but InLiveAction is false.
    if (
      !call.Host.Items.TryGetValue("KScript.Web.Page", out var page)
      || page is not PageContext { InLiveAction: true } context
    )
      throw new KScriptException(
        (Wording)$"{call.Display} needs to run in a live component action.",
        "Context"
      );
    return context;
  }

  /// <summary>
  /// Gives every tag the same handler, so running one through this package fails with an error that
  /// names the tag.
  /// </summary>
  private static void Page(PackageBuilder p, ElementInfo info) =>
    p.Element(
      info,
      (run) => throw run.Error((Wording)$"<{info.Name}> only works in pages served by kscript serve.", null, "Context")
    );
}
