using System.Reflection;
using SixAsm.Core;
using Xunit;

// The program's entry point writes to the process-wide console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SixAsm.Tests;

/// <summary>
/// A temporary folder in which the <c>6asm</c> program's own entry point is run on source files.
/// </summary>
internal sealed class CliRun : IDisposable
{
    /// <summary>The temporary folder; it is the current directory while the program runs.</summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("6asm-test").FullName;

    /// <summary>Writes a file into the folder and returns its full path.</summary>
    public string Write(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The full path of a file in the folder.</summary>
    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>Runs <c>6asm</c> with the arguments and returns its exit code and console output.</summary>
    public (int Code, string Out, string Err) Run(params string[] args)
    {
        var entry = Assembly.Load("6asm").EntryPoint!;
        var (oldOut, oldErr, oldDir) = (Console.Out, Console.Error, Environment.CurrentDirectory);
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        Console.SetOut(stdout);
        Console.SetError(stderr);
        Environment.CurrentDirectory = Dir;
        try
        {
            var code = (int)entry.Invoke(null, [args])!;
            return (code, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
            Environment.CurrentDirectory = oldDir;
        }
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>
/// Assembles source text with default options, as the program does for a file.
/// </summary>
internal static class Asm
{
    /// <summary>Assembles the source and returns the result, successful or not.</summary>
    public static AssemblyResult Result(string source) => new Assembler(new AssemblerOptions()).AssembleSource(source);

    /// <summary>Assembles the source, asserts success, and returns the output as spaced hex bytes.</summary>
    public static string Hex(string source)
    {
        var result = Result(source);
        Assert.True(result.Success, string.Join("\n", result.Errors.Select(e => $"{e.Line}: {e.Message}")));
        return Convert.ToHexString(result.Output).Chunk(2).Select(c => new string(c)).Aggregate("", (a, b) => a == "" ? b : a + " " + b);
    }

    /// <summary>The messages of the errors of a failed assembly.</summary>
    public static string Errors(string source)
    {
        var result = Result(source);
        Assert.False(result.Success);
        return string.Join("\n", result.Errors.Select(e => e.Message));
    }
}
