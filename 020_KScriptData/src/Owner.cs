/*
 * Pairs a relation name with a key, compared by value.
 */
using System.Collections.Concurrent;
using System.Data.Common;

namespace KScript.Data;

/// <summary>
/// Record equality uses Key's own Equals, so boxed keys match by value.
/// </summary>
internal sealed record Owner(string Relation, object Key);
