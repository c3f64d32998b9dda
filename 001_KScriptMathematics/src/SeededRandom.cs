using System.Collections.Generic;
using System.Security.Cryptography;
using KScript.Runtime;
using Wording = KScript.Syntax.Wording;

namespace KScript.Mathematics;

/// <summary>
/// A seeded random generator: a seed in, the same stream out, on every machine and every run, for games and tests that replay a recorded seed.
/// A small, fast generator with four 32-bit words of state, seeded by splitting the hex seed into four 32-bit words. It is not a CSPRNG.
/// </summary>
public sealed class SeededRandom : IKObject
{
    private uint a, b, c, d;

    public SeededRandom(byte[] seed)
    {
        // Only the first 16 seed bytes form the state; SeedBytes guarantees at least that many,
        // and any later bytes are not read.
        a = Word(seed, 0);
        b = Word(seed, 4);
        c = Word(seed, 8);
        d = Word(seed, 12);
        // Skips a seed's first outputs: a small seed yields small first states.
        for (int i = 0; i < 15; i++) Next();
    }

    /// <summary>
    /// Big-endian: bytes 01 02 03 04 give the word 0x01020304.
    /// </summary>
    private static uint Word(byte[] bytes, int at) =>
        (uint)bytes[at] << 24 | (uint)bytes[at + 1] << 16 | (uint)bytes[at + 2] << 8 | bytes[at + 3];

    public string TypeName => "random_generator";
    public string ToText() => "a seeded random generator"; // the seed is not printed.
    public override string ToString() => ToText();
    public bool TryGetMember(string name, out object value) { value = null; return false; }
    public bool TryCallMethod(CallContext call, string name, out object result) { result = null; return false; }

    /// <summary>The next number in the stream: a whole number from 0 to 4294967295.</summary>
    public uint Next()
    {
        // All arithmetic must wrap modulo 2^32; in a checked build the additions would throw
        // instead.
        unchecked
        {
            uint t = a + b;
            a = b ^ (b >> 9);
            b = c + (c << 3);
            c = (c << 21) | (c >> 11);
            // d counts calls.
            d++;
            uint result = t + d;
            c += result;
            return result;
        }
    }

    /// <summary>A fraction from 0 up to (not including) 1, from one stream number.</summary>
    public double Float() => Next() / 4294967296.0;

    /// <summary>A whole number from <paramref name="low"/> to <paramref name="high"/>, both included (caller guarantees <c>low ≤ high</c> and whole bounds).</summary>
    public double Int(double low, double high) => low + System.Math.Floor(Float() * (high - low + 1));

    // One row per callable name: name, parameters, summary, result.
    internal static readonly (string Name, string Parameters, string Summary, string Result)[] Methods =
    {
        ("next", "", "The next number: a whole number from 0 to 4294967295.", "number"),
        ("float", "", "A fraction from 0 up to (not including) 1. $rng->float() < 0.3 is true three times in ten.", "number"),
        ("int", "low: number, high: number", "A whole number from low to high, both included.", "number"),
        ("pick", "list: list", "One item of the list.", "any"),
        ("shuffle", "list: list", "A copy of the list in a random order (Fisher-Yates, from the end).", "list"),
    };

    internal object Invoke(CallContext call, string name)
    {
        switch (name)
        {
            // Every uint fits exactly in a double's 53-bit mantissa, so no value is rounded.
            case "next": return (double)Next();
            case "float": return Float();
            case "int":
                double low = Whole(call, 0, "low"), high = Whole(call, 1, "high");
                if (high < low)
                    throw call.Error($"->int() needs low ({Values.FormatNumber(low)}) to be at most high ({Values.FormatNumber(high)}).", "Argument");
                return Int(low, high);
            case "pick":
                {
                    var items = call.List(0);
                    if (items.Count == 0) throw call.Error("->pick() needs a list with at least one item.", "Argument");
                    // Int(0, Count - 1) spans every index: with 3 items and Float() 0.99,
                    // floor(2.97) gives index 2.
                    return items[(int)Int(0, items.Count - 1)];
                }
            case "shuffle":
                {
                    // A copy, not shuffle-in-place: the caller's list keeps the order they handed over.
                    var items = new List<object>(call.List(0));
                    // j ranges over 0..i inclusive, so an item may stay in place. Lists of 0 or 1
                    // item come back as an unchanged copy. Each shuffle advances the stream Count
                    // - 1 times.
                    for (int i = items.Count - 1; i > 0; i--)
                    {
                        int j = (int)Int(0, i);
                        (items[i], items[j]) = (items[j], items[i]);
                    }
                    return items;
                }
            default:
                throw call.Error($"A random generator has no method ->{name}().", "Name");
        }
    }

    private static double Whole(CallContext call, int index, string name)
    {
        double n = call.Num(index);
        // Above 2^53 a double cannot hold every whole number; infinity also fails here, since its
        // Floor equals itself.
        if (double.IsNaN(n) || n != System.Math.Floor(n) || System.Math.Abs(n) > WholeNumbers.SafeLimit)
            throw call.Error($"->int() needs {name} to be a whole number, but got {Values.FormatNumber(n)}.", "Argument");
        return n;
    }

    /// <summary>The hex text a generator is built on, as bytes: at least 32 hex characters (16 bytes).</summary>
    public static byte[] SeedBytes(CallContext call, string seed)
    {
        seed = seed?.Trim();
        // An odd length is rejected because FromHexString needs whole byte pairs. Both letter
        // cases pass.
        if (seed is null || seed.Length < 32 || seed.Length % 2 != 0 || !System.Linq.Enumerable.All(seed, System.Uri.IsHexDigit))
            throw call.Error("@random_generator() needs a seed of hex text at least 32 characters (16 bytes) long, such as " +
                             "$text->sha256() or $text->hmac($secret).", "Argument");
        return System.Convert.FromHexString(seed);
    }
}
