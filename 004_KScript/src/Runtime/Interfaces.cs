/*
 * Contracts for the runtime: callables, text conversion, script objects with members and methods,
 * error conversion, log sinks and record kinds.
 */
namespace KScript.Runtime;

public interface ICallable
{
    string Name { get; }

    object Call(CallContext call);
}

public interface IConvertibleText
{
    string Text { get; }

    string Described { get; }
}

public interface IDeclaredType
{
    string Name { get; }
}

public interface IKObject
{
    string TypeName { get; }

    /// <summary>
    /// Returns whether the member exists, handing it back through value.
    /// </summary>
    bool TryGetMember(string name, out object value);

    /// <summary>
    /// Same try shape for a method call; its return comes back through result.
    /// </summary>
    bool TryCallMethod(CallContext call, string name, out object result);

    string ToText();
}

public interface IKScriptError
{
    KScriptException ToKScriptError();
}

public interface ILogProvider
{
    void Write(LogEntry entry);

    void Flush();
}

/// <summary>
/// A record kind's behaviour: each Try method reports success by its bool, and type-level calls and
/// lookups take the RecordType instead of a Record.
/// </summary>
internal interface IRecordKind
{
    void Ready();

    bool TryGetMember(Interpreter interpreter, Record record, string name, out object value);

    bool HasMethod(Record record, string name);

    bool TryCallMethod(CallContext call, Record record, string name, out object result);

    bool TryCallTypeMethod(CallContext call, RecordType type, string name, out object result);

    void FieldSet(Record record, string name, object value);

    bool TryFind(CallContext call, RecordType type, object key, out object record);

    void DescribeSchema(RecordType type, Dictionary<string, object> schema);

    IEnumerable<(FieldDefinition, RecordType)> SchemaFields(RecordType type);

    Dictionary<string, object> KeySchema(RecordType type);
}

public interface ISemanticText : IKObject
{
    string Text { get; }
}
