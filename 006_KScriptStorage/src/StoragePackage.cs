/*
 * Registers the storage value type and three commands that locate an app's folders. Register turns
 * StorageFolder's Fields and Methods tables into the storage type's members, and each method
 * handler forwards to StorageFolder.Invoke. @storage builds a StorageFolder through Folder, which
 * picks the kind and the app name; @app_name and @app_folders share AppName for the name and
 * AppFolders for the paths.
 */
using KScript.Runtime;

namespace KScript.Storage;

/// @storage, @app_name and @app_folders: the app's folders — settings in config, documents in
/// data, regenerable downloads in cache, history in state, output in logs — each the right place
/// for that kind of file on every platform.
public sealed class StoragePackage : KScriptPackage
{
    public override string Name => "KScript.Storage";
    public override string Description => "App folders for config, data, cache, state and logs, in the right place on each platform.";

    /// The app whose name @storage and the other @app_* commands use: its `app` argument
    /// (its positional form included), else its kscript.json, else its own script's name.
    public static string AppName(CallContext c, int appArgument)
    {
        // An app argument that is present and not null wins; either way the name passes through
        // AppFolders.CleanName.
        if (c.Has(appArgument) && c.Arg(appArgument) != null)
            return AppFolders.CleanName(c.Str(appArgument));
        // Without one, the name comes from the module's directory and path, or from the host's
        // working directory when there is no module.
        return AppFolders.CleanName(AppFolders.AppNameFor(c.Module?.Directory ?? c.Host.WorkingDirectory, c.Module?.Path));
    }

    public static StorageFolder Folder(CallContext c, int kindArgument, int appArgument)
    {
        // A missing or null kind becomes data; CheckKind sees the value before any folder is
        // built.
        string kind = AppFolders.CheckKind(c.Has(kindArgument) && c.Arg(kindArgument) != null ? c.Str(kindArgument) : "data");
        string app = AppName(c, appArgument);
        return new StorageFolder(app, kind, AppFolders.Folder(app, kind));
    }

    protected override void Register(PackageBuilder p)
    {
        foreach (var (name, type, help) in StorageFolder.Fields)
            p.Field("storage", name, type, help);
        // Each method entry becomes a handler that casts the target to StorageFolder and calls
        // Invoke by name, giving null for a name Invoke doesn't know. The foreach variable is
        // fresh on each iteration, so each lambda keeps its own method.
        foreach (var method in StorageFolder.Methods)
            p.Method("storage", method.Name, method.Parameters, method.Help, method.Returns,
                (t, c) => ((StorageFolder)t).Invoke(c, method.Name, out var result) ? result : null);
        // Storage needs the KScript.IO package loaded as well.
        p.Requires("KScript.IO");

        // Kind is argument 0 and app is argument 1, matching the order in the signature string.
        p.Command("storage", "kind?: config|data|cache|state|logs, app?",
            "One of the app's folders, in the right place for this platform: config (settings), data (the app's files), " +
            "cache (files that can be made again), state (history, recent files) or logs. The default is data. " +
            "The app is app.name in kscript.json, else the script's name.", "storage",
            c => Folder(c, 0, 1),
            example: "<do>@storage(config)->write_json('settings.json', { theme: 'dark' })</do>\n" +
                     "<echo>{ @storage(config)->read_json('settings.json').theme }</echo>");

        // app_name declares no parameters and passes 99 as the app position, so AppName looks past
        // any argument and uses the kscript.json or script-name fallback.
        p.Command("app_name", "", "The name the app's folders are named after: app.name in kscript.json, else name, else the script's name.",
            "string", c => AppName(c, 99),
            example: "<echo>{ @app_name() }</echo>");

        p.Command("app_folders", "app?", "Every folder of the app, by kind: { config: ..., data: ..., cache: ..., state: ..., logs: ... }.",
            "map", c =>
            {
                // app is argument 0 here, since app_folders has no kind parameter.
                string app = AppName(c, 0);
                var folders = new Dictionary<string, object?>();
                foreach (string kind in AppFolders.Kinds)
                    folders[kind] = AppFolders.Folder(app, kind);
                return folders;
            },
            example: "<echo>{ @app_folders(app: 'Notes').cache }</echo>");

        // Examples keyed by 'storage->method', one for each entry in StorageFolder.Methods.
        p.Examples(
            ("storage->path_of", "<echo>{ @storage(data)->path_of('notes/today.txt') }</echo>"),
            ("storage->exists", "<echo>{ @storage(config)->exists('settings.json') }</echo>"),
            ("storage->read", "<echo>{ @storage(data)->read('notes.txt', default: '') }</echo>"),
            ("storage->read_json", "<type name=\"Settings\" fields=\"theme: string\" />\n" +
                                   "<let name=\"settings\" value=\"@storage(config)->read_json('settings.json', as: Settings)\" />\n" +
                                   "<echo>{ $settings?.theme ?? 'light' }</echo>"),
            ("storage->write", "<do>@storage(data)->write('notes/today.txt', 'Buy milk')</do>"),
            ("storage->append", "<do>@storage(logs)->append('app.log', 'Started' + @char_of(10))</do>"),
            ("storage->write_json", "<do>@storage(config)->write_json('settings.json', { theme: 'dark', size: 14 })</do>"),
            ("storage->delete", "<do>@storage(cache)->delete('thumbnails')</do>"),
            ("storage->list", "<for each=\"name\" in=\"@storage(data)->list('*.txt', recursive)\"><echo>{ $name }</echo></for>"),
            ("storage->folder", "<let name=\"notes\" value=\"@storage(data)->folder('notes')\" />\n" +
                                "<do>$notes->write('today.txt', 'Buy milk')</do>"),
            ("storage->clear", "<echo>{ @storage(cache)->clear() } files removed</echo>"),
            ("storage->read_bytes", "<do>@storage(data)->write('logo.txt', 'hi')</do>\n" +
                                    "<echo>{ @storage(data)->read_bytes('logo.txt') }</echo>"),
            ("storage->write_bytes", "<do>@storage(data)->write_bytes('avatars/1.bin', 'hi'->to_base64())</do>"),
            ("storage->file", "<do>@storage(data)->write('notes.txt', 'Buy milk')</do>\n" +
                              "<echo>{ @storage(data)->file('notes.txt').size } bytes</echo>"),
            ("storage->move", "<do>@storage(data)->write('draft.txt', 'hi'); @storage(data)->move('draft.txt', 'final.txt')</do>\n" +
                              "<echo>{ @storage(data)->exists('final.txt') }</echo>"),
            ("storage->copy", "<do>@storage(data)->write('a.txt', 'hi'); @storage(data)->copy('a.txt', 'b.txt', overwrite)</do>\n" +
                              "<echo>{ @storage(data)->read('b.txt') }</echo>"));
    }
}
