namespace KScript.Metadata;

/// <summary>
/// One field a compound value carries as a map entry, with what writing
/// <c>.name</c> gives back.
/// </summary>
public sealed class ValueFieldInfo
{
    /// <summary>
    /// Receiver, Name, Type and Description are fixed here. Package and Example stay settable and
    /// may be null.
    /// </summary>
    public ValueFieldInfo(string receiver, string name, string type, string description)
    {
        // No argument is checked, so a null passes through to the property.
        Receiver = receiver;
        Name = name;
        Type = type;
        Description = description;
    }

    /// <summary>The type whose fields these are, such as <c>request</c>.</summary>
    public string Receiver { get; }

    /// <summary>The field's name in the map, such as <c>query</c>.</summary>
    public string Name { get; }

    /// <summary>What <c>.name</c> gives back, written as a type name.</summary>
    public string Type { get; }

    /// <summary>What the field is, in a sentence.</summary>
    public string Description { get; }

    /// <summary>The core package that adds the field, such as <c>web_serving</c>.</summary>
    public string? Package { get; set; }

    /// <summary>A short example, such as <c>request.query.q</c>.</summary>
    public string? Example { get; set; }
}
