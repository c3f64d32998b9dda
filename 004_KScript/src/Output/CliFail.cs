/*
 * Turns a CLI command's failure into text on the error writer and returns the exit code the
 * command should end with. Usage errors return 2 and other failures return 1. String messages go
 * through CliOutput.Error and exceptions go through ErrorReport.Write.
 */
using System.IO;
using KScript.Runtime;

namespace KScript.Output
{
    // A CLI command's failure output on stderr: usage errors return exit code 2, other failures 1.
    public static class CliFail
    {
        public static int Usage(TextWriter error, string message)
        {
            new CliOutput(error).Error(message, true);
            return 2;
        }

        public static int Usage(TextWriter error, System.Exception ex)
        {
            ErrorReport.Write(error, ex);
            return 2;
        }

        public static int Failed(TextWriter error, string message)
        {
            new CliOutput(error).Error(message, true);
            return 1;
        }

        public static int Failed(TextWriter error, System.Exception ex)
        {
            ErrorReport.Write(error, ex);
            return 1;
        }

        public static int UnknownOption(TextWriter error, string command, string option)
        {
            // Goes through Usage, so an unknown option prints the CliReference text and the
            // command exits with 2.
            return Usage(error, CliReference.UnknownOption(command, option));
        }
    }
}
