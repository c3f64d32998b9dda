using System.Collections.Generic;

namespace KScript.Data;

/// <summary>An index on a table: its name, the columns it covers in order, and whether it is unique.</summary>
internal sealed record TableIndex(string Name, IReadOnlyList<string> Columns, bool Unique = false);
