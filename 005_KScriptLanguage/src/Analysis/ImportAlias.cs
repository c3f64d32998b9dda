/*
 * Returns the first import without a package whose source path resolves to the same full path as
 * the given path, or null.
 */
using KScript.Syntax;

namespace KScript.Language.Analysis;

internal static class ImportAlias
{
    internal static Symbol? For(IEnumerable<Symbol> symbols, string? path) =>
        path is null ? null : symbols.FirstOrDefault(s => s.Kind == SymbolKind.Import && s.Package is null && s.SourcePath is not null &&
            string.Equals(Path.GetFullPath(s.SourcePath), Path.GetFullPath(path), StringComparison.Ordinal));
}
