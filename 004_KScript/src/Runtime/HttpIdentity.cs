/*
 * A single compile-time constant, so each use is inlined where it is read.
 */
namespace KScript.Runtime;

public static class HttpIdentity
{
    public const string Product = "kscript";
}
