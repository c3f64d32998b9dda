/*
 * Checks the KScript.Math package by running small scripts through the shared Run helper and
 * comparing the exit code and the combined output text. For failing cases, a test looks for a
 * phrase of the error message in that text instead. The random tests run one script several times
 * and compare the outputs, so they rely on a seed giving the same sequence on every run.
 */
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class MathTests
{
    // Runs a script through the Interpreter with the default registry; output and errors in one text.
    static (int Code, string Output) Run(string script) => Scripts.Run(script, Path.Combine(Path.GetTempPath(), "math.kscript"));

    [Fact]
    public void RootsPowersAndRounding() =>
        Assert.Equal((0, "4 3 1 3.14 -2 3 -3"), Run("import KScript.Math\necho \"{ @sqrt(16) } { @cbrt(27) } { @exp(0) } { @round(3.14159, 2) } { @floor(-1.5) } { @round(2.5) } { @round(-2.5) }\""));

    [Fact]
    public void TrigonometryAndLogarithms() =>
        Assert.Equal((0, "0 -1 90 3 3 1 5"), Run("import KScript.Math\necho \"{ @sin(0) } { @cos($pi) } { @degrees(@atan2(1, 0)) } { @log10(1000) } { @log2(8) } { @logarithm($e) } { @hypot(3, 4) }\""));

    /// <summary>
    /// Rounding to five places keeps the expected text stable; $tau comes out as twice $pi.
    /// </summary>
    [Fact]
    public void Constants() =>
        Assert.Equal((0, "3.14159 2.71828 6.28319"), Run("import KScript.Math\necho \"{ @round($pi, 5) } { @round($e, 5) } { @round($tau, 5) }\""));

    [Fact]
    public void SeededRandomRepeats()
    {
        // Two draws and a shuffle all depend on seed 7, so a second run must print the same text
        // and seed 8 must print different text.
        const string script = "import KScript.Math\n@random_seed(7)\necho \"{ @random(1, 1000) } { @random(1, 1000) } { @shuffle([1, 2, 3, 4, 5]) }\"";
        var (code, first) = Run(script);
        Assert.Equal(0, code);
        Assert.Equal(first, Run(script).Output);
        Assert.NotEqual(first, Run(script.Replace("@random_seed(7)", "@random_seed(8)")).Output);
    }

    [Fact]
    public void RandomGeneratorIsItsOwnStream()
    {
        // The @random call between creating $rng and using it draws from the shared stream;
        // removing it must leave $rng's output unchanged, so the generator keeps its own sequence.
        const string script = "import KScript.Math\n$rng = @random_generator('00112233445566778899aabbccddeeff')\n@random(1, 6)\necho \"{ $rng->next() } { $rng->int(1, 6) }\"";
        var (code, output) = Run(script);
        Assert.Equal(0, code);
        Assert.Equal(output, Run(script.Replace("@random(1, 6)\n", "")).Output);
        // The second value is $rng->int(1, 6), so it must lie between 1 and 6 inclusive.
        var parts = output.Split(' ');
        Assert.InRange(double.Parse(parts[1]), 1, 6);
    }

    /// <summary>
    /// Variance is the population form: squared deviations from 2.5 sum to 5, and 5 / 4 is 1.25,
    /// whose square root rounds to 1.118. The median of an even count averages 2 and 3. In the mode
    /// list, 2 and 3 tie with two each, and 2 is expected.
    /// </summary>
    [Fact]
    public void Statistics() =>
        Assert.Equal((0, "10 2.5 2.5 2 1.25 1.118 7"), Run("import KScript.Math\n$xs = [1, 2, 3, 4]\necho \"{ @sum($xs) } { @average($xs) } { @median($xs) } { @mode([3, 2, 2, 3, 1]) } { @variance($xs) } { @round(@stdev($xs), 3) } { @gcd(21, 14) }\""));

    [Fact]
    public void WholeNumberFunctionRefusesFraction()
    {
        // The check names the parameter and echoes the bad value, and the run ends with a nonzero
        // code.
        var (code, output) = Run("import KScript.Math\n$rng = @random_generator('00112233445566778899aabbccddeeff')\necho \"{ $rng->int(2.5, 6) }\"");
        Assert.NotEqual(0, code);
        Assert.Contains("needs low to be a whole number, but got 2.5", output);
    }

    [Fact]
    public void WholeNumberFunctionRefusesInfinity()
    {
        // @exp(1000) overflows a double to infinity, and @gcd refuses it as not a whole number.
        var (code, output) = Run("import KScript.Math\necho \"{ @gcd(@exp(1000), 4) }\"");
        Assert.NotEqual(0, code);
        Assert.Contains("works with whole numbers", output);
    }

    [Fact]
    public void ClampRefusesMinAboveMax()
    {
        // The arguments are value 5, min 10 and max 1, so min is above max.
        var (code, output) = Run("import KScript.Math\necho \"{ @clamp(5, 10, 1) }\"");
        Assert.NotEqual(0, code);
        Assert.Contains("@clamp() needs min (10) to be at most max (1)", output);
    }

    [Fact]
    public void ShortSeedIsRefused()
    {
        // A 4-character seed is refused, while the 32-character seed used above is accepted.
        var (code, output) = Run("import KScript.Math\n$rng = @random_generator('abcd')");
        Assert.NotEqual(0, code);
        Assert.Contains("at least 32 characters", output);
    }
}
