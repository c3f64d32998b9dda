namespace KScript.Runtime
{
    /// <summary>What a component is asked for: the call it is asked in, the record type it
    /// is asked of, and the name it is asked by, which may be a plain name or a named one.</summary>
    public sealed class InjectRequest
    {
        /// <summary>
        /// The constructor is internal, so only the runtime's own assembly creates requests.
        /// </summary>
        internal InjectRequest(CallContext call, RecordType type, string name, bool named)
        {
            Call = call;
            Type = type;
            Name = name;
            Named = named;
        }

        /// <summary>The call the request is made in.</summary>
        public CallContext Call { get; }

        /// <summary>The record type the request is made of.</summary>
        public RecordType Type { get; }

        /// <summary>The name the component is asked by.</summary>
        public string Name { get; }

        /// <summary>Whether the name was written as a named one.</summary>
        public bool Named { get; }

        /// <summary>What the record type's kind finds under a key in this call, or null.</summary>
        public object Find(object key)
        {
            ((IRecordKind)Type.Tag).TryFind(Call, Type, key, out var found);
            // What TryFind reports is not checked. The out value is returned as the kind left it,
            // and a Tag that isn't an IRecordKind throws at the cast.
            return found;
        }
    }
}
