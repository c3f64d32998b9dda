/*
 * Holds kscript.json's "serve" block. It defaults to root ".", localhost port 8080 and docs off,
 * and each instance creates its own Docker part.
 */
namespace KScript.Projects
{
    // The "serve" block of kscript.json.
    public sealed class ServeSettings
    {
        public string Root { get; set; } = ".";
        public int Port { get; set; } = 8080;
        public string Host { get; set; } = "localhost";
        public string? Public { get; set; }
        public bool Docs { get; set; } = false;
        public int? DocsPort { get; set; }
        public DockerServeSettings Docker { get; } = new DockerServeSettings();
    }
}
