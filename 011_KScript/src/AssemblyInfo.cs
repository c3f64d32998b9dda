// The tests reach the commands through the seams the commands keep internal: the HTTP handler
// (LibCommand.Run, SystemIdeHost, UpdateEnvironment) and the working folder.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("KScript.Tests")]
