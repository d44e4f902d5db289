/*
 * Assembles one 6502 source file from the command line and writes the output and report files
 * asked for. ParseArguments turns the arguments into a CliOptions object. Main copies those
 * settings into AssemblerOptions and calls Assembler.AssembleFile. Every later step reads the
 * returned AssemblyResult: its diagnostics are printed, its bytes go through a writer chosen by
 * format, and its symbols, listing entries, memory ranges and VICE commands feed the optional
 * symbol, listing and VICE label files. Peephole analysis runs only after the listing is written,
 * so its suggestions can be appended to that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixAsm.Core;
using SixAsm.Output;
using SixAsm.Symbols;

namespace SixAsm.Cli;

/// <summary>
/// Main entry point for the 6asm command-line assembler.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returns the process exit code: 0 for help, version or a successful assembly, 1 for anything
    /// else. The checks run in a fixed order, so help and version win over a missing input file,
    /// and a missing file is reported before any assembler work starts.
    /// </summary>
    private static int Main(string[] args)
    {
        // A null result means ParseArguments has already printed its own message, so only the exit
        // code is set here.
        var cliOptions = ParseArguments(args);
        if (cliOptions == null)
        {
            return 1;
        }

        if (cliOptions.ShowHelp)
        {
            ShowHelp();
            return 0;
        }

        if (cliOptions.ShowVersion)
        {
            ShowVersion();
            return 0;
        }

        // This is reached when no positional argument was given. Help is printed, but the exit
        // code is 1 because nothing was assembled.
        if (string.IsNullOrEmpty(cliOptions.InputFile))
        {
            ShowHelp();
            return 1;
        }

        if (!File.Exists(cliOptions.InputFile))
        {
            Console.Error.WriteLine($"Error: File not found: {cliOptions.InputFile}");
            return 1;
        }

        // Any exception thrown while assembling, writing or analysing is caught at the bottom and
        // reported as a one-line message with exit code 1. Files already written before the
        // exception stay on disk.
        try
        {
            // Assemble
            var assemblerOptions = new AssemblerOptions
            {
                Format = cliOptions.OutputFormat,
                MaxPasses = cliOptions.MaxPasses,
                Verbose = cliOptions.Verbose,
                FillByte = cliOptions.FillByte,
                EndKeyword = cliOptions.EndKeyword
            };

            var assembler = new Assembler(assemblerOptions);
            // The result carries the diagnostics and a Success flag. Diagnostics are printed
            // before Success is checked, so a failed assembly still shows every error.
            var result = assembler.AssembleFile(cliOptions.InputFile);

            // Display errors/warnings
            foreach (var error in result.Errors.Concat(result.Warnings))
            {
                // Quiet hides only warnings. Errors, fatal diagnostics and any other severity are
                // still printed.
                if (cliOptions.Quiet && error.Severity == ErrorSeverity.Warning)
                {
                    continue;
                }

                // Any severity other than the three named here is labelled Info.
                var severityText = error.Severity switch
                {
                    ErrorSeverity.Warning => "Warning",
                    ErrorSeverity.Error => "Error",
                    ErrorSeverity.Fatal => "Fatal",
                    _ => "Info"
                };

                // Warnings go to standard output and every other severity goes to standard error.
                // Redirecting stdout therefore captures warnings but not errors.
                var output = error.Severity == ErrorSeverity.Warning ? Console.Out : Console.Error;

                // With a file name the message takes the form "game.asm(12): Error: text". Without
                // one, only the severity and the message are printed.
                if (!string.IsNullOrEmpty(error.FileName))
                {
                    output.WriteLine($"{error.FileName}({error.Line}): {severityText}: {error.Message}");
                }
                else
                {
                    output.WriteLine($"{severityText}: {error.Message}");
                }
            }

            // On failure the method returns before any output file is written. The count shown
            // includes errors only, not warnings.
            if (!result.Success)
            {
                Console.Error.WriteLine($"Assembly failed with {result.Errors.Count} error(s).");
                return 1;
            }

            // Determine output file name
            var outputFile = cliOptions.OutputFile;
            // Without -o, the output is placed next to the input with an extension chosen by
            // format. For example, game.asm with -f hex becomes game.hex. Any format without a
            // case here falls back to .prg.
            if (string.IsNullOrEmpty(outputFile))
            {
                var ext = cliOptions.OutputFormat switch
                {
                    OutputFormat.Binary => ".prg",
                    OutputFormat.IntelHex => ".hex",
                    OutputFormat.SRecord => ".s19",
                    OutputFormat.D64 => ".d64",
                    OutputFormat.Crt => ".crt",
                    _ => ".prg"
                };
                // Path.ChangeExtension replaces only the last extension, so src/game.asm becomes
                // src/game.hex. An input without an extension gets the new one appended.
                outputFile = Path.ChangeExtension(cliOptions.InputFile, ext);
            }

            // Write output
            var writer = OutputWriterFactory.Create(cliOptions.OutputFormat);
            // The start address is passed with the bytes, so any format that records a load
            // address takes it from the assembly result.
            writer.Write(outputFile, result.Output, result.StartAddress);

            // Generate symbol file if requested
            if (cliOptions.GenerateSymbolFile)
            {
                // --symbol-file sets both the name and the flag. -s alone leaves the name empty,
                // so the input path with .sym is used.
                var symbolFile = cliOptions.SymbolFile;
                if (string.IsNullOrEmpty(symbolFile))
                {
                    symbolFile = Path.ChangeExtension(cliOptions.InputFile, ".sym");
                }

                WriteSymbolFile(symbolFile, result);
                if (!cliOptions.Quiet)
                {
                    Console.WriteLine($"Symbol file: {symbolFile}");
                }
            }

            // Generate listing file if requested
            if (cliOptions.GenerateListFile)
            {
                var listFile = cliOptions.ListFile;
                if (string.IsNullOrEmpty(listFile))
                {
                    listFile = Path.ChangeExtension(cliOptions.InputFile, ".lst");
                }

                // The listing must exist before the analysis step below, which appends to this
                // same file.
                WriteListingFile(listFile, result);
                if (!cliOptions.Quiet)
                {
                    Console.WriteLine($"Listing file: {listFile}");
                }
            }

            // Generate VICE symbol file if requested
            if (cliOptions.GenerateViceSymbols)
            {
                // The VICE label file defaults to the input path with a .lbl extension, like the
                // symbol and listing defaults above.
                var viceFile = cliOptions.ViceSymbolFile;
                if (string.IsNullOrEmpty(viceFile))
                {
                    viceFile = Path.ChangeExtension(cliOptions.InputFile, ".lbl");
                }

                WriteViceSymbolFile(viceFile, result);
                if (!cliOptions.Quiet)
                {
                    Console.WriteLine($"VICE symbols: {viceFile}");
                }
            }

            // Analysis mode
            if (cliOptions.Analyze)
            {
                // The illegal-opcode table is used only when AllowIllegalOpcodes is set on the
                // options built above; otherwise the analyzer gets the Cpu6502 set. The cast on
                // the first branch gives the conditional expression the common type
                // IInstructionSet.
                var instructionSet = assemblerOptions.AllowIllegalOpcodes
                    ? (SixAsm.Instructions.IInstructionSet)SixAsm.Instructions.Cpu6502Illegal.Instance
                    : SixAsm.Instructions.Cpu6502.Instance;

                var analyzer = new SixAsm.Analysis.PeepholeAnalyzer(instructionSet);
                // The analysis works on the listing entries, so each suggestion points at listing
                // line numbers and file names rather than raw source text.
                var suggestions = analyzer.Analyze(result.Listing);

                if (suggestions.Count > 0)
                {
                    // Add to listing file if it was generated
                    if (cliOptions.GenerateListFile)
                    {
                        // The listing path is rebuilt from the same option and default, so the
                        // suggestions are added to the end of the listing just written.
                        var listPath = cliOptions.ListFile
                            ?? Path.ChangeExtension(cliOptions.InputFile, ".lst");
                        AppendOptSuggestionsToListing(listPath, suggestions);
                    }

                    if (!cliOptions.Quiet)
                    {
                        Console.WriteLine();
                        Console.WriteLine($"Optimization suggestions ({suggestions.Count}):");
                        foreach (var s in suggestions)
                        {
                            // A suggestion can cover two listing entries. When Entry2 is present
                            // the location becomes a range, such as game.asm:40-41.
                            var file = s.Entry1.FileName != null ? Path.GetFileName(s.Entry1.FileName) : "";
                            var line2 = s.Entry2 != null ? $"-{s.Entry2.LineNumber}" : "";
                            Console.WriteLine($"  {file}:{s.Entry1.LineNumber}{line2}: {s.Description}");
                        }

                        // The totals add up each suggestion's own savings figures, with no check
                        // for overlap between suggestions.
                        var totalBytes = suggestions.Sum(s => s.BytesSaved);
                        var totalCycles = suggestions.Sum(s => s.CyclesSaved);
                        Console.WriteLine($"  Total potential savings: {totalBytes}B, {totalCycles} cycles");
                    }
                }
                else if (!cliOptions.Quiet)
                {
                    Console.WriteLine("No optimization suggestions found.");
                }
            }

            // The summary is printed last, after every requested file has been written.
            if (!cliOptions.Quiet)
            {
                Console.WriteLine($"Assembled {result.Output.Length} bytes to {outputFile}");
                // EndAddress is exclusive, so one is subtracted to show the last byte's address.
                Console.WriteLine($"  Address range: ${result.StartAddress:X4}-${result.EndAddress - 1:X4}");

                if (result.MemoryRanges.Count > 0)
                {
                    Console.WriteLine($"  Memory ranges:");
                    foreach (var range in result.MemoryRanges)
                    {
                        // Each range is printed inclusive. For example, a range starting at $0801
                        // with an end of $0811 shows as $0801-$0810, followed by its Size.
                        Console.WriteLine($"    ${range.StartAddress:X4}-${range.EndAddress - 1:X4}  ({range.Size} bytes)");
                    }
                }

                Console.WriteLine($"  Passes: {result.PassCount}");

                if (result.Symbols != null)
                {
                    // This count covers everything GetAllSymbols returns, including platform
                    // constants and scopes, which the symbol and listing files leave out.
                    var symbolCount = result.Symbols.GetAllSymbols().Count();
                    Console.WriteLine($"  Symbols: {symbolCount}");
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, without the exception type or stack trace.
            Console.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Parses command line arguments.
    /// </summary>
    private static CliOptions? ParseArguments(string[] args)
    {
        // Walks the arguments once, left to right. Options that take a value consume the next
        // element by advancing i. On any error it prints a message and returns null. It returns as
        // soon as -h or -v is seen, so later arguments, even invalid ones, are never read.
        var options = new CliOptions();

        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            // Any argument starting with '-' is treated as an option, so an input file whose name
            // begins with '-' cannot be given.
            if (arg.StartsWith('-'))
            {
                // Matching ignores case, so --HELP and -O are accepted. Only the option name is
                // lowercased; the values read through args[i] keep their case.
                switch (arg.ToLowerInvariant())
                {
                    case "-h":
                    case "--help":
                        options.ShowHelp = true;
                        return options;

                    case "-v":
                    case "--version":
                        options.ShowVersion = true;
                        return options;

                    case "-o":
                    case "--output":
                        // The pre-increment checks that a value follows and moves i onto it. The
                        // loop's own increment then steps past the value.
                        if (++i >= args.Length)
                        {
                            Console.Error.WriteLine("Error: -o requires an output file name.");
                            return null;
                        }

                        options.OutputFile = args[i];
                        break;

                    case "-f":
                    case "--format":
                        if (++i >= args.Length)
                        {
                            Console.Error.WriteLine("Error: -f requires a format (bin, hex, srec).");
                            return null;
                        }

                        try
                        {
                            // Format names are matched without regard to case, and each format has
                            // several aliases. An unknown name throws into the catch just below,
                            // which turns it into an error message and a null return.
                            options.OutputFormat = args[i].ToLowerInvariant() switch
                            {
                                "bin" or "binary" => OutputFormat.Binary,
                                "hex" or "ihex" or "intel" => OutputFormat.IntelHex,
                                "s19" or "srec" or "motorola" => OutputFormat.SRecord,
                                "d64" or "disk" => OutputFormat.D64,
                                "crt" or "cart" or "cartridge" => OutputFormat.Crt,
                                _ => throw new ArgumentException($"Unknown format: {args[i]}")
                            };
                        }
                        catch (ArgumentException ex)
                        {
                            Console.Error.WriteLine($"Error: {ex.Message}");
                            return null;
                        }
                        break;

                    case "-s":
                    case "--symbols":
                        // -s only turns the symbol file on; the name is worked out in Main from
                        // the input path.
                        options.GenerateSymbolFile = true;
                        break;

                    case "--symbol-file":
                        if (++i >= args.Length)
                        {
                            Console.Error.WriteLine("Error: --symbol-file requires a file name.");
                            return null;
                        }

                        options.SymbolFile = args[i];
                        options.GenerateSymbolFile = true;
                        break;

                    case "--list":
                        options.GenerateListFile = true;
                        break;

                    case "--list-file":
                        if (++i >= args.Length)
                        {
                            Console.Error.WriteLine("Error: --list-file requires a file name.");
                            return null;
                        }

                        options.ListFile = args[i];
                        options.GenerateListFile = true;
                        break;

                    case "--vice":
                    case "--vice-symbols":
                        options.GenerateViceSymbols = true;
                        break;

                    case "--vice-file":
                        if (++i >= args.Length)
                        {
                            Console.Error.WriteLine("Error: --vice-file requires a file name.");
                            return null;
                        }

                        options.ViceSymbolFile = args[i];
                        options.GenerateViceSymbols = true;
                        break;

                    case "-q":
                    case "--quiet":
                        options.Quiet = true;
                        break;

                    case "--verbose":
                        options.Verbose = true;
                        break;

                    case "--analyze":
                        options.Analyze = true;
                        break;

                    case "--endkeyword":
                        options.EndKeyword = true;
                        break;

                    case "--max-passes":
                        if (++i >= args.Length)
                        {
                            Console.Error.WriteLine("Error: --max-passes requires a number.");
                            return null;
                        }

                        // Both a failed parse and a value below 1 are rejected, so "--max-passes
                        // 0" and "--max-passes abc" both end parsing with null.
                        if (!int.TryParse(args[i], out int passes) || passes < 1)
                        {
                            Console.Error.WriteLine("Error: --max-passes must be a positive integer.");
                            return null;
                        }

                        options.MaxPasses = passes;
                        break;

                    default:
                        // Check for -fillbyte=0xXX
                        if (arg.StartsWith("-fillbyte=", StringComparison.OrdinalIgnoreCase))
                        {
                            // The text after '=' is parsed in base 16. Convert.ToByte with base 16
                            // accepts an optional 0x prefix, so -fillbyte=0xEA and -fillbyte=EA
                            // both give 0xEA. Text that is not hex, or a value above FF, throws,
                            // and the bare catch turns any such exception into an error.
                            var val = arg["-fillbyte=".Length..];
                            try { options.FillByte = Convert.ToByte(val, 16); }
                            catch { Console.Error.WriteLine($"Error: Invalid fill byte value: {val} (expected hex, e.g. 0xFF)"); return null; }
                            break;
                        }

                        Console.Error.WriteLine($"Error: Unknown option: {arg}");
                        return null;
                }
            }
            else
            {
                // Only one positional argument is accepted. A second one is an error rather than
                // replacing the first.
                if (!string.IsNullOrEmpty(options.InputFile))
                {
                    Console.Error.WriteLine("Error: Multiple input files not supported.");
                    return null;
                }

                options.InputFile = arg;
            }
        }

        return options;
    }

    private static void ShowHelp()
    {
        // The raw string literal strips the indentation of its closing quotes from every line, so
        // the text prints flush left. The blank line before the closing quotes ends the help with
        // an empty line.
        Console.WriteLine("""
            6asm - 6502 Cross Assembler
            Usage: 6asm [options] <input.asm>

            Options:
              -h, --help           Show this help message
              -v, --version        Show version information
              -o, --output FILE    Output file name
              -f, --format FORMAT  Output format: bin, hex, srec, d64, crt (default: bin)
              -s, --symbols        Generate symbol file (.sym)
              --symbol-file FILE   Symbol file name
              --list               Generate listing file (.lst)
              --list-file FILE     Listing file name
              --vice               Generate VICE monitor symbol file (.lbl)
              --vice-file FILE     VICE symbol file name
              -q, --quiet          Suppress output messages
              --analyze            Suggest peephole optimizations (illegal opcodes, dead code)
              --verbose            Show detailed pass/symbol information
              --max-passes N       Maximum assembly passes (default: 10)
              -fillbyte=0x##       Fill byte for gaps (default: 0x00)
              --endkeyword         Treat END as a directive (stop assembly)

            Examples:
              6asm game.asm                    Assemble to game.prg
              6asm -o game.prg -f bin game.asm Assemble with explicit output
              6asm -s --list game.asm          Assemble with symbols + listing
              6asm -f hex -s game.asm          Assemble to Intel HEX with symbols

            """);
    }

    private static void ShowVersion()
    {
        Console.WriteLine("6asm version 0.1.0");
        Console.WriteLine("6502 Cross Assembler for .NET 8");
    }

    /// <summary>
    /// Writes a symbol table file.
    /// </summary>
    private static void WriteSymbolFile(string filePath, AssemblyResult result)
    {
        // Writes a comment header, then labels, then constants and variables, each group sorted by
        // name without regard to case. The Source line takes the file name of the first listing
        // entry, or "unknown" when the listing is empty. The Labels heading is written even when
        // there are no symbols.
        using var writer = new StreamWriter(filePath);
        writer.WriteLine("; Symbol table generated by 6asm");
        writer.WriteLine($"; Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"; Source: {result.Listing.FirstOrDefault()?.FileName ?? "unknown"}");
        writer.WriteLine();
        writer.WriteLine("; --- Labels ---");

        if (result.Symbols != null)
        {
            // Labels (code addresses)
            var allSymbols = result.Symbols.GetAllSymbols().Where(s => s.Type != SymbolType.PlatformConstant && s.Type != SymbolType.Scope)
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var labels = allSymbols.Where(s => s.Type == SymbolType.Label).ToList();
            if (labels.Count > 0)
            {
                foreach (var label in labels)
                {
                    var scopeInfo = label.Scope != null ? $"  [{label.Scope}]" : "";
                    // Names are left-aligned in 32 columns, and a longer name pushes the '=' to
                    // the right rather than being cut. Values print as at least four hex digits,
                    // for example "start ... = $0801".
                    writer.WriteLine($"{label.Name,-32} = ${label.Value:X4}{scopeInfo}");
                }
            }

            // Constants / variables
            var consts = allSymbols.Where(s => s.Type == SymbolType.Constant || s.Type == SymbolType.Variable).ToList();
            // The Constants heading appears only when there is at least one constant or variable.
            // Variables are listed here together with constants, without a type marker.
            if (consts.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine("; --- Constants ---");
                foreach (var c in consts)
                {
                    writer.WriteLine($"{c.Name,-32} = ${c.Value:X4}");
                }
            }
        }
    }

    /// <summary>
    /// Appends formatted optimization suggestions to an existing listing file.
    /// </summary>
    private static void AppendOptSuggestionsToListing(string filePath,
        List<SixAsm.Analysis.OptSuggestion> suggestions)
    {
        // With append set to true, the text is added after the listing written earlier. If the
        // file is missing, StreamWriter creates it.
        using var writer = new StreamWriter(filePath, append: true);

        writer.WriteLine();
        writer.WriteLine(new string('=', 80));
        writer.WriteLine("OPTIMIZATION SUGGESTIONS");
        writer.WriteLine(new string('-', 80));
        writer.WriteLine();

        // GroupBy yields categories in the order each first appears among the suggestions, and
        // keeps the original order of suggestions within each group.
        var grouped = suggestions.GroupBy(s => s.Category);
        foreach (var group in grouped)
        {
            // A category without a readable name here is printed by its enum name.
            var catName = group.Key switch
            {
                SixAsm.Analysis.OptCategory.IllegalOpcode => "Illegal opcode substitutions",
                SixAsm.Analysis.OptCategory.RedundantLoad => "Redundant loads",
                SixAsm.Analysis.OptCategory.RedundantStore => "Redundant stores",
                SixAsm.Analysis.OptCategory.RedundantTransfer => "Redundant transfers / duplicate flags",
                _ => group.Key.ToString()
            };

            writer.WriteLine($"  {catName}:");
            foreach (var s in group)
            {
                // Format: Line N (file): description
                var fileName = s.Entry1.FileName != null ? Path.GetFileName(s.Entry1.FileName) : "";
                var line2 = s.Entry2 != null ? $"-{s.Entry2.LineNumber}" : "";
                writer.WriteLine($"    Line {s.Entry1.LineNumber}{line2} ({fileName}): {s.Description}");
            }

            writer.WriteLine();
        }

        var totalBytes = suggestions.Sum(s => s.BytesSaved);
        var totalCycles = suggestions.Sum(s => s.CyclesSaved);
        writer.WriteLine($"  Total: {suggestions.Count} suggestions, {totalBytes}B / {totalCycles} cycles potential savings");
    }

    /// <summary>
    /// Writes a VICE monitor symbol file.
    /// </summary>
    private static void WriteViceSymbolFile(string filePath, AssemblyResult result)
    {
        // Writes one VICE "al" line for each label, constant or variable whose value is known,
        // sorted by value, then any VICE commands gathered during assembly. The header comes
        // before the null check, so a result without symbols still produces a file with the two
        // comment lines.
        using var writer = new StreamWriter(filePath);
        writer.WriteLine("; VICE monitor symbol file");
        writer.WriteLine($"; Generated by 6asm");

        if (result.Symbols == null)
        {
            return;
        }

        // Label symbols - address names
        var labels = result.Symbols.GetAllSymbols()
            .Where(s => s.Type == SymbolType.Label
                     || s.Type == SymbolType.Constant
                     || s.Type == SymbolType.Variable)
            .Where(s => !s.IsUnknown)
            .OrderBy(s => s.Value)
            .ToList();

        foreach (var sym in labels)
        {
            // A label start with value $0801 becomes "al 0801 .start". Values print as at least
            // four hex digits.
            writer.WriteLine($"al {sym.Value:X4} .{sym.Name}");
        }

        // Breakpoints, watchpoints, and other VICE commands
        if (result.ViceCommands.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("; Breakpoints and watchpoints");
            foreach (var cmd in result.ViceCommands)
            {
                // A command with a comment prints as "command ; comment". Commands are written in
                // the order the result holds them.
                var comment = cmd.Comment != null ? $" ; {cmd.Comment}" : "";
                writer.WriteLine($"{cmd.Command}{comment}");
            }
        }
    }

    /// <summary>
    /// Returns true if the source text is a .CYCLES directive (or equivalent).
    /// </summary>
    private static bool IsCyclesDirective(string sourceText)
    {
        // Only the first token, split on spaces or tabs, is checked. Leading dots are removed and
        // case is ignored, so ".cycles", "CYCLES" and "..Cycles 5" all match. A label in front of
        // the directive on the same line prevents a match, and an empty line gives an empty token
        // that never matches.
        var trimmed = sourceText.TrimStart();
        var firstToken = trimmed.Split(new[] { ' ', '\t' })[0].TrimStart('.').ToUpperInvariant();
        return firstToken == "CYCLES";
    }

    /// <summary>
    /// Returns true if the source text is an .ENDCYCLES directive (or equivalent).
    /// </summary>
    private static bool IsEndCyclesDirective(string sourceText)
    {
        // The token must equal ENDCYCLES exactly after the dots are trimmed, so ".ENDCYCLESX" is
        // not treated as closing a block.
        var trimmed = sourceText.TrimStart();
        var firstToken = trimmed.Split(new[] { ' ', '\t' })[0].TrimStart('.').ToUpperInvariant();
        return firstToken == "ENDCYCLES";
    }

    /// <summary>
    /// Writes an assembly listing file.
    /// </summary>
    private static void WriteListingFile(string filePath, AssemblyResult result)
    {
        // Builds the listing in order: header, one row per listing entry with cycle-block totals,
        // symbol table, cross-reference, memory map, and a footer with error and warning counts.
        // The source name comes from the first listing entry.
        var sourceFile = result.Listing.FirstOrDefault()?.FileName ?? "unknown";
        var generated = DateTime.Now;
        // The Cy column is added only when at least one entry has a cycle count. This flag also
        // sets the padding of every row and block total below.
        var hasCycles = result.Listing.Any(cy => cy.Cycles.HasValue);

        using var writer = new StreamWriter(filePath);

        // Header
        writer.WriteLine($"6asm Listing  -  {Path.GetFileName(sourceFile)}");
        writer.WriteLine($"Generated {generated:yyyy-MM-dd HH:mm:ss}   Passes: {result.PassCount}");
        writer.WriteLine(new string('=', 80));
        writer.WriteLine();

        if (hasCycles)
        {
            writer.WriteLine($" {"Line",5}  {"Addr",-5}  {"Code",-26}  {"Cy",3}  Source");
            writer.WriteLine($" {new string('-', 5)}  {new string('-', 5)}  {new string('-', 26)}  {new string('-', 3)}  {new string('-', 33)}");
        }
        else
        {
            writer.WriteLine($" {"Line",5}  {"Addr",-5}  {"Code",-26}  Source");
            writer.WriteLine($" {new string('-', 5)}  {new string('-', 5)}  {new string('-', 26)}  {new string('-', 36)}");
        }

        // The initial null makes the first entry with a file name print a file heading. A later
        // entry with no file name changes currentFile without printing a heading.
        string? currentFile = null;

        // .CYCLES / .ENDCYCLES block state
        bool inCyclesBlock = false;
        int blockCycleCount = 0;
        // The budget is not reset by .CYCLES or .ENDCYCLES. It applies to every later block until
        // another RASTERBUDGET line changes it.
        int? rasterBudget = null; // Set by .RASTERBUDGET

        foreach (var entry in result.Listing)
        {
            // File header when switching source files
            if (entry.FileName != currentFile)
            {
                currentFile = entry.FileName;
                if (currentFile != null)
                {
                    writer.WriteLine();
                    // Dashes fill the heading to 72 characters after the name, with at least one.
                    // For example, "game.asm" (8 characters) gets 64 dashes.
                    writer.WriteLine($"; --- {Path.GetFileName(currentFile)} {new string('-', Math.Max(1, 72 - Path.GetFileName(currentFile).Length))}");
                }
            }

            // Check if this entry is .RASTERBUDGET (sets budget for current block)
            var trimmedSrc = entry.SourceText.TrimStart();
            // This uses the same first-token rule as IsCyclesDirective, so leading dots and case
            // do not matter.
            var rbFirstWord = trimmedSrc.Split(new[] { ' ', '\t' })[0].TrimStart('.').ToUpperInvariant();
            if (rbFirstWord == "RASTERBUDGET")
            {
                // Extract the numeric value after the directive
                var rbSpace = trimmedSrc.IndexOfAny(new[] { ' ', '\t' });
                if (rbSpace >= 0)
                {
                    var rbValue = trimmedSrc.Substring(rbSpace + 1).Trim();
                    // Strip trailing comment
                    var rbComment = rbValue.IndexOf(';');
                    if (rbComment >= 0)
                    {
                        rbValue = rbValue.Substring(0, rbComment).Trim();
                    }

                    if (int.TryParse(rbValue, out int rbParsed))
                    {
                        rasterBudget = rbParsed;
                    }
                    else
                    {
                        rasterBudget = null;
                    }
                }
                else
                {
                    rasterBudget = null;
                }
            }

            // Check if this entry is .CYCLES (open block)
            if (IsCyclesDirective(entry.SourceText))
            {
                // Opening a block resets the running total, even if an earlier block was never
                // closed.
                inCyclesBlock = true;
                blockCycleCount = 0;
            }

            // Check if this entry is .ENDCYCLES (close block)
            bool isEndCycles = IsEndCyclesDirective(entry.SourceText);

            // Format the cycle count column
            string cyclesColumn = "";
            if (hasCycles)
            {
                // Cycle counts are shown and summed only inside an open block. Outside a block the
                // column is left blank even when the entry has a count. The five spaces match the
                // width of "  {count,3}".
                if (entry.Cycles.HasValue && inCyclesBlock)
                {
                    blockCycleCount += entry.Cycles.Value;
                    cyclesColumn = $"  {entry.Cycles.Value,3}";
                }
                else
                {
                    cyclesColumn = "     ";
                }
            }

            // Entry line with bytes
            if (entry.Bytes.Length > 0)
            {
                // First 8 bytes on the main line
                var first8 = entry.Bytes.Take(8).ToArray();
                // Eight bytes joined with spaces take 23 characters, which the 26-wide Code column
                // pads out.
                var hex = string.Join(" ", first8.Select(b => b.ToString("X2")));

                writer.WriteLine($" {entry.LineNumber,5}  {entry.Address:X4}:  {hex,-26}{cyclesColumn}  {entry.SourceText}");

                // Wrap remaining bytes onto continuation lines (8 per line)
                var remaining = entry.Bytes.AsSpan(first8.Length);
                // Continuation rows carry on from the address after the first eight bytes. For
                // example, 20 bytes at $1000 give rows at $1000 (8 bytes), $1008 (8 bytes) and
                // $1010 (4 bytes).
                var wrapAddr = entry.Address + first8.Length;
                while (remaining.Length > 0)
                {
                    var chunk = remaining.Length > 8 ? remaining[..8] : remaining;
                    var chunkHex = string.Join(" ", chunk.ToArray().Select(b => b.ToString("X2")));
                    writer.WriteLine($"        {wrapAddr:X4}:  {chunkHex}");
                    wrapAddr += chunk.Length;
                    remaining = remaining[chunk.Length..];
                }
            }
            else
            {
                // A row with no bytes fills the address and code columns with spaces, so its
                // source text lines up with rows that carry bytes.
                writer.WriteLine($" {entry.LineNumber,5}                                  {cyclesColumn}  {entry.SourceText}");
            }

            // After an .ENDCYCLES directive, write the block total line
            if (isEndCycles && inCyclesBlock)
            {
                // The indent width follows hasCycles so the ";>>>" marker lines up with the Source
                // column in either layout.
                var indent = hasCycles ? "                                        " : "                                   ";

                if (rasterBudget.HasValue)
                {
                    // A budget of 63 with 70 counted cycles prints "70/63 cycles (7 OVER)". With
                    // 50 counted it prints "13 free".
                    var cyclesLeft = rasterBudget.Value - blockCycleCount;
                    var remainText = cyclesLeft >= 0 ? $"{cyclesLeft} free" : $"{-cyclesLeft} OVER";
                    writer.WriteLine($"{indent}  ;>>> {blockCycleCount}/{rasterBudget.Value} cycles ({remainText})");
                }
                else
                {
                    writer.WriteLine($"{indent}  ;>>> {blockCycleCount} cycles");
                }

                inCyclesBlock = false;
                blockCycleCount = 0;
            }
        }

        // Symbols section
        if (result.Symbols != null)
        {
            // The symbol table section appears only when some symbol other than a platform
            // constant or scope exists.
            var allSymbols = result.Symbols.GetAllSymbols()
                .Where(s => s.Type != SymbolType.PlatformConstant && s.Type != SymbolType.Scope)
                .ToList();

            if (allSymbols.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine(new string('=', 80));
                writer.WriteLine("SYMBOL TABLE");
                writer.WriteLine(new string('-', 80));

                // Labels are sorted by value here, whereas the .sym file sorts them by name.
                var labels = allSymbols.Where(s => s.Type == SymbolType.Label)
                    .OrderBy(s => s.Value)
                    .ToList();

                if (labels.Count > 0)
                {
                    writer.WriteLine();
                    writer.WriteLine("Labels (by address):");
                    writer.WriteLine($"  {"Name",-32} {"Value",6}  {"File"}");
                    writer.WriteLine($"  {new string('-', 32)} {new string('-', 6)}  {new string('-', 30)}");
                    foreach (var label in labels)
                    {
                        // The definition location prints as "file:line". It is left empty when the
                        // symbol has no defining file.
                        var defInfo = label.DefinedInFile != null
                            ? $"{Path.GetFileName(label.DefinedInFile)}:{label.DefinedAtLine}"
                            : "";
                        var scopeInfo = label.Scope != null ? " [" + label.Scope + "]" : "";
                        writer.WriteLine($"  {label.Name,-32} ${label.Value:X4}  {defInfo}{scopeInfo}");
                    }
                }

                var consts = allSymbols.Where(s => s.Type == SymbolType.Constant || s.Type == SymbolType.Variable)
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (consts.Count > 0)
                {
                    writer.WriteLine();
                    writer.WriteLine("Constants:");
                    writer.WriteLine($"  {"Name",-32} {"Value",6}  {"Type"}");
                    writer.WriteLine($"  {new string('-', 32)} {new string('-', 6)}  {new string('-', 10)}");
                    foreach (var c in consts)
                    {
                        // Any symbol in this list that is not a Variable is shown as "constant".
                        var typeStr = c.Type == SymbolType.Variable ? "variable" : "constant";
                        writer.WriteLine($"  {c.Name,-32} ${c.Value:X4}  {typeStr}");
                    }
                }
            }
        }

        // Cross-reference
        if (result.Symbols != null)
        {
            // The cross-reference builds its own list, sorted by name without regard to case,
            // independent of the address-sorted label table above.
            var allSyms = result.Symbols.GetAllSymbols()
                .Where(s => s.Type != SymbolType.PlatformConstant && s.Type != SymbolType.Scope)
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // "Unreferenced" comes from the IsReferenced flag and covers labels only. "Referenced"
            // covers every remaining kind of symbol that has at least one entry in References.
            var unreferenced = allSyms.Where(s => !s.IsReferenced && s.Type == SymbolType.Label).ToList();
            var referenced = allSyms.Where(s => s.References.Count > 0).ToList();

            if (unreferenced.Count > 0 || referenced.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine(new string('=', 80));
                writer.WriteLine("CROSS REFERENCE");
                writer.WriteLine(new string('-', 80));

                if (unreferenced.Count > 0)
                {
                    writer.WriteLine();
                    writer.WriteLine("Unreferenced labels:");
                    foreach (var sym in unreferenced)
                    {
                        var defInfo = sym.DefinedInFile != null
                            ? $"{Path.GetFileName(sym.DefinedInFile)}:{sym.DefinedAtLine}"
                            : "";
                        writer.WriteLine($"  {sym.Name,-32} ${sym.Value:X4}  defined {defInfo}");
                    }
                }

                if (referenced.Count > 0)
                {
                    writer.WriteLine();
                    writer.WriteLine("Symbol references:");
                    foreach (var sym in referenced)
                    {
                        // Each reference prints as "file:line", or ":line" when it has no file.
                        // Distinct drops repeated locations, so a symbol used twice on one line is
                        // listed once there.
                        var refs = sym.References
                            .Select(r => r.File != null ? $"{Path.GetFileName(r.File)}:{r.Line}" : $":{r.Line}")
                            .Distinct()
                            .ToList();
                        writer.WriteLine($"  {sym.Name,-32} <- {string.Join(", ", refs)}");
                    }
                }
            }
        }

        // Memory map
        writer.WriteLine();
        writer.WriteLine(new string('=', 80));
        writer.WriteLine("MEMORY MAP");
        writer.WriteLine(new string('-', 80));

        if (result.MemoryRanges.Count > 0)
        {
            writer.WriteLine($"  {"Range",-16} {"Size",7}  {"Description"}");
            writer.WriteLine($"  {new string('-', 16)} {new string('-', 7)}  {new string('-', 30)}");

            int totalUsed = 0;
            foreach (var range in result.MemoryRanges)
            {
                // Each range is shown inclusive with its Size. The sizes are added up to give the
                // total used.
                writer.WriteLine($"  ${range.StartAddress:X4} - ${range.EndAddress - 1:X4}  {range.Size,5}B");
                totalUsed += range.Size;
            }

            writer.WriteLine($"  {new string('-', 16)} {new string('-', 7)}");
            writer.WriteLine($"  {"Total used:",-16} {totalUsed,5}B");

            // Calculate and show the full address span (from first to last range)
            if (result.MemoryRanges.Count > 1)
            {
                var minAddr = result.MemoryRanges.Min(r => r.StartAddress);
                var maxAddr = result.MemoryRanges.Max(r => r.EndAddress);
                var addressSpan = maxAddr - minAddr;
                writer.WriteLine($"  {"Address span:",-16} {addressSpan,5}B  (${minAddr:X4} - ${maxAddr - 1:X4})");
                // The fill figure is the output length minus the summed range sizes.
                writer.WriteLine($"  {"Output file:",-16} {result.Output.Length,5}B  (includes {result.Output.Length - totalUsed}B fill)");
            }
            else
            {
                writer.WriteLine($"  {"Output file:",-16} {result.Output.Length,5}B");
            }
        }
        else
        {
            writer.WriteLine("  (no code generated)");
        }

        // Footer
        writer.WriteLine();
        writer.WriteLine(new string('=', 80));
        // The footer reports counts taken from the result lists, the same lists whose entries were
        // printed during assembly.
        var errCount = result.Errors.Count;
        var warnCount = result.Warnings.Count;
        writer.WriteLine($"Assembly complete  -  {errCount} error(s), {warnCount} warning(s)");
    }
}
