namespace KScript.Projects
{
    // The "make" block of kscript.json. syntax picks the syntax of the files it writes.
    public sealed class MakeSettings
    {
        public const string KScriptFormat = "kscript";
        public const string XmlFormat     = "xml";

        /// <summary>
        /// Null when unset; KScriptFormat and XmlFormat are the named values.
        /// </summary>
        public string? Format { get; set; }
    }
}
