using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Syntax.Grammar;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// A spelling to flag, with what to say about it and how to rewrite it.
/// </summary>
public sealed class OldSpelling
{
  /// <param name="span">What to flag.</param>
  /// <param name="code">The diagnostic code.</param>
  /// <param name="message">What to say, already written.</param>
  /// <param name="fixTitle">The rewrite's title, or null when there is none.</param>
  /// <param name="changes">The rewrite's edits.</param>
  public OldSpelling(TextSpan span, string code, string message, string? fixTitle, params TextChange[] changes)
  {
    Span = span;
    Code = code;
    Message = message;
    // A rewrite needs both a title and at least one edit. If either is missing, the spelling is
    // still reported but has no Fix, and NameListString relies on this when it passes no changes.
    Fix = fixTitle == null || changes == null || changes.Length == 0 ? null : new QuickFix(fixTitle, changes);
  }

  /// <summary>
  /// What to flag.
  /// </summary>
  public TextSpan Span { get; }

  /// <summary>
  /// The diagnostic code.
  /// </summary>
  public string Code { get; }

  /// <summary>
  /// What to say, already written.
  /// </summary>
  public string Message { get; }

  /// <summary>
  /// The rewrite, or null when there is none.
  /// </summary>
  public QuickFix? Fix { get; }
}

/// <summary>
/// Spellings the parser still accepts but the author no longer writes — each one the
/// same meaning written plainly, in the author's own source.
/// </summary>
public static class OldSpellings
{
  /// <summary>
  /// Is this one of ours.
  /// </summary>
  /// <param name="code">The diagnostic code.</param>
  public static bool IsOldSpelling(string? code) =>
    code is "KS6006" or "KS6009" or "KS6010" or "KS6011" or "KS6012" or "KS6014" or "KS6019";

  /// <summary>
  /// How much one of them costs.
  /// </summary>
  /// <param name="codeFile">KScript rather than XML.</param>
  public static DiagnosticSeverity Severity(bool codeFile) =>
    codeFile ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning;

  /// <summary>
  /// Every spelling an expression tree carries that no longer needs writing.
  /// </summary>
  /// <param name="roots">The file's parsed expressions.</param>
  /// <param name="text">The source the spans describe.</param>
  /// <param name="codeFile">KScript rather than XML.</param>
  public static IEnumerable<OldSpelling> InExpression(
    IEnumerable<ExprNode> roots, string? text, bool codeFile)
  {
    // This is an iterator, so these checks run at the first MoveNext, not at the call. Without the
    // source text no span can be checked, so nothing is reported.
    if (roots is null) yield break;
    if (text == null) yield break;
    // Null roots are skipped. Every node of every tree is visited, so nested lambdas and
    // assignments are each checked on their own.
    foreach (var node in roots.Where(n => n != null).SelectMany(n => n.DescendantsAndSelf()))
    {
      switch (node)
      {
        // Single-quoted templates are only reported in .kscript files. In XML a string literal
        // yields nothing.
        case LiteralNode { Kind: LiteralKind.String, Template: not null } literal:
          if (!codeFile) break;
          foreach (var flagged in InQuotedTemplate(literal.Template, text)) yield return flagged;
          break;
        // The operator must be a key of ComparisonSymbols, and the source at its span must read
        // exactly that text. An operator whose span shows other text is left alone.
        case BinaryNode { OperatorText: not null } comparison when codeFile &&
          CodeSpellings.ComparisonSymbols.TryGetValue(comparison.OperatorText!, out var symbol) &&
          SourceIs(text, comparison.OperatorSpan, comparison.OperatorText!):
          yield return new OldSpelling(comparison.OperatorSpan, "KS6012",
            $"Write {symbol}: in a .kscript file comparisons are symbols " +
            $"('{comparison.OperatorText}' is the XML spelling).",
            "Change to " + symbol, new TextChange(comparison.OperatorSpan, symbol));
          break;
        case LambdaNode lambda:
          // The rewrite deletes only the one $ at the span's start and keeps the name.
          foreach (var sigil in lambda.Parameters.Where(p => StartsWithSigil(text, p.Span)))
            yield return new OldSpelling(sigil.Span, "KS6010",
              $"Declare the parameter as {sigil.Name}: a name is declared without $, " +
              $"and read with it (fn({sigil.Name}) => ${sigil.Name}).",
              "Change to " + sigil.Name,
              new TextChange(new TextSpan(sigil.Span.Start, 1), string.Empty));
          break;
        // AssignmentRoot strips member and index steps, so in a.b[0] = 1 it is a that is checked.
        // Only a name whose source starts with an identifier character is reported, which means it
        // was written without $.
        case AssignmentNode assignment when AssignmentRoot(assignment.Target) is IdentifierNode { } id &&
          IsWrittenName(text, id):
          yield return new OldSpelling(new TextSpan(id.Span.Start, id.Name.Length),
            "KS6010", AssignBare(id.Name, assignment.Operator),
            "Change to $" + id.Name,
            new TextChange(new TextSpan(id.Span.Start, 0), "$"));
          // The $ is inserted as a zero-width edit before the name, and the flagged span covers
          // only the name's length.
          break;
      }
    }
  }

  /// <summary>
  /// A lambda parameter written with <c>$</c>, in an XML attribute.
  /// </summary>
  public static IEnumerable<OldSpelling> InParameters(MarkupElement? fn)
  {
    if (fn == null || ElementInfo.BareName(fn.Name) != "fn") yield break;
    // Offsets below are into the decoded value. ToSource maps them back into the document for
    // spans and edits.
    var list = fn.GetAttribute("params")?.Value;
    if (list == null) yield break;
    var text = list.Value;
    // depth keeps commas inside brackets, such as in a default value, from starting a new
    // parameter. atName is true only at the start and after a top-level comma, and only there is a
    // $ a declared name.
    var depth = 0;
    var atName = true;
    for (var i = 0; i < text.Length; i++)
    {
      var ch = text[i];
      if (ch is '\'' or '"')
      {
        // A quoted run is skipped whole, so a $ or a comma inside a string default is never seen.
        // An unclosed quote ends the scan, and nothing after it is reported.
        var quote = text.IndexOf(ch, i + 1);
        if (quote < 0) yield break;
        i = quote;
        atName = false;
        continue;
      }
      switch (ch)
      {
        case '(' or '[' or '{': depth++; continue;
        case ')' or ']' or '}': depth--; continue;
        case ',' when depth == 0: atName = true; continue;
      }
      // The $ must be followed by an identifier start, so a lone $ or $1 is not taken as a name.
      if (atName && ch == '$' && i + 1 < text.Length && Lexer.IsIdentStart(text[i + 1]))
      {
        var end = i + 1;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        var name = text.Substring(i + 1, end - i - 1);
        // The span covers the $ and the name. For example, in "$x, $y" the second gives i 4 and
        // end 6, so the span is (4, 2), and the edit removes the single character at 4.
        yield return new OldSpelling(list.ToSource(new TextSpan(i, end - i)), "KS6010",
          $"Declare the parameter as {name}: a name is declared without $, and read with it " +
          $"(fn double({name}) => ${name} * 2).",
          "Change to " + name, new TextChange(list.ToSource(new TextSpan(i, 1)), string.Empty));
        // Setting i to end - 1 lets the loop's i++ land just past the name. atName is then false,
        // so a $ in a default such as = $b is not reported.
        atName = false;
        i = end - 1;
        continue;
      }
      // Any other visible character, such as a type or a default, ends the name position until the
      // next top-level comma.
      if (!char.IsWhiteSpace(ch)) atName = false;
    }
  }

  /// <summary>
  /// An interpolation written in single quotes.
  /// </summary>
  public static IEnumerable<OldSpelling> InQuotedTemplate(Template template, string text)
  {
    // Only reference segments that parsed are reported. The edit keeps their source and wraps it,
    // so $name becomes { $name }.
    foreach (var part in template.Expressions.Where(part =>
      part.Kind == TemplateSegmentKind.Reference && part.Expression.Success))
      yield return new OldSpelling(part.Span, "KS6019",
        "Wrap an interpolated value in { } inside a double-quoted string.",
        "Wrap in interpolation braces",
        new TextChange(part.Span, "{ " + text.Substring(part.Span.Start, part.Span.Length) + " }"));
  }

  /// <summary>
  /// The variable at the front of an assignment's target — the named thing behind
  /// any number of member and index steps.
  /// </summary>
  /// <param name="target">The assignment's target.</param>
  private static ExprNode AssignmentRoot(ExprNode target)
  {
    var current = target;
    // The walk stops at the first node that is neither a member nor an index. That node can be any
    // kind, and the caller acts only when it is an identifier.
    while (current is MemberNode || current is IndexNode) current = current is MemberNode member
      ? member.Target : ((IndexNode)current).Target;
    return current;
  }

  /// <summary>
  /// What to say about an assignment to a bare name.
  /// </summary>
  public static string AssignBare(string name, string op = "=") =>
    $"Write ${name} {op} ...: a variable has its $ where it is set, as well as where it is read.";

  /// <summary>
  /// Is the identifier written in the source as it is named.
  /// </summary>
  /// <param name="text">The source the span describes.</param>
  /// <param name="id">The identifier parsed there.</param>
  private static bool IsWrittenName(string text, IdentifierNode id) =>
    id.Span.Length > 0 && id.Name != "this" &&
    id.Span.Start < text.Length && Lexer.IsIdentStart(text[id.Span.Start]) &&
    string.CompareOrdinal(text, id.Span.Start, id.Name, 0, id.Name.Length) == 0;

  /// <summary>
  /// A length over 1 requires something after the $, and the Start check keeps the index inside the
  /// text.
  /// </summary>
  private static bool StartsWithSigil(string text, TextSpan span) =>
    span.Length > 1 && span.Start < text.Length && text[span.Start] == '$';

  /// <summary>
  /// The span must lie inside the source and be exactly as long as the text, so a longer span whose
  /// start merely matches is rejected.
  /// </summary>
  private static bool SourceIs(string source, TextSpan span, string text) =>
    span.End <= source.Length &&
    string.CompareOrdinal(source, span.Start, text, 0, text.Length) == 0 &&
    span.Length == text.Length;

  /// <summary>
  /// Spellings an XML attribute carries that no longer need writing.
  /// </summary>
  /// <param name="e">The element.</param>
  /// <param name="attr">The attribute being checked.</param>
  /// <param name="a">Its metadata.</param>
  /// <param name="source">The document text.</param>
  public static IEnumerable<OldSpelling> InArgument(
    MarkupElement e, MarkupAttribute attr, AttributeInfo a, string source)
  {
    if (e == null || attr == null || a == null || source is null
       || !attr.IsArgument || attr.Value == null) yield break;
    // A value that failed to parse gets no rewrites.
    if (attr.FormError != null) yield break;
    // A list written in double quotes, which now also joins several names.
    var joined = NameListString(e, attr, a, source);
    // A quoted name list is reported alone, so one attribute never gets two competing rewrites.
    if (joined != null)
    {
      yield return joined;
      yield break;
    }
    var text = attr.ValueText.Trim();
    // A blank value has nothing to rewrite. This also lets the later code read text[0] safely.
    if (text.Length == 0) yield break;
    var valueSpan = ValueSpan(attr, source);
    // Function names are only checked when the value is unquoted.
    var function = attr.Quote == 0
      && CodeArguments.TakesFunctions(ElementInfo.BareName(e.Name), a);
    if (function)
    {
      foreach (var (word, position) in NameList.Split(attr.ValueText, false))
      {
        // Words that don't start like an identifier, such as ones already written @name or $x, are
        // skipped. Dotted names like a.b still qualify.
        if (!Lexer.IsIdentStart(word[0])) continue;
        if (!word.All(ch => Lexer.IsIdentChar(ch) || ch == '.')) continue;
        var called = new TextSpan(attr.Value!.ToSource(position), word.Length);
        yield return new OldSpelling(called, "KS6012",
          $"Write @{word}: a function is referred to as @name wherever one is named.",
          "Write @" + word, new TextChange(new TextSpan(called.Start, 0), "@"));
      }
      // An argument that takes functions never reaches the text checks below.
      yield break;
    }
    if (attr.Quote == 0 && a.IsNameList)
    {
      // For a template or path list each bare word is quoted separately. A value starting with $
      // is left alone, and other name-list kinds get no report.
      if (a.Kind is AttributeKind.Template or AttributeKind.Path && text[0] != '$')
      {
        foreach (var (word, position) in NameList.Split(attr.ValueText, false))
        {
          var at = attr.Value!.ToSource(position);
          // A word that already starts where a string begins is already quoted.
          if (at > 0 && source[at - 1] is '"' or '\'') continue;
          var span = new TextSpan(at, word.Length);
          var quoted = "'" + word + "'";
          yield return new OldSpelling(span, "KS6009",
            $"Write text in quotes: {quoted}. A bare word names a variable, a function or a type.",
            "Write " + quoted, new TextChange(span, quoted));
        }
      }
      yield break;
    }
    // A slash path is written bare.
    if (attr.Quote == 0 && a.Type == "slash_path"
      && Lexer.SlashPathEnd(text, 0, text.Length) == text.Length) yield break;
    // An enum word stays as it is written.
    if (attr.Quote == 0 && CodeArguments.IsText(a.Kind)
      && a.Options.Contains(text, StringComparer.Ordinal)) yield break;
    // This is bare text that isn't a name, code or a quoted value, and not a literal that
    // IsPlainValue accepts. The edit replaces the whole value span.
    if (attr.Quote == 0 && CodeArguments.IsText(a.Kind) && !a.IsName && !attr.CodeValue
      && !attr.QuotedValue && !IsPlainValue(text))
    {
      var replacement = ScriptConverter.Quote(text);
      yield return new OldSpelling(valueSpan, "KS6009",
        $"Write text in quotes: {attr.Name}: {replacement}. " +
        $"A bare word names a variable, a function or a type.",
        "Write " + replacement, new TextChange(valueSpan, replacement));
    }
    else if (attr.Quote == 0 && a.Kind == AttributeKind.Bool
      && text != "true" && text != "false" && CodeArguments.IsBoolWord(text))
    {
      // Other boolean words are still accepted.
      var replacement = FlagText.IsYes(text) ? "true" : "false";
      yield return new OldSpelling(valueSpan, "KS6011",
        "Write " + replacement + ": booleans are true and false everywhere in .kscript.",
        "Write " + replacement, new TextChange(valueSpan, replacement));
    }
    else if (attr.Quote == '"' && !a.IsNameList && a.Kind != AttributeKind.ExpressionList
      && CodeArguments.IsList(a.Kind, a)
      && e.Name != "import")
    {
      // For example, "a, b" becomes [a, b]. The value span includes the attribute's quotes, so
      // they go with the edit.
      var replacement = "[" + text + "]";
      yield return new OldSpelling(valueSpan, "KS6006",
        $"Write the list as an array: {attr.Name}: {replacement}.",
        "Write " + replacement, new TextChange(valueSpan, replacement));
    }
  }

  private static OldSpelling? NameListString(
    MarkupElement e, MarkupAttribute attr, AttributeInfo a, string source)
  {
    // A bare value wrapped whole in single quotes counts as a quoted list too.
    var singleQuoted = attr.Quote == 0
      && attr.ValueText.Trim() is { Length: >= 2 } written
      && written[0] == '\'' && written[^1] == '\'';
    // Only name lists outside import qualify, and only when they are double-quoted, marked quoted,
    // or wrapped whole in single quotes.
    if (!a.IsNameList || e.Name == "import" || (attr.Quote != '"' && !attr.QuotedValue && !singleQuoted)) return null;
    var names = Quotes.TryUnquoteWhole(attr.ValueText.Trim(), out var inner)
      ? NameList.Names(inner, false) : NameList.Names(attr.ValueText, false);
    // Only names are rewritten; anything else is real text and stays quoted.
    if (names.Count < 2 || names.Any(n => !n.All(c => char.IsLetterOrDigit(c)
      || c is '$' or '@' or '_' or '-' or '.' or '/' or ':'))) return null;
    // A template or a path takes each name as text.
    var isText = a.Kind is AttributeKind.Template or AttributeKind.Path;
    // A template or path quotes each name except $ variables. For example, a and $b become ['a',
    // $b].
    var replacement = "[" + string.Join(", ", names.Select(
      name => isText && name[0] != '$' ? "'" + name + "'" : name)) + "]";
    // A name already inside the attribute's quotes has its pair to remove as well as
    // the single quotes around it.
    var close = attr.Value!.SourceSpan.Start - 1;
    // inQuotes holds when a " sits just before the value and the attribute runs past the value's
    // end. The edit then spans from that quote to the attribute's end, taking both quotes.
    var inQuotes = close >= 0 && source[close] == '"' && attr.Span.End > attr.Value.SourceSpan.End;
    // Without quotes to remove there is no edit that leaves a correct list, so the spelling is
    // reported without a rewrite.
    var swap = inQuotes || attr.QuotedValue || singleQuoted;
    var change = inQuotes ? TextSpan.FromBounds(close, attr.Span.End) : TrimmedSpan(attr.Value!);
    return new OldSpelling(
      // An empty span would sit on the opening quote.
      attr.Value!.SourceSpan.Length == 0
        ? TextSpan.FromBounds(Math.Max(close, 0), attr.Span.End) : TrimmedSpan(attr.Value!),
      "KS6006",
      $"Write the list as an array: {attr.Name}: {replacement}.",
      swap ? "Write " + replacement : null,
      swap ? new[] { new TextChange(change, replacement) } : null!);
  }

  /// <summary>
  /// Callers must pass non-empty text, because text[0] is read. Values starting with these
  /// characters are already code or literals.
  /// </summary>
  private static bool IsPlainValue(string text) =>
    text == "true" || text == "false" || text == "null" || text[0] is '$' or '\''
      or '(' or '[' or '{' or '@' or '`' || NumberText.IsNumber(text);

  /// <summary>
  /// Where an attribute's value starts, past its name and its colon, to the attribute's end.
  /// </summary>
  public static TextSpan ValueSpan(MarkupAttribute attr, string text)
  {
    // This skips spaces, then one : or =, then spaces again. For example, "size: 3" with a name
    // ending at 4 starts at 6.
    var start = attr.NameSpan.End;
    while (start < attr.Span.End && char.IsWhiteSpace(text[start])) start++;
    if (start < attr.Span.End && text[start] is ':' or '=')
    {
      start++;
      while (start < attr.Span.End && char.IsWhiteSpace(text[start])) start++;
    }
    // Max keeps the span from going negative when the skipping reaches the attribute's end.
    return TextSpan.FromBounds(start, Math.Max(start, attr.Span.End));
  }

  private static TextSpan TrimmedSpan(DecodedText value)
  {
    var text = value.Value;
    var start = 0;
    var end = text.Length;
    while (start < end && char.IsWhiteSpace(text[start])) start++;
    while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
    // An all-whitespace value gives an empty span at the mapped start.
    return TextSpan.FromBounds(value.ToSource(start), value.ToSource(end));
  }

  /// <summary>
  /// A type written with a <c>$</c>.
  /// </summary>
  public static string TypeIsBare(string name) =>
    $"Write {name}, without $: a type is named bare. $ reads a variable.";

  /// <summary>
  /// An optional mark written on the type rather than on the name.
  /// </summary>
  /// <param name="name">The declared name, mark or not.</param>
  /// <param name="type">The declared type, mark or not.</param>
  /// <param name="codeFile">A .kscript file rather than XML.</param>
  /// <returns>What to write instead, or null when there is nothing misplaced.</returns>
  public static string? OptionalIsOnName(string name, string? type, bool codeFile)
  {
    // A null type, one without a trailing ?, or a type that is only ? has nothing to move.
    if (type is null || !type.EndsWith('?') || type.Length < 2) return null;
    // Any ? already on the name is stripped so the message doesn't show it twice. For example,
    // ("title", "string?", true) gives "title?: string.".
    var bareName = name.TrimEnd('?').TrimEnd();
    var bareType = type[..^1].TrimEnd();
    return codeFile
      ? $"Mark an optional field on its name: {bareName}?: {bareType}."
      : $"Mark an optional field on its name: name=\"{bareName}?\" type=\"{bareType}\".";
  }

  /// <summary>
  /// A model's options written in its block, after its <c>{</c>, where its fields are,
  /// and the lines that write them in its brackets instead.
  /// </summary>
  /// <param name="e">The <c>model</c> or <c>form</c> element.</param>
  /// <param name="text">The document the spans describe.</param>
  /// <param name="attributeOf">How to look one up by bare name.</param>
  /// <returns>The attributes to remove, and the lines to write for them in the brackets.</returns>
  public static (List<MarkupAttribute> Attributes, List<string> Lines) ModelOptionLines(
    MarkupElement e, string text, Func<string, AttributeInfo?> attributeOf)
  {
    var lines = new List<string>();
    // An element with no block content has no misplaced options.
    if (e.ContentSpan.Length == 0) return ([], lines);
    // Only options lying wholly inside the block are taken. They are ordered by position so the
    // lines keep the order they were written in.
    var written = e.Attributes
      .Where(a => Grammar.Lexicon.ModelSettingNames.Contains(a.Name)
        && a.NameSpan.Length > 0
        && a.NameSpan.Start >= e.ContentSpan.Start && a.Span.End <= e.ContentSpan.End)
      .OrderBy(a => a.NameSpan.Start)
      .ToList();
    foreach (var attribute in written)
    {
      var value = text.Substring(attribute.Span.Start, attribute.Span.Length).Trim();
      // An option written `timestamps` or `timestamps: on` is the same as one written
      // `timestamps: true`, and FlagText is what says which words those are.
      var flag = attributeOf(attribute.Name) is { Kind: AttributeKind.Bool }
        && value.Length > 0 ? FlagText.Read(value) : null;
      // true gives the bare name and false gives name: false, so timestamps: on becomes
      // timestamps.
      lines.Add(flag is true ? attribute.Name
        : flag is false ? attribute.Name + ": false"
        : $"{attribute.Name}: {value}");
    }

    // The attributes and lines match index for index, so line i replaces attribute i.
    return (written, lines);
  }

  /// <summary>
  /// Why model options are refused in the model's block.
  /// </summary>
  /// <param name="modelName">The model's name.</param>
  /// <param name="options">Its options, as they are written in the brackets.</param>
  public static string ModelOptionsInBrackets(string modelName, IEnumerable<string> options) =>
    $"Write a model's options in its brackets: model {modelName}({string.Join(", ", options)}). " +
    "The block holds its fields, rules and fn.";
}
