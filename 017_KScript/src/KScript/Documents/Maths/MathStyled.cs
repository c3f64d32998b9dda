namespace KScript.Documents.Maths;

/// <summary>
/// An argument styled by a font command, with the command's name kept beside it.
/// </summary>
public sealed class MathStyled : MathNode
{
    public MathNode Body { get; set; }
    /// <summary>
    /// The font command's name, without its backslash, such as mathbf.
    /// </summary>
    public string Command { get; set; }
}
