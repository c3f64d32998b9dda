namespace KScript.Language.Analysis {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using KScript.Language.Catalog;
    using KScript.Syntax;
    using KScript.Syntax.Markup;

    /// <summary>Where an event is emitted — the producing side of every subscription.</summary>
    public static class EmittedEvents {
        private const string Command = "emit_event";

        /// <summary><c>emit_event "&lt;name&gt;" { … }</c> calls in every file of a project that
        /// name an event — the producing side `subscribable` reads its type from.
        /// ThreadStatic: scanning a source analyzes its siblings, and a source emitting into its
        /// own subscription would otherwise re-enter forever.</summary>
        [ThreadStatic]
        private static bool scanning;

        /// <summary>A project's own emits of one event (or of every event when
        /// <paramref name="eventName"/> is null), each file analyzed so its payload is inferred
        /// against the scopes it really runs in. The asked file is read from
        /// <paramref name="text"/>, its siblings from disk.</summary>
        public static List<EmittedEvent> Find(string path, string text, string eventName,
                IFileSystem files, LanguageCatalog catalog) {
            var found = new List<EmittedEvent>();
            // A null path returns before the root lookup, and the guard stops a scan that this
            // file's own analysis starts from scanning the project again.
            if (scanning || path == null) return found;                 // its own inference asks for its own producers
            var self = System.IO.Path.GetFullPath(path);
            var root = ProjectUsage.ProjectRoot(System.IO.Path.GetDirectoryName(self), files);
            // Scans the project's files plus the asked file. Distinct keeps the asked file from
            // being scanned twice when it already lies in the project. With no project root, only
            // the asked file is scanned.
            foreach (var file in (root == null ? Enumerable.Empty<string>() : ProjectUsage.ProjectFiles(root, true, files))
                    .Select(System.IO.Path.GetFullPath).Append(self).Distinct(StringComparer.Ordinal)) {
                var asked = file == self;
                // The asked file comes from the caller's text, so unsaved edits count. Its
                // siblings come from disk.
                var source = asked ? text : files.ReadText(file);
                if (source == null || source.IndexOf(Command, StringComparison.Ordinal) < 0) continue;
                if (eventName != null && source.IndexOf(eventName, StringComparison.Ordinal) < 0) continue;
                found.AddRange(CallsIn(file, source, files, catalog).Where(c => eventName == null || c.Name == eventName));
            }
            return found;
        }

        internal static void ClearCache() { lock (Gate) Cache.Clear(); }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, (string Text, List<EmittedEvent> Calls)> Cache
            = new Dictionary<string, (string, List<EmittedEvent>)>(StringComparer.Ordinal);
        internal static int CacheLimit = 512;

        /// <summary>One file's emits — cached on its text, because a call is asked for from every
        /// file of the project and the scan re-reads every sibling.</summary>
        private static List<EmittedEvent> CallsIn(string file, string text, IFileSystem files, LanguageCatalog catalog) {
            lock (Gate) {
                // A hit needs identical text, so an edited file is analyzed again.
                if (Cache.TryGetValue(file, out var hit) && hit.Text == text) return hit.Calls;
            }
            var calls = new List<EmittedEvent>();
            scanning = true;
            try {
                var analysis = Analyzer.Analyze(text, file, files, catalog, null, false);
                var inference = new TypeInference(catalog, analysis);
                foreach (var region in analysis.Regions)
                    foreach (var call in region.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<CommandCallNode>()) {
                        if (call.Name != Command || call.Arguments.Count == 0) continue;
                        // Only a string-literal first argument names an event. A computed name is
                        // skipped.
                        if (call.Arguments[0].Value is LiteralNode { Kind: LiteralKind.String } name) {
                            // The payload is the argument named "data", or else an unnamed second
                            // argument, as in `emit_event "x" { … }`.
                            var data = call.Arguments.FirstOrDefault(a => a.Name == "data")
                                       ?? (call.Arguments.Count > 1 && call.Arguments[1].Name == null ? call.Arguments[1] : null);
                            calls.Add(new EmittedEvent(name.Value, data == null ? null : inference.Infer(data.Value, region),
                                file, analysis.Source.GetPosition(region.Source.ToSource(call.Span).Start)));
                        }
                    }
            } finally { scanning = false; }                             // a thrown analysis must not jam the guard
            lock (Gate) {
                // A full cache is emptied rather than trimmed. At 512 entries the next insert
                // starts over from one entry.
                if (Cache.Count >= CacheLimit) Cache.Clear();
                Cache[file] = (text, calls);
            }
            return calls;
        }
    }
}
