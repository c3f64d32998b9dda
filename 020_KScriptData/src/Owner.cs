using System.Collections.Concurrent;
using System.Data.Common;
using KScript.Core.Abstractions;
using KScript.Core.Exceptions;
using KScript.Core.Guards;
using KScript.Data.Connectors;
using KScript.Data.Drivers;
using KScript.Data.Engines;
using KScript.Data.Schema;
using KScript.Data.Schema.Relations;
using KScript.Syntax.Ast.Abstractions;

namespace KScript.Data;

/// <summary>
/// Compares by value, so a boxed int key never equals the same long key.
/// </summary>
internal sealed record Owner(string Relation, object Key);
