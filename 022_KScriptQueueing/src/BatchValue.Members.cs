using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Queueing;

public sealed partial class BatchValue
{
	/// <summary>What <c>.fields</c> and <c>knows()</c> answer with: every dot
	/// member's name, its type and what it says.</summary>
	internal static readonly (string Name, string Type, string Meaning)[] Fields =
	[
		("id", "string", "The batch's id, for @queue()->batch(id). Null until it is dispatched."),
		("total", "number", "How many jobs the batch has."),
		("pending", "number", "How many of its jobs haven't finished yet."),
		("processed", "number", "How many of its jobs have finished, whether they succeeded or failed."),
		("failed_count", "number", "How many of its jobs failed, after their tries."),
		("failed_ids", "list", "The ids of the jobs that failed, for @queue()->retry(id)."),
		("progress", "number", "How much of the batch has finished, from 0 to 100."),
		("is_finished", "bool", "True once every job has finished."),
		("created_at", "date", "When it was dispatched."),
		("finished_at", "date", "When its last job finished, or null."),
	];

	/// <summary>
	/// Answer dot access on a batch, one member per entry in <see cref="Fields"/>.
	/// </summary>
	public bool TryGetMember(string name, out object? value)
	{
		// Before dispatch, total is the number of gathered jobs and none count as done.
		var total = this.Record?.Total ?? this.Jobs.Count;
		var done = this.Record?.Processed ?? 0;
		// Progress is rounded to two places, so 1 of 3 gives 33.33. A batch with no jobs reads 0
		// before dispatch and 100 after. is_finished stays false until there is a record.
		value = name switch
		{
			"id" => this.Record?.Id,
			"total" => (double)total,
			"pending" => (double)(total - done),
			"processed" => (double)done,
			"failed_count" => (double)(this.Record?.Failed ?? 0),
			"failed_ids" => (this.Record?.FailedIds ?? []).Cast<object?>().ToList(),
			"progress" => total == 0 ? this.Record is null ? 0.0 : 100.0 : Math.Round(done * 100.0 / total, 2),
			"is_finished" => this.Record is not null && done >= total,
			"created_at" => this.Record?.CreatedAt,
			"finished_at" => this.Record?.FinishedAt,
			_ => null,
		};
		// Any known field answers true even when its value is null, so an undispatched id reads as
		// null rather than as an unknown member.
		return Fields.Any(f => f.Name == name);
	}

	/// <summary>
	/// The verbs on a batch. Parentheses on an unknown name say so instead of
	/// passing for a dot read that came up null. <c>then</c>, <c>catch</c> and
	/// <c>finally</c> add a callback; <c>dispatch</c> pushes every member as one batch.
	/// </summary>
	public bool TryCallMethod(CallContext call, string name, out object? result)
	{
		switch (name)
		{
			case "then" or "catch" or "finally":
				if (this.Record is not null)
					throw new KScriptException($"->{name}() goes before ->dispatch(): @batch(jobs)->{name}(Job())->dispatch().", "Context");
				// Falls through to the argument check below.
				break;
			case "dispatch":
				Dispatcher.NeedsImport(call, "->dispatch()");
				if (this.Record is not null)
					throw new KScriptException("This batch has been dispatched already.", "Context");
				result = Batches.Dispatch(call.Interpreter, call.Module, this, DispatchOptions.ForBatch(call));
				return true;
			default:
				result = null;
				return false;
		}
		if (call.Arg(0) is not JobValue job)
			throw new KScriptException($"->{name}() takes a job to dispatch, such as ->{name}(NotifyDone(report_id: 7)), not {Values.Describe(call.Arg(0))}.", "Type");
		// Each call returns a new batch sharing the same Jobs list. It sets one callback and
		// carries the others, so calling then twice keeps the last job.
		result = new BatchValue(this.Jobs) { Then = name == "then" ? job : this.Then, Catch = name == "catch" ? job : this.Catch, Finally = name == "finally" ? job : this.Finally };
		return true;
	}
}
