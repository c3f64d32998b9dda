using System.Text.Json.Nodes;
using KScript.Runtime;

namespace KScript.Debugging;

public sealed partial class DebugAdapter
{
    /// <summary>
    /// The script's own thread: runs it, reports an error that stops it in the editor's output,
    /// then tells the editor the exit code and that the session is over.
    /// </summary>
    private void Run()
    {
        int code;
        try
        {
            code = RunScript();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested || session.HasEnded)
        {
            // the editor stopped the script
            code = ExitCodes.Interrupted;
        }
        catch (Exception ex) when (ex is not ControlSignal)
        {
            ErrorReport.Write(stderr!, ex);
            code = CommandLine.ScriptExitCode(ex);
        }
        stdout!.Flush();
        stderr!.Flush();
        Event("exited", new JsonObject { ["exitCode"] = code });
        Event("terminated", null);
    }
}
