using System.Collections.Generic;
using System.Linq;

namespace KScript.Pages
{
    /// <summary>A node of a parsed HTML page: text or element.</summary>
    abstract class PageNode
    {
        /// <summary>
        /// Line of the source the node starts on, counted from the firstLine given to the parser;
        /// error messages quote it.
        /// </summary>
        public int Line { get; set; }
    }

    /// <summary>Raw text between tags. Expressions inside are expanded while rendering.</summary>
    sealed class PageText : PageNode
    {
        public string Text { get; set; }
        /// <summary>Copied verbatim.</summary>
        public bool Raw { get; set; }
    }

    /// <summary>An element attribute. The value is raw text and may contain expressions in braces.</summary>
    sealed class PageAttribute
    {
        public string Name { get; set; }
        public string SourceName { get; set; }
        /// <summary>
        /// Null when the attribute is written without '='. A bare braced value keeps its braces.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// The quote character read; '\0' when the value was unquoted or absent.
        /// </summary>
        public char Quote { get; set; }
        public int HandlerIndex { get; set; } = -1;
        /// <summary>A live attribute written as <c>@name</c>, checked with the page program
        /// (<see cref="LiveAttributes"/>).</summary>
        public bool IsDirective { get; set; }
    }

    /// <summary>An element of the markup.</summary>
    sealed class PageElement : PageNode
    {
        public string Name { get; set; }
        public string SourceName { get; set; }
        public int Offset { get; set; }
        public List<PageAttribute> Attributes { get; } = new();
        public List<PageNode> Children { get; } = new();
        public bool SelfClosing { get; set; }
        public bool Void { get; set; }

        /// <summary>
        /// Null both when the attribute is missing and when it has no value; HasAttr tells the two
        /// apart. Only the first of repeated names is read.
        /// </summary>
        public string Attr(string name)
            => Attributes.FirstOrDefault(a => a.Name == name)?.Value;

        public bool HasAttr(string name)
            => Attributes.Any(a => a.Name == name);
    }
}
