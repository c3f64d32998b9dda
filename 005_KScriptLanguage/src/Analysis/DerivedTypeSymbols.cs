// A derived type is a name built from another type's fields:
//
//     Post.fields                         every field name of Post
//     Post.fields(except: [id, author])   all but a few
//     Post.fields(only: [id, content])    only a few
//     Post.fields(relations: false)       without the relation fields
//     Post.author                         the type of one field
//     Post.tags.item                      the type of a list field's items
//     Self.fields                         the enclosing type's fields

using System.Text.RegularExpressions;
using KScript.Runtime;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

internal sealed class DerivedTypeSymbols
{
    private readonly DocumentAnalysis result;
    private readonly Func<List<string>, int, string> rawOf;
    /// <summary>
    /// Keyed by the name as written, not the parsed form. A null element means the name has no Self
    /// or stands outside every type.
    /// </summary>
    private readonly Dictionary<(string Text, MarkupElement Self), Symbol> made = new();

    internal DerivedTypeSymbols(DocumentAnalysis result, Func<List<string>, int, string> rawOf)
    {
        this.result = result;
        this.rawOf = rawOf;
    }

    // Why a derived name can't be resolved, or null.
    internal string Problem(string name, int offset)
    {
        Lookup(name, offset, out var problem);
        return problem;
    }

    internal Symbol Lookup(string name, int offset) => Lookup(name, offset, out _);

    private Symbol Lookup(string name, int offset, out string problem)
    {
        problem = null;
        var tr = TypeRef.Parse(name);
        // List spellings and names that aren't derived resolve to null with no problem.
        if (tr == null || !tr.IsDerived || tr.ListDepth > 0) return null;

        // Self stands for the enclosing type, so the same text is kept apart
        // for each type it appears in.
        var self = tr.ToString().Contains("Self", StringComparison.Ordinal) ? EnclosingType(offset) : null;
        if (made.TryGetValue((name, self), out var known))
        {
            // A cached failure keeps its message after a leading '!', so a repeat lookup reports
            // the same problem without resolving again.
            problem = known.Description is { } d && d.StartsWith('!') ? d[1..] : null;
            return problem == null ? known : null;
        }
        try
        {
            var symbol = Make(tr, offset, self);
            made[(name, self)] = symbol;
            return symbol;
        }
        catch (DerivedTypeException e)
        {
            problem = e.Message;
            // Failures are cached too, marked with the '!' prefix that the cache check strips.
            made[(name, self)] = new Symbol { Name = name, Description = "!" + e.Message };
            return null;
        }
    }

    private Symbol Make(TypeRef type, int offset, MarkupElement self)
    {
        var name = type.ToString();
        var arg = type.ArgBase;
        if (arg is { IsDerived: true })
        {
            // A derived type with arguments: .fields(...) narrows the names,
            // anything else is a field's type.
            if (arg.Name.EndsWith(".fields", StringComparison.Ordinal))
            {
                return Enum(name, FieldNames(arg.Name, offset, self, (IReadOnlyDictionary<string, object>)type.Args, name), Head(arg.Name, offset, self));
            }
            return FieldType(arg.Name, offset, self, name);
        }

        // Unions are checked before .fields, so a union whose last member ends in .fields is still
        // read as a union.
        if (DerivedTypes.IsUnion(type.Name)) return Union(type.Name, offset);
        if (type.Name.EndsWith(".fields", StringComparison.Ordinal))
            return Enum(name, FieldNames(type.Name, offset, self, null, name), Head(type.Name, offset, self));
        return FieldType(type.Name, offset, self, name);
    }

    // A set of words, declared where their owner is when they are its field names.
    private static Symbol Enum(string name, List<string> names, Symbol owner) => new()
    {
        Name = name,
        Kind = SymbolKind.Constant,
        EnumValues = names,
        DeclarationSpan = owner?.DeclarationSpan ?? default,
        DeclaringElement = owner?.DeclaringElement,
        Shape = new TypeShape("string"),
        Noun = owner != null ? "one of " + owner.Name + "'s fields" : "one of these words",
        Description = owner != null
            ? $"One of {owner.Name}'s fields: {string.Join(", ", names)}."
            : "One of: " + string.Join(", ", names) + "."
    };

    private Symbol Union(string name, int offset)
    {
        var names = new List<string>();
        var others = new List<string>();
        var any = false;
        foreach (var text in DerivedTypes.TopLevel(name, '|'))
        {
            if (DerivedTypes.QuotedWord(text) is { } word) { names.Add(word); continue; }

            // A bare name that isn't a type known in scope is a word too.
            var part = TypeRef.Parse(text);
            if (part.IsSimple && !part.IsBuiltIn && !part.IsDerived && !IsType(part.Name, offset))
                names.Add(part.Name);
            else
            {
                any = true;
                others.Add(text.Trim());
                // A derived member that can't be resolved fails the whole union with that member's
                // own reason.
                if (part.IsDerived && Problem(text.Trim(), offset) is { } reason)
                    throw new DerivedTypeException(reason);
            }
        }
        // With only words, the union is a plain set of words with no owner.
        if (!any) return Enum(name, names, null);

        // When words are mixed with types, the raw text is just "word". Otherwise it comes from
        // the type members alone.
        return new Symbol
        {
            Name = name,
            Kind = SymbolKind.Constant,
            Shape = new TypeShape("type") { Instance = TypeShape.Unknown },
            Noun = DerivedTypes.Or(DerivedTypes.TopLevel(name, '|').Select(m => m.Trim()).ToList()),
            RawText = names.Count > 0 ? "word" : rawOf?.Invoke(others, offset),
            Description = "Any one of: " + string.Join(", ", DerivedTypes.TopLevel(name, '|').Select(m => m.Trim())) + "."
        };
    }

    // Whether a bare name in a union names a type: an enum or a type known in scope.
    private bool IsType(string name, int offset)
    {
        var symbol = result.RootScope.Innermost(offset).Lookup(name, offset, false);
        // Enums count as types here, so an enum's name in a union is never taken as a word.
        return symbol != null && (symbol.EnumValues != null || symbol.Shape.Type == "type");
    }

    private Symbol Head(string path, int offset, MarkupElement self)
    {
        var head = path.Split('.')[0];
        if (head == "Self")
        {
            // Self needs an enclosing model or type, and that element's name attribute stands in
            // for Self.
            if (self == null) throw new DerivedTypeException("Self is only inside a model or type. Name the type instead: Post.fields.");
            head = self.GetAttributeValue("name")?.Trim();
        }
        var symbol = result.RootScope.Innermost(offset).Lookup(head, offset, false);
        if (symbol == null) throw new DerivedTypeException("Unknown type '" + head + "'.");
        // Only a type whose instances are maps has fields to walk.
        if (symbol.Shape.Type != "type" || symbol.Shape.Instance?.Type != "map")
            throw new DerivedTypeException(head + " has no fields: .fields and .name work on a model or a type with fields.");
        return symbol;
    }

    // The fields reached by the first count segments of a path, walking .item
    // through list fields and field types through to the type they stand for.
    private IDictionary<string, FieldInfo> FieldsAt(string[] path, int count, int offset, MarkupElement self, string whole, out string owner)
    {
        var symbol = Head(path[0], offset, self);
        owner = symbol.Name;
        var shape = symbol.Shape.Instance;
        // Segment 0 is the head, so the walk starts at 1 and stops before count.
        for (var i = 1; i < count; i++)
        {
            if (path[i] == "item")
            {
                if (shape.Type != "list") throw new DerivedTypeException(whole + ": .item is one item of a list field, and " + string.Join(".", path.Take(i)) + " isn't a list.");
                shape = shape.Element ?? TypeShape.Unknown;
                continue;
            }
            if (shape.Type != "map") throw new DerivedTypeException(whole + ": " + string.Join(".", path.Take(i)) + " has no fields.");
            if (!shape.Fields.TryGetValue(path[i], out var field)) throw NoField(shape.Name ?? owner, path[i], shape.Fields.Keys);
            shape = field.Shape ?? TypeShape.Unknown;
            // A field holding a type is walked as that type's instances.
            if (shape.Type == "type" && shape.Instance != null) shape = shape.Instance;
        }
        if (shape.Type != "map") throw new DerivedTypeException(whole + ": " + string.Join(".", path.Take(count)) + " has no fields.");
        // Past the head, errors name the reached type, or the dotted path if that type has no
        // name. For example, Post.author.fields names author's type or "Post.author".
        if (count > 1) owner = shape.Name ?? string.Join(".", path.Take(count));
        return shape.Fields;
    }

    private static DerivedTypeException NoField(string type, string name, IEnumerable<string> names)
    {
        // With a close spelling the error suggests it. Otherwise it lists every field.
        var did = Spelling.Closest(name, names);
        return new DerivedTypeException(type + " has no field '" + name + "'." +
            (did != null ? " Did you mean " + did + "?" : " Its fields are: " + string.Join(", ", names) + "."));
    }

    // The field names a .fields answers with, narrowed by its own arguments:
    // only:, except: and relations:.
    private List<string> FieldNames(string path, int offset, MarkupElement self, IReadOnlyDictionary<string, object> options, string display)
    {
        var parts = path.Split('.');
        // The last segment is "fields", so only the segments before it are walked: Post.fields
        // walks just Post.
        var fields = FieldsAt(parts, parts.Length - 1, offset, self, path, out var owner);
        var names = fields.Values.ToList();
        // Without arguments every field is kept, in the fields' own order.
        if (options == null) return names.Select(f => f.Name).ToList();
        foreach (var k in options.Keys)
            if (k is not ("only" or "except" or "relations"))
                throw new DerivedTypeException(display + ": .fields takes only:, except: or relations:, not " + k + ":.");

        // Each takes a list of names or a single name, and every name must be
        // a field of the type.
        List<string> Names(string key)
        {
            if (!options.TryGetValue(key, out var v)) return null;
            // A single name counts as a one-name list.
            var given = v is List<object> l ? l.Select(Values.ToStr).ToList() : new List<string> { Values.ToStr(v) };
            foreach (var n in given.Where(n => !fields.ContainsKey(n))) throw NoField(owner, n, fields.Keys);
            return given;
        }
        var only = Names("only");
        // only is applied before except. With fields id, content and author, only: [id, author]
        // with except: [author] leaves [id].
        if (only != null) names = names.Where(f => only.Contains(f.Name)).ToList();
        var except = Names("except");
        if (except != null) names = names.Where(f => !except.Contains(f.Name)).ToList();
        if (options.TryGetValue("relations", out var relations))
        {
            var mode = Values.ToStr(relations);
            // relations: true keeps every field, false drops relation fields, and only keeps just
            // those.
            if (mode is not ("true" or "True" or "false" or "False" or "only"))
                throw new DerivedTypeException(display + ": relations: is true, false or only, not " + mode + ".");
            if (mode is "false" or "False") names = names.Where(f => !DataColumns.IsRelation(f)).ToList();
            else if (mode == "only") names = names.Where(DataColumns.IsRelation).ToList();
        }
        return names.Select(f => f.Name).ToList();
    }

    private Symbol FieldType(string path, int offset, MarkupElement self, string display)
    {
        var parts = path.Split('.');
        TypeShape shape;
        FieldInfo field = null;
        string owner;
        if (parts[^1] == "item")
        {
            // .item is the item of a list field: the field's own list spelling,
            // minus its list mark, is the type of its items.
            var fields = FieldsAt(parts, parts.Length - 2, offset, self, path, out owner);
            var name = parts[^2];
            if (!fields.TryGetValue(name, out var list)) throw NoField(owner, name, fields.Keys);
            if (list.Shape?.Type != "list") throw new DerivedTypeException(path + ": .item is one item of a list field, and " + string.Join(".", parts.Take(parts.Length - 1)) + " isn't a list.");
            shape = list.Shape.Element ?? TypeShape.Unknown;
            // Without a declared item spelling, field stays null, so the result has the item's
            // shape and no declared type text.
            if (list.DeclaredType is { } w && TypeText.ItemOf(w) is { } element)
                field = new FieldInfo(name, shape, list.Declaration, list.Description, element, false);
        }
        else
        {
            // Any other last segment is a field, and the name is its type.
            var fields = FieldsAt(parts, parts.Length - 1, offset, self, path, out owner);
            var name = parts[^1];
            if (!fields.TryGetValue(name, out field)) throw NoField(owner, name, fields.Keys);
            shape = field.Shape ?? TypeShape.Unknown;
        }

        // The field's declared type without its optional mark: when that names
        // an enum, the type is the enum's words.
        var declared = field?.DeclaredType;
        var t = declared == null ? null : TypeText.WithoutOptional(declared);
        var found = t == null ? null : TypeInference.WithoutTypeArguments(t);
        // A declared type ending in "]" is never read as an enum. The enum is looked up in the
        // root scope, not the scope at the offset.
        if (found != null && !found.EndsWith("]", StringComparison.Ordinal) &&
            result.RootScope.Lookup(found, int.MaxValue, false) is { EnumValues: { } words })
            return new Symbol
            {
                Name = display,
                Kind = SymbolKind.Constant,
                EnumValues = words,
                Shape = new TypeShape("string"),
                Description = $"The type of {path}: {t}.",
                DeclarationSpan = field.Declaration ?? default
            };
        return new Symbol
        {
            Name = display,
            Kind = SymbolKind.Constant,
            Shape = new TypeShape("type") { Instance = shape },
            Description = t != null ? $"The type of {path}: {t}." : "The type of " + path + ".",
            DeclarationSpan = field?.Declaration ?? default,
            FieldTypeText = t,
            RawText = t != null ? rawOf?.Invoke(new List<string> { t }, offset) : null
        };
    }

    // A dotted path after a name, with an optional argument list.
    private static readonly Regex PathPattern = new(@"(?<![\w.$'""])([A-Za-z_]\w*)((?:\.[A-Za-z_]\w*)+)(\s*\((?:[^()]|\([^()]*\))*\))?");
    private static readonly Regex Word = new("[A-Za-z_]\\w*");

    internal IEnumerable<Part> Parts(string text, int offset)
    {
        // The type names and field names along each path in the text, resolved
        // in the scope at the given offset.
        var self = EnclosingType(offset);
        // A match never starts after a word character, dot, $ or quote, so only whole paths match.
        // Arguments may nest one level of parentheses.
        foreach (Match m in PathPattern.Matches(text))
        {
            Symbol head;
            // Paths whose head isn't a type with fields are skipped quietly.
            try { head = Head(m.Groups[1].Value, offset, self); }
            catch (DerivedTypeException) { continue; }
            // Self gets no part of its own, but its fields still do.
            if (m.Groups[1].Value != "Self") yield return new Part(m.Groups[1].Index, m.Groups[1].Length, head, null, null);

            var t = head.Shape.Instance;
            var owner = head.Name;
            var at = m.Groups[2].Index;
            IDictionary<string, FieldInfo> namesOf = null;
            string namesOwner = null;
            foreach (var segment in m.Groups[2].Value.Split('.').Skip(1))
            {
                // Each segment follows its dot, so it starts one past the previous end.
                var start = at + 1; at = start + segment.Length;
                // The walk ends at .fields, and only a map's .fields opens its arguments to
                // field-name highlighting.
                if (segment == "fields") { if (t?.Type == "map") { namesOf = t.Fields; namesOwner = owner; } break; }
                if (segment == "item" && t?.Type == "list") { t = t.Element; continue; }
                // The walk stops at the first segment that isn't a field.
                if (t?.Type != "map" || !t.Fields.TryGetValue(segment, out var field)) break;
                yield return new Part(start, segment.Length, null, field, owner);
                t = field.Shape;
                if (t?.Type == "type") t = t.Instance;
                owner = t?.Name ?? owner + "." + segment;
            }

            // The field names inside the arguments of a .fields, keys excepted.
            if (namesOf != null && m.Groups[3].Success)
            {
                var args = m.Groups[3].Value;
                // Word positions are relative to the argument text, hence the group offset below.
                // A field name written as a key is skipped.
                foreach (Match w in Word.Matches(args))
                    if (namesOf.TryGetValue(w.Value, out var f) && !IsKey(args, w))
                        yield return new Part(m.Groups[3].Index + w.Index, w.Length, null, f, namesOwner);
            }
        }
    }

    // Whether a word is a key: followed, past any spaces, by a colon.
    private static bool IsKey(string args, Match word)
    {
        var i = word.Index + word.Length;
        while (i < args.Length && args[i] == ' ') i++;
        return i < args.Length && args[i] == ':';
    }

    /// <summary>
    /// The smallest declared span containing the offset is the innermost enclosing type. Outside
    /// all of them this is null.
    /// </summary>
    internal MarkupElement EnclosingType(int offset) => result.DeclaredTypes.Keys
        .Where(e => e.Span.Contains(offset)).OrderBy(e => e.Span.Length).FirstOrDefault();

    private sealed class DerivedTypeException : Exception
    {
        public DerivedTypeException(string message) : base(message) { }
    }

    /// <summary>
    /// Type is set for a head, while Field and Owner are set for a field name.
    /// </summary>
    internal readonly record struct Part(int Start, int Length, Symbol Type, FieldInfo Field, string Owner);
}
