/*
 * Exposes the module something was declared in, with an integer DeclaredAt marker.
 */
namespace KScript.Runtime.Dependencies;

public interface IDeclaredSource
{
    Module DeclaredIn { get; }

    int DeclaredAt { get; }
}
