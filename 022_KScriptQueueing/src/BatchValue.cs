using KScript.Runtime;

namespace KScript.Queueing;

/// <summary>A batch's members, gathered with <c>@batch()</c> before anything is
/// dispatched. Its methods continue the gathering, and <c>dispatch</c> pushes
/// the whole set as one batch.</summary>
public sealed partial class BatchValue : IKObject
{
	internal List<JobValue> Jobs { get; } = [];

	internal BatchValue(List<JobValue> jobs) => Jobs = jobs;

	/// <summary>
	/// A batch read from the store has an empty Jobs list, so its counts come from Record alone.
	/// </summary>
	internal BatchValue(BatchRecord record) => Record = record;

	/// <summary>
	/// These are set only on the copies TryCallMethod makes.
	/// </summary>
	internal JobValue? Then { get; private init; }
	internal JobValue? Catch { get; private init; }
	internal JobValue? Finally { get; private init; }

	/// <summary>What the store knows about a dispatched batch; null while the
	/// batch is still being gathered.</summary>
	internal BatchRecord? Record { get; private init; }

	public string TypeName => "batch";
	public string ToText() => Record is null
		? $"batch of {Jobs.Count} jobs"
		: $"batch {Record.Id} ({Record.Processed} of {Record.Total} done)";
	public override string ToString() => ToText();
}
