namespace KScript.Language.Catalog
{
    /// <summary>Type names the language gives a meaning of its own.</summary>
    public static class TypeNames
    {
        /// <summary>The two built-in body types a data field may take besides declared ones.</summary>
        public static class BuiltIn
        {
            public const string Blocks = "blocks";
            public const string Markup = "markup";
        }
    }
}
