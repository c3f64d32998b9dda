using System.Collections.Generic;

namespace KScript.Data.Migrations;

/// <summary>Runs a query with its parameters and hands back the rows, each as its columns by name.</summary>
internal delegate List<Dictionary<string, object?>> Lookup(string sql, params object?[] parameters);
