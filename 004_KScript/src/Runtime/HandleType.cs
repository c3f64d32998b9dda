/*
 * Defines the script type handle, an @-prefixed username that is compared and ordered by its text
 * and marked as ignoring case. Parsing and the name field both rely on HandleName, so the rules
 * for a valid handle are kept there rather than here.
 */
namespace KScript.Runtime;


public sealed class HandleType : NativeType
{
	public override string Name => "handle";
	public override bool IgnoresCase => true;

	public override bool HasLiteralForm => true;

	public override string Description => "@ followed by letters, digits, _, . or -: a username such as @joan. Lowercased.";
	public override string Example => "@joan";

	public override RawText RawText => RawText.Handle;

	public override IReadOnlyList<string> StringMethods => ["contains", "starts_with", "ends_with", "count", "upper", "slice", "matches", "truncate", "pad", "escape", "url_encode", "markdown_escape"];

	public override IReadOnlyList<string> Completions => [];


	public override Equality Equality => Equality.ByText;
	public override Ordering Ordering => Ordering.ByText;
	public override Iteration Iteration => Iteration.None;

	protected override void DeclareOperators(NativeOperators o) { }

	protected override void DeclareListMembers(NativeListMembers l) { }

	/// <summary>
	/// The field casts the stored value to HandleName, so it relies on every handle value having
	/// been made by Parse below.
	/// </summary>
	protected override void DeclareMembers(NativeMembers m) =>
		m.Field("name", "string", "The handle without its @.", (t, _) => ((HandleName)t).Name, example: "<let name=\"who\" type=\"handle\" value=\"@Joan_S\" />\n<echo>{ $who.name }</echo>");

	/// <summary>
	/// On failure the problem text from HandleName.TryParse is passed on unchanged, with a null
	/// value.
	/// </summary>
	public override (object? Value, string? Problem) Parse(string text) =>
		HandleName.TryParse(text, out var h, out var problem) ? (h, null) : (null, problem);
}
