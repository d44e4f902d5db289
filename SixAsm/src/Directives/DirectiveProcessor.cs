/*
 * Turns directive lines into actions on the shared Assembler: emitted bytes, symbol definitions,
 * origin and mode changes, condition and loop bookkeeping, include requests and debugger commands.
 * Process takes a directive name, its raw operand text and a source line, and looks the name up in
 * a case-insensitive handler table built per instance; names that are only listed as known draw a
 * warning, and any other name is an error. Handlers split operands with SplitOperands and evaluate
 * each item with EvaluateExpression, treating a null result as a cue to emit placeholder zeros,
 * fall back to a default or skip. String directives share ParseString for escapes and brace names,
 * then convert characters through an optional CMAP table, PETSCII or screen-code mappings and an
 * optional XOR key. Many handlers read or change assembler state such as PC, PendingEquLabel and
 * Options, so their effect depends on the order lines arrive, and STRUCT keeps its own state here
 * until ENDSTRUCT.
 */
using SixAsm.Core;
using System.Collections.Generic;
using SixAsm.Parsing;
using SixAsm.Symbols;

namespace SixAsm.Directives;

/// <summary>
/// Processes assembler directives.
/// </summary>
public sealed class DirectiveProcessor
{
    /// <summary>
    /// Set of recognized directive names.
    /// </summary>
    private static readonly HashSet<string> _directiveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // ca65
        "ORG", ".ORG", "*",
        "BYTE", ".BYTE", "DC.B", ".DC.B", "DB", ".DB", "DFB",
        "WORD", ".WORD", "DC.W", ".DC.W", "DW", ".DW", "DFW",
        "LONG", ".LONG", "DC.L", ".DC.L", "DL",
        "DS", ".DS", "RES", ".RES", "DS.B", "DS.W", "DS.L",
        "FILL", ".FILL", "LOHIFILL", ".LOHIFILL",
        "ALIGN", ".ALIGN",
        "TEXT", ".TEXT", "ASCII", ".ASCII", "ASC", ".ASC", "DC", ".DC",
        "SCREEN", ".SCREEN", "RSCREEN", ".RSCREEN", "PSCREEN", ".PSCREEN",
        "XTEXT", ".XTEXT", "XASCII", ".XASCII", "XSCREEN", ".XSCREEN",
        "XRSCREEN", ".XRSCREEN", "XPSCREEN", ".XPSCREEN",
        "BOUNCE", ".BOUNCE", "SYSLINE", ".SYSLINE",
        "EQU", ".EQU", "=", "SET", ".SET", "CONST", ".CONST", "VAR", ".VAR",
        "LABEL", ".LABEL",
        "EVAL", ".EVAL",
        "PROCESSOR", ".PROCESSOR", "CPU", ".CPU",
        // File inclusion
        "INCLUDE", ".INCLUDE", "INCBIN", ".INCBIN", "BINARY", ".BINARY", "INCDIR", ".INCDIR", "APPEND", ".APPEND",
        // Performance
        "CYCLES", ".CYCLES", "ENDCYCLES", ".ENDCYCLES", "RASTERBUDGET", ".RASTERBUDGET",
        "SPRITEALIGN", ".SPRITEALIGN", "CHARSETALIGN", ".CHARSETALIGN", "BITMAPALIGN", ".BITMAPALIGN",
        "SCREENALIGN", ".SCREENALIGN", "SIDALIGN", ".SIDALIGN",
        // Debug/control
        "BREAK", ".BREAK", "WATCH", ".WATCH", "WATCHSTORE", ".WATCHSTORE", "WATCHLOAD", ".WATCHLOAD",
        "BANK", ".BANK",
        // Conditionals
        "IF", ".IF", "IFDEF", ".IFDEF", "IFNDEF", ".IFNDEF",
        "ELSE", ".ELSE", "ENDIF", ".ENDIF", "EIF", ".EIF",
        // Macros
        "MACRO", ".MACRO", "ENDM", ".ENDM", "ENDMACRO",
        "REPEAT", ".REPEAT", "REPT", ".REPT", "ENDREP", ".ENDREP",
        "FOR", ".FOR", "ENDFOR", ".ENDFOR", "NEXT", ".NEXT",
        // Misc
        "ECHO", ".ECHO", "PRINT", ".PRINT", "ASSERT", ".ASSERT",
        "LIST", ".LIST", "NOLIST", ".NOLIST", "OPT", ".OPT",
        "SEG", ".SEG", "SEGMENT", ".SEGMENT", "CODE", ".CODE", "DATA", ".DATA", "BSS", ".BSS",
        "SUBROUTINE", ".SUBROUTINE",
        "SCOPE", ".SCOPE", "ENDSCOPE", ".ENDSCOPE",
        "{", "}",
        "STRUCT", ".STRUCT", "ENDSTRUCT", ".ENDSTRUCT", "ENDS", ".ENDS",
        "CMAP", ".CMAP",
        "EXITM", ".EXITM", "NOOPT", ".NOOPT",

        // ACME
        "!BYTE", "!BY", "!8", "!08",
        "!WORD", "!WO", "!16",
        "!24",
        "!32",
        "!FILL", "!FI",
        "!ALIGN",
        "!TEXT", "!TX", "!RAW", "!PET", "!SCR", "!SCRXOR",
        "!BINARY", "!BIN", "!SOURCE", "!SRC",
        "!TO",
        "!ZONE", "!ZN",
        "!SET", "!IF", "!IFDEF", "!IFNDEF",
        "!FOR", "!DO",
        "!MACRO",
        "!CPU", "!PSEUDOPC",
        "!INITMEM",
        "!WARN", "!ERROR", "!SERIOUS",
        "!EOF", "!ENDOFFILE",
        // ACME unsupported directives (recognized; skip silently)
        "!SL", "!SVL", "!SAL",
        "!CONVTAB", "!CT",
        "!AL", "!AS", "!RL", "!RS"
    };

    /// <summary>
    /// PETSCII color/control name map (case-insensitive) for !PET {name} syntax.
    /// </summary>
    private static readonly Dictionary<string, byte> _petsciiNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"]      = 0x90, ["white"]     = 0x05,
        ["red"]        = 0x1C, ["cyan"]      = 0x9F,
        ["purple"]     = 0x9C, ["magenta"]   = 0x9C,
        ["green"]      = 0x1E, ["blue"]      = 0x1F,
        ["yellow"]     = 0x9E, ["orange"]    = 0x81,
        ["brown"]      = 0x95, ["lightred"]  = 0x96,
        ["ltred"]      = 0x96, ["pink"]      = 0x96,
        ["darkgrey"]   = 0x97, ["darkgray"]  = 0x97, ["grey1"] = 0x97, ["gray1"] = 0x97,
        ["grey"]       = 0x98, ["gray"]      = 0x98,
        ["grey2"]      = 0x98, ["gray2"]     = 0x98,
        ["mediumgrey"] = 0x98, ["mediumgray"] = 0x98,
        ["lightgreen"] = 0x99, ["ltgreen"]   = 0x99,
        ["lightblue"]  = 0x9A, ["ltblue"]    = 0x9A,
        ["lightgrey"]  = 0x9B, ["lightgray"] = 0x9B, ["grey3"] = 0x9B, ["gray3"] = 0x9B,
        ["clear"]      = 0x93, ["clr"]       = 0x93, ["cls"]  = 0x93,
        ["home"]       = 0x13,
        ["rvson"]      = 0x12, ["rvon"]      = 0x12, ["reverseon"]  = 0x12, ["rvs"] = 0x12,
        ["rvsoff"]     = 0x92, ["rvoff"]     = 0x92, ["reverseoff"] = 0x92,
        ["down"]       = 0x11, ["cursordown"] = 0x11,
        ["up"]         = 0x91, ["cursorup"]   = 0x91,
        ["right"]      = 0x1D, ["cursorright"] = 0x1D,
        ["left"]       = 0x9D, ["cursorleft"]  = 0x9D,
        ["del"]        = 0x14, ["delete"]    = 0x14,
        ["inst"]       = 0x94, ["insert"]    = 0x94,
        ["return"]     = 0x0D, ["cr"]        = 0x0D, ["enter"] = 0x0D,
        ["lower"]      = 0x0E, ["lowercase"] = 0x0E,
        ["upper"]      = 0x8E, ["uppercase"]  = 0x8E,
    };

    /// <summary>
    /// Shared assembler state that the handlers read and change: PC, options, symbols, diagnostics
    /// and emitted output.
    /// </summary>
    private readonly Assembler _assembler;
    /// <summary>
    /// Maps each directive spelling to a handler that receives the raw operand text and the source
    /// line; it is built per instance because the lambdas capture _assembler and the END entries
    /// depend on an option.
    /// </summary>
    private readonly Dictionary<string, Action<string, int>> _handlers;
    /// <summary>
    /// Macro capture state used by the MACRO and ENDM handlers.
    /// </summary>
    private readonly MacroProcessor _macros;
    /// <summary>
    /// True between STRUCT and ENDSTRUCT; while set, TryProcessStructField claims lines and a
    /// second STRUCT is refused.
    /// </summary>
    private bool _inStruct;
    /// <summary>
    /// Name of the open struct; its fields are defined as name.field.
    /// </summary>
    private string? _structName;
    /// <summary>
    /// Byte offset of the next field in the open struct; its value at ENDSTRUCT becomes the
    /// struct's size.
    /// </summary>
    private int _structOffset;

    /// <summary>
    /// Initializes a new instance of <see cref="DirectiveProcessor"/>.
    /// </summary>
    /// <param name="assembler">The assembler instance.</param>
    /// <param name="macros">The macro processor instance.</param>
    public DirectiveProcessor(Assembler assembler, MacroProcessor macros)
    {
        _assembler = assembler;
        _macros = macros;
        // Aliases from several syntaxes share one handler, and the comparer makes .org, ORG and
        // Org the same key. Entries with an empty handler accept the directive, so Process reports
        // neither a warning nor an error for them, while ENDFOR and NEXT that reach Process always
        // report an unmatched-loop error.
        _handlers = new(StringComparer.OrdinalIgnoreCase)
        {
            // ca65 directives
            ["ORG"] = ProcessOrg, [".ORG"] = ProcessOrg, ["*"] = ProcessOrg,
            ["BYTE"] = ProcessByte, [".BYTE"] = ProcessByte, ["DC.B"] = ProcessByte, [".DC.B"] = ProcessByte, ["DB"] = ProcessByte, [".DB"] = ProcessByte, ["DFB"] = ProcessByte,
            ["WORD"] = ProcessWord, [".WORD"] = ProcessWord, ["DC.W"] = ProcessWord, [".DC.W"] = ProcessWord, ["DW"] = ProcessWord, [".DW"] = ProcessWord, ["DFW"] = ProcessWord,
            ["LONG"] = ProcessLong, [".LONG"] = ProcessLong, ["DC.L"] = ProcessLong, [".DC.L"] = ProcessLong, ["DL"] = ProcessLong,
            ["DS"] = ProcessDs, [".DS"] = ProcessDs, ["DS.B"] = ProcessDs, ["RES"] = ProcessDs, [".RES"] = ProcessDs,
            ["FILL"] = ProcessFill, [".FILL"] = ProcessFill,
            ["LOHIFILL"] = (op, line) => _assembler.ProcessLoHiFill(op, line), [".LOHIFILL"] = (op, line) => _assembler.ProcessLoHiFill(op, line),
            ["ALIGN"] = ProcessAlign, [".ALIGN"] = ProcessAlign,
            ["TEXT"] = ProcessText, [".TEXT"] = ProcessText,
            ["ASCII"] = ProcessAscii, [".ASCII"] = ProcessAscii, ["ASC"] = ProcessAscii, [".ASC"] = ProcessAscii, ["DC"] = ProcessAscii, [".DC"] = ProcessAscii,
            ["SCREEN"] = ProcessScreenText, [".SCREEN"] = ProcessScreenText,
            ["RSCREEN"] = ProcessReverseScreenText, [".RSCREEN"] = ProcessReverseScreenText,
            ["PSCREEN"] = ProcessPetsciiScreenText, [".PSCREEN"] = ProcessPetsciiScreenText,
            ["XTEXT"] = ProcessXText, [".XTEXT"] = ProcessXText,
            ["XASCII"] = ProcessXAscii, [".XASCII"] = ProcessXAscii,
            ["XSCREEN"] = ProcessXScreenText, [".XSCREEN"] = ProcessXScreenText,
            ["XRSCREEN"] = ProcessXReverseScreenText, [".XRSCREEN"] = ProcessXReverseScreenText,
            ["XPSCREEN"] = ProcessXPetsciiScreenText, [".XPSCREEN"] = ProcessXPetsciiScreenText,
            ["BOUNCE"] = ProcessBounce, [".BOUNCE"] = ProcessBounce,
            ["SYSLINE"] = ProcessSysLine, [".SYSLINE"] = ProcessSysLine,
            ["EQU"] = ProcessEqu, [".EQU"] = ProcessEqu, ["="] = ProcessEqu,
            ["SET"] = ProcessSet, [".SET"] = ProcessSet,
            ["CONST"] = ProcessConst, [".CONST"] = ProcessConst,
            ["LABEL"] = ProcessConst, [".LABEL"] = ProcessConst,
            ["VAR"] = ProcessVar, [".VAR"] = ProcessVar,
            ["EVAL"] = ProcessVar, [".EVAL"] = ProcessVar,
            ["PROCESSOR"] = ProcessProcessor, [".PROCESSOR"] = ProcessProcessor, ["CPU"] = ProcessProcessor, [".CPU"] = ProcessProcessor,
            ["INCLUDE"] = ProcessInclude, [".INCLUDE"] = ProcessInclude, ["APPEND"] = ProcessInclude, [".APPEND"] = ProcessInclude,
            ["INCBIN"] = ProcessIncbin, [".INCBIN"] = ProcessIncbin, ["BINARY"] = ProcessIncbin, [".BINARY"] = ProcessIncbin,
            ["INCDIR"] = ProcessIncdir, [".INCDIR"] = ProcessIncdir,
            ["CYCLES"] = ProcessCycles, [".CYCLES"] = ProcessCycles,
            ["ENDCYCLES"] = ProcessEndCycles, [".ENDCYCLES"] = ProcessEndCycles,
            ["RASTERBUDGET"] = ProcessRasterBudget, [".RASTERBUDGET"] = ProcessRasterBudget,
            ["SPRITEALIGN"] = (_, line) => _assembler.SetAlignLimit("sprite", 64, line), [".SPRITEALIGN"] = (_, line) => _assembler.SetAlignLimit("sprite", 64, line),
            ["CHARSETALIGN"] = (_, line) => _assembler.SetAlignLimit("charset", 2048, line), [".CHARSETALIGN"] = (_, line) => _assembler.SetAlignLimit("charset", 2048, line),
            ["BITMAPALIGN"] = (_, line) => _assembler.SetAlignLimit("bitmap", 8192, line), [".BITMAPALIGN"] = (_, line) => _assembler.SetAlignLimit("bitmap", 8192, line),
            ["SCREENALIGN"] = (_, line) => _assembler.SetAlignLimit("screen", 1024, line), [".SCREENALIGN"] = (_, line) => _assembler.SetAlignLimit("screen", 1024, line),
            ["SIDALIGN"] = (_, line) => _assembler.SetAlignLimit("sid", 256, line), [".SIDALIGN"] = (_, line) => _assembler.SetAlignLimit("sid", 256, line),
            ["BREAK"] = ProcessBreak, [".BREAK"] = ProcessBreak,
            ["WATCH"] = ProcessWatch, [".WATCH"] = ProcessWatch,
            ["WATCHSTORE"] = (op, line) => ProcessWatchTyped("store", op, line), [".WATCHSTORE"] = (op, line) => ProcessWatchTyped("store", op, line),
            ["WATCHLOAD"] = (op, line) => ProcessWatchTyped("load", op, line), [".WATCHLOAD"] = (op, line) => ProcessWatchTyped("load", op, line),
            ["BANK"] = ProcessBank, [".BANK"] = ProcessBank,
            ["IF"] = ProcessIf, [".IF"] = ProcessIf,
            ["IFDEF"] = ProcessIfDef, [".IFDEF"] = ProcessIfDef,
            ["IFNDEF"] = ProcessIfNDef, [".IFNDEF"] = ProcessIfNDef,
            ["ELSE"] = ProcessElse, [".ELSE"] = ProcessElse,
            ["ENDIF"] = ProcessEndIf, [".ENDIF"] = ProcessEndIf, ["EIF"] = ProcessEndIf, [".EIF"] = ProcessEndIf,
            ["ECHO"] = ProcessEcho, [".ECHO"] = ProcessEcho, ["PRINT"] = ProcessEcho, [".PRINT"] = ProcessEcho,
            ["ASSERT"] = ProcessAssert, [".ASSERT"] = ProcessAssert,
            ["SUBROUTINE"] = ProcessSubroutine, [".SUBROUTINE"] = ProcessSubroutine,
            ["{"] = (op, line) => _assembler.OpenBraceScope(line), ["}"] = (op, line) => _assembler.CloseBraceScope(line),
            ["SCOPE"] = ProcessScope, [".SCOPE"] = ProcessScope,
            ["ENDSCOPE"] = ProcessEndScope, [".ENDSCOPE"] = ProcessEndScope,
            ["STRUCT"] = ProcessStruct, [".STRUCT"] = ProcessStruct,
            ["ENDSTRUCT"] = ProcessEndStruct, [".ENDSTRUCT"] = ProcessEndStruct,
            ["ENDS"] = ProcessEndStruct, [".ENDS"] = ProcessEndStruct,
            ["CMAP"] = ProcessCmap, [".CMAP"] = ProcessCmap,
            ["OPT"] = ProcessOpt, [".OPT"] = ProcessOpt,
            ["NOOPT"] = ProcessNoOpt, [".NOOPT"] = ProcessNoOpt,
            ["MACRO"] = ProcessMacro, [".MACRO"] = ProcessMacro,
            ["MAC"] = ProcessMacro,
            ["ENDM"] = ProcessEndMacro, [".ENDM"] = ProcessEndMacro,
            ["ENDMACRO"] = ProcessEndMacro,
            ["EXITM"] = ProcessExitM, [".EXITM"] = ProcessExitM,
            // Accepted/ignored list control directives
            ["LIST"] = (_, _) => { }, [".LIST"] = (_, _) => { },
            ["NOLIST"] = (_, _) => { }, [".NOLIST"] = (_, _) => { },
            ["REPEAT"] = ProcessRepeat, [".REPEAT"] = ProcessRepeat,
            ["REPT"] = ProcessRepeat, [".REPT"] = ProcessRepeat,
            ["FOR"] = ProcessFor, [".FOR"] = ProcessFor,
            ["ENDFOR"] = (_, line) => _assembler.ReportError(ErrorCode.SyntaxError, ".endfor without matching .for", line), [".ENDFOR"] = (_, line) => _assembler.ReportError(ErrorCode.SyntaxError, ".endfor without matching .for", line),
            ["NEXT"] = (_, line) => _assembler.ReportError(ErrorCode.SyntaxError, ".next without matching .for", line), [".NEXT"] = (_, line) => _assembler.ReportError(ErrorCode.SyntaxError, ".next without matching .for", line),
            // Accepted/ignored segment directives
            ["CODE"] = (_, _) => { }, [".CODE"] = (_, _) => { },
            ["DATA"] = (_, _) => { }, [".DATA"] = (_, _) => { },
            ["BSS"] = (_, _) => { }, [".BSS"] = (_, _) => { },
            ["SEG"] = (_, _) => { }, [".SEG"] = (_, _) => { },
            ["SEGMENT"] = (_, _) => { }, [".SEGMENT"] = (_, _) => { },

            // ACME directives
            ["!BYTE"] = ProcessByte, ["!BY"] = ProcessByte, ["!8"] = ProcessByte, ["!08"] = ProcessByte,
            ["!WORD"] = ProcessWord, ["!WO"] = ProcessWord, ["!16"] = ProcessWord,
            ["!24"] = ProcessLong,
            ["!32"] = Process32,
            ["!FILL"] = ProcessFill, ["!FI"] = ProcessFill,
            ["!ALIGN"] = ProcessAlign,
            ["!TEXT"] = ProcessAscii, ["!TX"] = ProcessAscii, ["!RAW"] = ProcessAscii,
            ["!PET"] = ProcessPet,
            ["!SCR"] = ProcessScreenText,
            ["!SCRXOR"] = ProcessXScreenText,
            ["!SOURCE"] = ProcessInclude, ["!SRC"] = ProcessInclude,
            ["!BINARY"] = ProcessIncbin, ["!BIN"] = ProcessIncbin,
            ["!TO"] = (_, _) => { },
            ["!ZONE"] = ProcessScope, ["!ZN"] = ProcessScope,
            ["!SET"] = ProcessVar,
            ["!IF"] = ProcessIf,
            ["!IFDEF"] = ProcessIfDef,
            ["!IFNDEF"] = ProcessIfNDef,
            ["!FOR"] = ProcessFor,
            ["!DO"] = ProcessDo,
            ["!MACRO"] = ProcessMacro,
            ["!CPU"] = ProcessProcessor,
            ["!PSEUDOPC"] = (_, _) => { }, // PSEUDOPC is a no-op in this context
            ["!INITMEM"] = ProcessInitMem,
            ["!WARN"] = ProcessWarn,
            ["!ERROR"] = ProcessAcmeError,
            ["!SERIOUS"] = ProcessSerious,
            ["!EOF"] = ProcessEof, ["!ENDOFFILE"] = ProcessEof,
            // Recognized-but-unsupported ACME directives: accept and skip silently
            ["!SL"] = (_, _) => { },
            ["!SVL"] = (_, _) => { },
            ["!SAL"] = (_, _) => { },
            ["!CONVTAB"] = (_, _) => { }, ["!CT"] = (_, _) => { },
            ["!AL"] = (_, _) => { },
            ["!AS"] = (_, _) => { },
            ["!RL"] = (_, _) => { },
            ["!RS"] = (_, _) => { },
        };

        // END is added only when the option is on at construction; with it off, END is in neither
        // table, so IsDirective returns false and Process reports it as unknown. Changing the
        // option later does not change this instance.
        if (_assembler.Options.EndKeyword)
        {
            _handlers["END"] = ProcessEnd;
            _handlers[".END"] = ProcessEnd;
        }
    }

    /// <summary>
    /// Returns <see langword="true"/> if <paramref name="name"/> is a directive name.
    /// </summary>
    /// <param name="name">The name to check.</param>
    public bool IsDirective(string name) => _directiveNames.Contains(name) || _handlers.ContainsKey(name);

    /// <summary>
    /// Processes the given directive.
    /// </summary>
    /// <param name="name">The directive name.</param>
    /// <param name="operand">The directive operand.</param>
    /// <param name="line">The source line number.</param>
    public void Process(string name, string operand, int line)
    {
        // The handler table is checked first, so a name in both tables is always executed, and any
        // casing of a listed spelling matches.
        if (_handlers.TryGetValue(name, out Action<string, int>? handler))
        {
            handler(operand, line);
            return;
        }

        // Names listed as known but without a handler, such as DS.W, DS.L or ENDREP, only draw a
        // warning and emit nothing, so assembly goes on.
        if (_directiveNames.Contains(name))
        {
            _assembler.ReportWarning(ErrorCode.UnknownDirective, "Directive " + name + " not yet implemented", line);
            return;
        }

        // A name in neither table is an error.
        _assembler.ReportError(ErrorCode.UnknownDirective, "Unknown directive: " + name, line);
    }

    /// <summary>
    /// Sets the program counter and the virtual flag. Two operand forms carry the virtual keyword:
    /// after a quoted string, as in .org $a000, "x" virtual, or directly after the address, as in
    /// .org $c000 virtual. SetVirtualMode runs even when the address is unresolved, so every ORG
    /// with an operand turns virtual mode on or off.
    /// </summary>
    private void ProcessOrg(string operand, int line)
    {
        // A blank operand returns before SetVirtualMode, so the current virtual mode is kept.
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "ORG requires an address", line);
            return;
        }

        string exprStr = operand;
        bool enterVirtual = false;

        // ca65 syntax may include a trailing string: `.org $a000, "object code"`
        // Also supports: `.org $a000 virtual` (virtual without comma)
        int quotePos = operand.IndexOf('"');
        // The address expression is everything before the first double quote, and only the text
        // after the closing quote is searched for the whole word virtual, so a quoted string that
        // contains virtual does not count.
        if (quotePos >= 0)
        {
            exprStr = operand[..quotePos];
            int closingQuote = operand.IndexOf('"', quotePos + 1);
            // With no closing quote the tail is empty, so virtual mode is turned off.
            string tail = closingQuote >= 0 ? operand[(closingQuote + 1)..] : "";
            enterVirtual = System.Text.RegularExpressions.Regex.IsMatch(
                tail, @"\bvirtual\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        else
        {
            // `.org $a000 virtual` — check for virtual keyword after address
            var virtMatch = System.Text.RegularExpressions.Regex.Match(
                operand, @"^(.*?)\s+virtual\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The lazy group leaves the address in group 1, so "$c000 virtual" captures "$c000".
            // An operand of just "virtual" has no whitespace before the keyword, so the regex does
            // not match and the whole text is evaluated as the address.
            if (virtMatch.Success)
            {
                exprStr = virtMatch.Groups[1].Value;
                enterVirtual = true;
            }
        }

        // An unresolved address leaves PC unchanged; the virtual flag is still applied below.
        long? addr = EvaluateExpression(exprStr);
        if (addr.HasValue)
        {
            // The backward-origin warning is raised on every pass, as each pass starts with no
            // diagnostics, and never for a virtual origin. Virtual blocks may legitimately overlap
            // code that was already placed.
            if (addr.Value < _assembler.PC && !enterVirtual)
                _assembler.ReportWarning(ErrorCode.OriginReversed,
                    $"Origin moved backwards from ${_assembler.PC:X4} to ${addr.Value:X4}", line);
            // Any limit set by SPRITEALIGN and the like is cleared whenever a resolved ORG moves
            // the PC.
            _assembler.PC = (int)addr.Value;
            _assembler.ClearAlignLimit();
        }

        _assembler.SetVirtualMode(enterVirtual);
    }

    /// <summary>
    /// Emits one byte per value and one per character of a double-quoted string. Characters are
    /// cast to byte with no PETSCII or CMAP conversion, so only their low eight bits survive.
    /// Single-quoted items are not treated as strings here and go to the expression evaluator.
    /// </summary>
    private void ProcessByte(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, ".BYTE requires values", line);
            return;
        }

        // Items are emitted in order: "AB",$0D,0 gives 41 42 0D 00.
        var parts = SplitOperands(operand);
        foreach (var part in parts)
        {
            var trimmed = part.Trim();

            // Check for string - emit each character
            if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
            {
                var s = ParseString(trimmed);
                foreach (char c in s)
                {
                    _assembler.Emit((byte)c);
                }
            }
            else
            {
                // Single value
                var val = EvaluateExpression(trimmed);
                if (val.HasValue)
                {
                    // The range -128..255 accepts both signed and unsigned bytes, so -1 is emitted
                    // as $FF with no warning, while $1FF warns and emits $FF.
                    if (val.Value is > 255 or < -128)
                        _assembler.ReportWarning(ErrorCode.ValueOutOfRange, $"Value ${val.Value:X} truncated to byte", line);
                    _assembler.Emit((byte)(val.Value & 0xFF));
                }
                else
                {
                    // An unresolved value still takes one byte, so the emitted size, and every
                    // address after it, is the same whether or not a forward reference has
                    // resolved in this pass.
                    _assembler.Emit(0);
                }
            }
        }
    }

    /// <summary>
    /// Emits each value as a little-endian 16-bit word with no range warning: $1234 gives 34 12, -1
    /// gives FF FF, and $12345 keeps only 45 23.
    /// </summary>
    private void ProcessWord(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, ".WORD requires values", line);
            return;
        }

        var parts = SplitOperands(operand);
        foreach (var part in parts)
        {
            var val = EvaluateExpression(part.Trim());
            if (val.HasValue)
            {
                _assembler.Emit((byte)(val.Value & 0xFF));
                _assembler.Emit((byte)((val.Value >> 8) & 0xFF));
            }
            else
            {
                // Two zero bytes keep the word's size fixed while its value is unresolved.
                _assembler.Emit(0);
                _assembler.Emit(0);
            }
        }
    }

    /// <summary>
    /// Emits three-byte little-endian values, also used for ACME !24: $123456 gives 56 34 12, and
    /// higher bits are dropped with no warning.
    /// </summary>
    private void ProcessLong(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, ".LONG requires values", line);
            return;
        }

        var parts = SplitOperands(operand);
        foreach (var part in parts)
        {
            var val = EvaluateExpression(part.Trim());
            if (val.HasValue)
            {
                _assembler.Emit((byte)(val.Value & 0xFF));
                _assembler.Emit((byte)((val.Value >> 8) & 0xFF));
                _assembler.Emit((byte)((val.Value >> 16) & 0xFF));
            }
            else
            {
                _assembler.Emit(0);
                _assembler.Emit(0);
                _assembler.Emit(0);
            }
        }
    }

    /// <summary>
    /// Reserves count bytes by emitting the fill byte, which is Options.FillByte unless a second
    /// operand gives one: DS 4, $EA emits EA four times. A count that is unresolved, zero or
    /// negative emits nothing, and items after the second are ignored.
    /// </summary>
    private void ProcessDs(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "DS requires a count", line);
            return;
        }

        // Handle optional fill byte: DS count, fillbyte
        var operands = SplitOperands(operand).ToList();
        // SplitOperands returns at least one item for non-blank text, so index 0 exists after the
        // blank check above.
        var countExpr = operands[0].Trim();
        byte fillByte = _assembler.Options.FillByte;

        if (operands.Count > 1)
        {
            // An unresolved fill value falls back to the default fill byte with no report, and
            // only the low byte of a resolved one is used, so $1FF fills with $FF.
            var fillVal = EvaluateExpression(operands[1].Trim());
            if (fillVal.HasValue)
            {
                fillByte = (byte)(fillVal.Value & 0xFF);
            }
        }

        var count = EvaluateExpression(countExpr);
        if (count.HasValue && count.Value > 0)
        {
            for (int i = 0; i < count.Value; i++)
            {
                _assembler.Emit(fillByte);
            }
        }
    }

    private void ProcessFill(string operand, int line)
    {
        // FILL is an alias for DS
        ProcessDs(operand, line);
    }

    /// <summary>
    /// Emits a byte pattern count times, with the data given inline rather than in a block. The
    /// first operand is the count and each later one adds to the pattern: REPT 3, $1234, 7 builds
    /// 34 12 07 and emits it three times, nine bytes in all. An unresolved or non-positive count
    /// emits nothing and reports nothing.
    /// </summary>
    private void ProcessRepeat(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "REPEAT requires a count and values", line);
            return;
        }

        var operands = SplitOperands(operand).ToList();
        if (operands.Count < 2)
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "REPEAT requires a count and at least one value", line);
            return;
        }

        var countExpr = operands[0].Trim();
        var count = EvaluateExpression(countExpr);
        if (!count.HasValue || count.Value <= 0)
        {
            return;
        }

        // Build the byte pattern from the remaining values
        var bytes = new List<byte>();
        for (int i = 1; i < operands.Count; i++)
        {
            var trimmed = operands[i].Trim();
            // Double-quoted items add their characters as raw low bytes, as in ProcessByte.
            if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
            {
                var s = ParseString(trimmed);
                foreach (char c in s)
                {
                    bytes.Add((byte)c);
                }
            }
            else
            {
                var val = EvaluateExpression(trimmed);
                // Values outside -128..255 widen to a little-endian word, so the pattern length
                // depends on each value; bits above 16 are dropped with no warning.
                if (val.HasValue)
                {
                    // If value > 255, treat as word (little-endian)
                    if (val.Value > 255 || val.Value < -128)
                    {
                        bytes.Add((byte)(val.Value & 0xFF));
                        bytes.Add((byte)((val.Value >> 8) & 0xFF));
                    }
                    else
                    {
                        bytes.Add((byte)(val.Value & 0xFF));
                    }
                }
                else
                {
                    // An unresolved item adds one zero byte, whatever size it would take once
                    // resolved.
                    bytes.Add(0);
                }
            }
        }

        // Repeat the pattern
        for (int i = 0; i < count.Value; i++)
        {
            foreach (byte b in bytes)
            {
                _assembler.Emit(b);
            }
        }
    }

    /// <summary>
    /// Pads with the fill byte up to the next multiple of the alignment, which defaults to 2 and
    /// stays 2 when the operand is unresolved, zero or negative. Example: PC $0803 with alignment
    /// 256 gives remainder 3 and 253 padding bytes, so output resumes at $0900.
    /// </summary>
    private void ProcessAlign(string operand, int line)
    {
        int alignment = 2;

        if (!string.IsNullOrWhiteSpace(operand))
        {
            var alignVal = EvaluateExpression(operand.Trim());
            if (alignVal.HasValue && alignVal.Value > 0)
            {
                alignment = (int)alignVal.Value;
            }
        }

        // The remainder test works for any positive alignment, not only powers of two: PC 10 with
        // alignment 3 pads 2 bytes to reach 12.
        int remainder = _assembler.PC % alignment;
        if (remainder != 0)
        {
            // The align limit is cleared only when padding is emitted; an already aligned PC
            // leaves it in place.
            _assembler.ClearAlignLimit();
            int padding = alignment - remainder;
            for (int i = 0; i < padding; i++)
            {
                _assembler.Emit(_assembler.Options.FillByte);
            }
        }
    }

    /// <summary>
    /// Strings go through EncodeStringChar with PETSCII conversion, unless a CMAP table is active.
    /// </summary>
    private void ProcessText(string operand, int line)
    {
        // .TEXT - PETSCII
        EmitString(operand, line, "TEXT", toPetscii: true);
    }

    /// <summary>
    /// Strings are emitted as their character codes, unless a CMAP table is active.
    /// </summary>
    private void ProcessAscii(string operand, int line)
    {
        // .ASCII - raw bytes
        EmitString(operand, line, "ASCII", toPetscii: false);
    }

    /// <summary>
    /// Emits a string or byte-list directive. When <paramref name="xorKey"/> is non-zero each
    /// emitted byte is XOR'd with the key.
    /// </summary>
    private void EmitString(string operand, int line, string directiveName, bool toPetscii, byte xorKey = 0)
    {
        // For the X variants this check sees the text after the key, so "$55," with nothing after
        // the comma fails here rather than in SplitKey.
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, $"{directiveName} requires a string", line);
            return;
        }

        // Each item of the list is a string, converted as the directive converts strings, or a
        // value, emitted as a byte: "AB",0 gives the two characters, then a zero.
        foreach (var part in SplitOperands(operand))
        {
            string trimmed = part.Trim();

            // Only double quotes mark a string here. The XOR is applied after CMAP or PETSCII
            // conversion, so .xtext $80, "A" emits $C1 ^ $80 = $41.
            if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
            {
                string str = ParseString(trimmed);
                foreach (char c in str)
                    _assembler.Emit((byte)(EncodeStringChar(c, toPetscii) ^ xorKey));
                continue;
            }

            // Non-string item (value, macro arg, etc.) — delegate to ProcessByte with transform.
            if (xorKey != 0)
            {
                // With a key, plain values are XOR'd too, but get no range warning.
                EmitTransformedByteList(trimmed, line, highBit: false, xorKey);
                continue;
            }

            // Without a key, ProcessByte handles the value, keeping its range warning and its zero
            // placeholder.
            ProcessByte(trimmed, line);
        }
    }

    /// <summary>
    /// A CMAP table replaces both conversions, so the PETSCII flag is ignored while one is set. The
    /// character is indexed by its low byte, so a char above $FF uses the entry for its low eight
    /// bits.
    /// </summary>
    private byte EncodeStringChar(char c, bool toPetscii)
    {
        // Respect active CMAP table
        byte[]? map = _assembler.Options.CharacterMap;
        if (map != null) return map[(byte)c];
        return toPetscii ? CharToPetscii(c) : (byte)c;
    }

    private void ProcessScreenText(string operand, int line)
    {
        EmitScreenText(operand, line, "SCREEN");
    }

    /// <summary>
    /// Same codes as SCREEN with bit 7 set: "A" gives $01 | $80 = $81.
    /// </summary>
    private void ProcessReverseScreenText(string operand, int line)
    {
        EmitScreenText(operand, line, "RSCREEN", highBit: true);
    }

    /// <summary>
    /// Characters 32..127 go through PETSCII first: "a" becomes $41, then screen code $01; "A"
    /// becomes $C1, then $41.
    /// </summary>
    private void ProcessPetsciiScreenText(string operand, int line)
    {
        EmitScreenText(operand, line, "PSCREEN", petscii: true);
    }

    /// <summary>
    /// Emits screen codes. When <paramref name="xorKey"/> is non-zero each byte is also XOR'd
    /// with the key.
    /// </summary>
    private void EmitScreenText(
        string operand, int line, string directiveName,
        bool highBit = false, bool petscii = false, byte xorKey = 0)
    {
        // As in EmitString, the X variants reach this check with the text after the key.
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, $"{directiveName} requires a string", line);
            return;
        }

        // Each item of the list is a string or a value, as in EmitString.
        foreach (var part in SplitOperands(operand))
        {
            string trimmed = part.Trim();

            // Screen text ignores any CMAP table. In PETSCII mode, characters outside 32..127,
            // such as those from {name} or {$XX} escapes, pass unchanged; in plain mode they go
            // through AsciiToScreenCode.
            if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
            {
                string str = ParseString(trimmed);
                foreach (char ch in str)
                {
                    byte value = (byte)ch;
                    byte raw = petscii
                        ? (value >= 32 && value <= 127 ? PetsciiToScreenCode(CharToPetscii((char)value)) : value)
                        : AsciiToScreenCode(value);
                    // The reverse bit is set before the XOR, so with key $80 a reversed $81 comes
                    // out as $01.
                    if (highBit) raw |= 0x80;
                    _assembler.Emit((byte)(raw ^ xorKey));
                }
                continue;
            }

            // A plain value without reverse or XOR is sent to ProcessByte unchanged, keeping its range
            // warning.
            if (highBit || xorKey != 0)
            {
                // For reversed or XOR'd text, plain values get the same bit 7 and XOR treatment as
                // characters, but they are never converted to screen codes, in any mode.
                EmitTransformedByteList(trimmed, line, highBit, xorKey);
                continue;
            }

            ProcessByte(trimmed, line);
        }
    }

    /// <summary>
    /// Evaluates a comma-separated operand list and emits each value with optional
    /// high-bit OR and/or XOR transforms. Used for non-string (macro arg, etc.) operands.
    /// </summary>
    private void EmitTransformedByteList(string operand, int line, bool highBit, byte xorKey)
    {
        // Each value gives one byte: its low eight bits or zero if unresolved, then bit 7 if
        // reversed, then the XOR. Example with highBit and key $FF: value 1 becomes $81, then $7E.
        foreach (var part in SplitOperands(operand ?? string.Empty))
        {
            var val = EvaluateExpression(part.Trim());
            byte b = val.HasValue ? (byte)(val.Value & 0xFF) : (byte)0;
            if (highBit) b |= 0x80;
            _assembler.Emit((byte)(b ^ xorKey));
        }
    }

    /// <summary>
    /// Parses the <c>"key, &quot;text&quot;"</c> operand form used by XTEXT/XASCII/etc.
    /// Returns the XOR key (0 on parse error) and the text operand (null on parse error).
    /// </summary>
    private (byte key, string? text) SplitKey(string operand, int line, string directiveName)
    {
        // Only the key is evaluated here; the text is returned trimmed but with its quotes, for
        // EmitString or EmitScreenText to split and parse. A null text tells the X handlers to
        // stop, because an error has already been reported.
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, $"{directiveName} requires a key and text", line);
            return (0, null);
        }

        // Find the first comma outside of a quoted string. The key is everything before it.
        int commaIndex = -1;
        bool inQuote = false;
        // A backslash skips the next character inside or outside quotes, so an escaped quote does
        // not toggle quoting. For $55, "A,B" the first comma is at index 3, giving key $55 and
        // text "A,B".
        for (int i = 0; i < operand.Length; i++)
        {
            char c = operand[i];
            if (c == '\\' && i + 1 < operand.Length) { i++; continue; }
            if (c == '"') { inQuote = !inQuote; continue; }
            if (c == ',' && !inQuote) { commaIndex = i; break; }
        }

        if (commaIndex < 0)
        {
            _assembler.ReportError(ErrorCode.MissingOperand,
                $"{directiveName} requires a key followed by a comma and text", line);
            return (0, null);
        }

        string keyExpr = operand[..commaIndex].Trim();
        string textExpr = operand[(commaIndex + 1)..].Trim();

        // An unresolved key is an error here, while unresolved data values elsewhere fall back to
        // zero.
        long? key = EvaluateExpression(keyExpr);
        if (!key.HasValue)
        {
            _assembler.ReportError(ErrorCode.SyntaxError,
                $"{directiveName}: cannot evaluate XOR key", line);
            return (0, null);
        }

        // Only the low byte is kept, so $1AA gives key $AA. A key of 0 makes the XOR a no-op and
        // sends plain values down the same path as the non-X directive.
        return ((byte)(key.Value & 0xFF), textExpr);
    }

    /// <summary>
    /// Each X handler parses the key first and returns if SplitKey fails; the remaining text then
    /// goes to the same emitter as its plain counterpart.
    /// </summary>
    private void ProcessXText(string operand, int line)
    {
        var (key, text) = SplitKey(operand, line, "XTEXT");
        if (text is null) return;
        EmitString(text, line, "XTEXT", toPetscii: true, xorKey: key);
    }

    private void ProcessXAscii(string operand, int line)
    {
        var (key, text) = SplitKey(operand, line, "XASCII");
        if (text is null) return;
        EmitString(text, line, "XASCII", toPetscii: false, xorKey: key);
    }

    private void ProcessXScreenText(string operand, int line)
    {
        var (key, text) = SplitKey(operand, line, "XSCREEN");
        if (text is null) return;
        EmitScreenText(text, line, "XSCREEN", xorKey: key);
    }

    private void ProcessXReverseScreenText(string operand, int line)
    {
        var (key, text) = SplitKey(operand, line, "XRSCREEN");
        if (text is null) return;
        EmitScreenText(text, line, "XRSCREEN", highBit: true, xorKey: key);
    }

    private void ProcessXPetsciiScreenText(string operand, int line)
    {
        var (key, text) = SplitKey(operand, line, "XPSCREEN");
        if (text is null) return;
        EmitScreenText(text, line, "XPSCREEN", petscii: true, xorKey: key);
    }

    /// <summary>
    /// Convert ASCII character code to C64 screen code.
    /// </summary>
    private static byte AsciiToScreenCode(byte ascii) => ascii switch
    {
        >= 64 and <= 95 => (byte)(ascii - 64),    // @A-Z_ -> 0-26
        >= 96 and <= 127 => (byte)(ascii - 96),   // `a-z~DEL
        >= 32 and <= 63 => ascii,                   // space-?
        _ => ascii
    };

    /// <summary>
    /// Convert PETSCII character code to C64 screen code.
    /// </summary>
    private static byte PetsciiToScreenCode(byte petscii) => petscii switch
    {
        >= 0x00 and <= 0x1F => (byte)(petscii + 128),  // Control chars -> reversed
        >= 0x20 and <= 0x3F => petscii,                  // space-?
        >= 0x40 and <= 0x5F => (byte)(petscii - 64),     // @A-Z_
        >= 0x60 and <= 0x7F => (byte)(petscii - 32),     // `a-z{pipe}~DEL
        >= 0x80 and <= 0x9F => (byte)(petscii + 64),
        >= 0xA0 and <= 0xBF => (byte)(petscii - 64),     // a-z / reversed@-?
        0xFF => 0x5E,                                     // PI
        _ => (byte)(petscii - 128)                        // Reverse video A-Z etc.
    };

    private void ProcessSysLine(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "SYSLINE requires line number and address", line);
            return;
        }

        // Parse two values: line number and address
        var parts = SplitOperands(operand).ToList();
        // Exactly two items are required; a third is an error rather than being ignored.
        if (parts.Count != 2)
        {
            _assembler.ReportError(ErrorCode.MissingOperand,
                "SYSLINE requires exactly two parameters: line number and address", line);
            return;
        }

        long? lineNumber = EvaluateExpression(parts[0].Trim());
        long? address = EvaluateExpression(parts[1].Trim());

        if (!lineNumber.HasValue)
        {
            _assembler.ReportError(ErrorCode.SyntaxError, "SYSLINE: cannot evaluate line number", line);
            return;
        }
        if (!address.HasValue)
        {
            _assembler.ReportError(ErrorCode.SyntaxError, "SYSLINE: cannot evaluate address", line);
            return;
        }

        // Generate BASIC line: <line> SYS <address>
        // Format: [next_line_ptr] [line_lo] [line_hi] 158 ' ' [digits] 0
        string addressStr = address.Value.ToString();
        // The link is computed from the PC before any byte is emitted, so it points into the block
        // being written.
        int startAddr = _assembler.PC;
        // The 6 counts the two-byte link, the two-byte line number, the byte 158 and the space;
        // the +1 below adds the terminator.
        int lineLength = 6 + addressStr.Length;
        int nextLinePtr = startAddr + lineLength + 1; // BASIC pointer = byte after null terminator

        _assembler.Emit((byte)(nextLinePtr & 0xFF));
        _assembler.Emit((byte)((nextLinePtr >> 8) & 0xFF));
        // The line number is stored little-endian, so values above 65535 lose their upper bits. A
        // negative address prints with a minus sign among the digits.
        _assembler.Emit((byte)(lineNumber.Value & 0xFF));
        _assembler.Emit((byte)((lineNumber.Value >> 8) & 0xFF));
        _assembler.Emit(158);
        _assembler.Emit(32);
        foreach (char c in addressStr)
        {
            _assembler.Emit((byte)c);
        }
        _assembler.Emit(0); // end of line
        _assembler.Emit(0); // end of program
        _assembler.Emit(0); // padding
    }

    /// <summary>
    /// Emits count bytes of a cosine wave between min and max, starting at max for i = 0. Each byte
    /// is center + amplitude * cos(2π * phases * i / count), truncated toward zero and clamped into
    /// range. Example: min 0, max 255, count 4 and phases 1 give amplitude and center 127.5 and the
    /// bytes FF 7F 00 7F.
    /// </summary>
    private void ProcessBounce(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "BOUNCE requires parameters", line);
            return;
        }

        var parts = SplitOperands(operand);
        // At least five items are needed, and any after the fifth are ignored.
        if (parts.Count() < 5)
        {
            _assembler.ReportError(ErrorCode.MissingOperand,
                "BOUNCE requires at least: preset, count, min, max, phases", line);
            return;
        }

        var partsList = parts.ToList();

        // Evaluate expressions - fall back to defaults if unable to evaluate
        long presetVal = EvaluateExpression(partsList[0].Trim()) ?? 1;
        // A count of zero or less emits nothing, so the division below is never reached with count
        // 0.
        var countVal = (int)(EvaluateExpression(partsList[1].Trim()) ?? 256);
        var minVal = (int)(EvaluateExpression(partsList[2].Trim()) ?? 0);
        var maxVal = (int)(EvaluateExpression(partsList[3].Trim()) ?? 255);
        var numPhases = (int)(EvaluateExpression(partsList[4].Trim()) ?? 1);

        double amplitude = (maxVal - minVal) / 2.0;
        double center = minVal + amplitude;

        for (int i = 0; i < countVal; i++)
        {
            double angle = (i / (double)countVal) * Math.PI * 2 * numPhases;
            int value = (int)(center + amplitude * Math.Cos(angle));
            // Math.Clamp throws when minVal is above maxVal, so min must not exceed max whenever
            // count is positive.
            value = Math.Clamp(value, minVal, maxVal);
            _assembler.Emit((byte)(value & 0xFF));
        }
    }

    /// <summary>
    /// Assigns the operand's value to the label waiting in PendingEquLabel, if there is one.
    /// Without a pending label the operand is still evaluated, so a malformed expression is
    /// reported, but nothing is defined.
    /// </summary>
    private void ProcessEqu(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "EQU requires a value", line);
            return;
        }

        var val = EvaluateExpression(operand);
        if (_assembler.PendingEquLabel is not null)
        {
            if (val.HasValue)
                _assembler.DefineConstant(_assembler.PendingEquLabel, val.Value, line);
            else
                // Operand unresolvable in this pass (forward reference): mark an existing
                // symbol of that name as Unknown.
                _assembler.Symbols.Lookup(_assembler.PendingEquLabel)?.MarkUnknown();
            // The pending label is consumed whether or not the value resolved, so it is not picked
            // up by a later MACRO or STRUCT, which also read it.
            _assembler.PendingEquLabel = null;
        }
    }

    // SET — alias for EQU
    private void ProcessSet(string operand, int line) => ProcessEqu(operand, line);

    // CONST — non-reassignable named constant (error on duplicate definition)
    private void ProcessConst(string operand, int line) => ProcessNamedAssign(operand, line, allowRedef: false);

    // VAR — reassignable named variable (value can change within the same pass)
    private void ProcessVar(string operand, int line) => ProcessNamedAssign(operand, line, allowRedef: true);

    /// <summary>
    /// Handles name = value for CONST, LABEL, VAR, EVAL and ACME !SET, and allowRedef marks the
    /// reassignable forms. Steps run in a fixed order: list mutation, a split at the first '=',
    /// rewriting of indexed names, list assignment, the CONST redefinition check, then evaluation.
    /// </summary>
    private void ProcessNamedAssign(string operand, int line, bool allowRedef)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "expected 'name = value'", line);
            return;
        }

        // `b00 += 1` / `b00 -= 2` — in-place list element mutation.
        if (_assembler.TryListMutate(operand))
            return;

        // Parse <name> = <expression>
        int eqPos = operand.IndexOf('=');
        // eqPos of 0 means nothing stands before the '=', so "= 5" is rejected along with text
        // that has no '=' at all.
        if (eqPos <= 0)
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "expected 'name = value', got '" + operand + "'", line);
            return;
        }
        // An indexed name t[1] is stored as t.1, the name a read of t[1] looks up.
        string name = _assembler.ResolveIndexedRefs(operand[..eqPos].Trim());
        // Everything after the first '=' is the expression, so x = a = b evaluates "a = b".
        string expr = operand[(eqPos + 1)..].Trim();
        if (name.Length == 0 || expr.Length == 0)
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "expected 'name = value', got '" + operand + "'", line);
            return;
        }

        // `b00[i] = v`, `b00 = [1,2,3]` and growing-list appends are list mutations too.
        if (_assembler.TryListAssign(name, expr))
            return;

        // Check for CONST redefinition
        if (!allowRedef)
        {
            // Only a resolved Constant at a different file or line is a redefinition; unknown
            // symbols and symbols of other types pass this check, and the same line in the same
            // file is allowed again on a later pass.
            var existing = _assembler.Symbols.Lookup(name);
            // A resolved constant of the same name defined at another site is a redefinition; the
            // same site is this line again on a later pass.
            if (existing is not null && !existing.IsUnknown && existing.Type == SymbolType.Constant &&
                (existing.DefinedInFile != _assembler.CurrentFile || existing.DefinedAtLine != line))
            {
                _assembler.ReportError(ErrorCode.LabelRedefined, "Constant already defined: " + name, line);
                return;
            }
        }

        // On success the constant is defined with the mutable flag set for the VAR-style forms.
        long? val = EvaluateExpression(expr);
        if (val.HasValue)
            _assembler.DefineConstant(name, val.Value, line, mutable: allowRedef);
        else if (_assembler.Symbols.Lookup(name) is { } existingSym)
            // Operand is a forward reference: mark the symbol Unknown rather than
            // overwriting its value.
            existingSym.MarkUnknown();
        else
            // First definition and the operand is unresolvable right now: define as Unknown.
            _assembler.Symbols.Define(name, SymbolType.Constant, 0, SymbolFlags.Unknown, _assembler.CurrentFile, line);
    }

    /// <summary>
    /// Only prints the operand when Verbose is on; no CPU setting changes, so any CPU name is
    /// accepted.
    /// </summary>
    private void ProcessProcessor(string operand, int line)
    {
        // Report the CPU target
        if (_assembler.Options.Verbose)
            Console.WriteLine($"Processor: {operand}");
    }

    /// <summary>
    /// Strips one layer of double quotes, single quotes or angle brackets, then asks the assembler
    /// to resolve and include the file. Text after the closing delimiter is ignored, so "a.s" extra
    /// includes a.s; without a delimiter the whole trimmed operand is the path.
    /// </summary>
    private void ProcessInclude(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "INCLUDE requires a filename", line);
            return;
        }

        string filename = operand.Trim();
        string? path;

        // Strip quotes or angle brackets around the file name
        if (filename.StartsWith('"') || filename.StartsWith('\''))
        {
            char quote = filename[0];
            int endQuote = filename.IndexOf(quote, 1);
            if (endQuote < 0)
            {
                _assembler.ReportError(ErrorCode.SyntaxError, "Unterminated string in INCLUDE", line);
                return;
            }
            // Empty quotes give an empty path, which is passed to ResolveIncludePath like any
            // other.
            path = filename.Substring(1, endQuote - 1);
        }
        else if (filename.StartsWith('<'))
        {
            // <file> syntax
            int endBracket = filename.IndexOf('>');
            if (endBracket < 0)
            {
                _assembler.ReportError(ErrorCode.SyntaxError, "Unterminated <> in INCLUDE", line);
                return;
            }
            path = filename.Substring(1, endBracket - 1);
        }
        else
        {
            path = filename;
        }

        // A null result from ResolveIncludePath is reported as file-not-found here; everything
        // after that is left to IncludeFile.
        var resolved = _assembler.ResolveIncludePath(path);
        if (resolved == null)
        {
            _assembler.ReportError(ErrorCode.FileNotFound, $"Include file not found: {path}", line);
            return;
        }

        _assembler.IncludeFile(resolved, line);
    }

    /// <summary>
    /// Removes any run of quote characters of either kind from both ends, so "lib" and 'lib' both
    /// add lib. The path is passed on as given, without checking that it exists.
    /// </summary>
    private void ProcessIncdir(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "INCDIR requires a directory path", line);
            return;
        }
        string dir = operand.Trim().Trim('"', '\'');
        _assembler.AddIncludePath(dir);
    }

    /// <summary>
    /// Parses variable = start, count [, step] and passes the bounds to BeginForLoop, which runs
    /// the loop. Start and count must resolve, while an unresolved step stays 1 with no report.
    /// Example: .for i = 0, 256 gives start 0, end 256, step 1, ascending.
    /// </summary>
    private void ProcessFor(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand,
                ".for requires: variable = start, count [, step]  (e.g. .for i = 0, 256)", line);
            return;
        }

        // First `=` separates the variable name from the loop spec.
        int eq = operand.IndexOf('=');
        if (eq < 0)
        {
            _assembler.ReportError(ErrorCode.SyntaxError,
                $".for: expected '=' after variable name, got: {operand.Trim()}\n  Syntax: .for variable = start, count [, step]", line);
            return;
        }

        string varName = operand[..eq].Trim();
        if (string.IsNullOrWhiteSpace(varName))
        {
            _assembler.ReportError(ErrorCode.SyntaxError,
                ".for: missing variable name before '='", line);
            return;
        }

        string spec = operand[(eq + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(spec))
        {
            _assembler.ReportError(ErrorCode.MissingOperand,
                $".for {varName}: missing start value and count after '='", line);
            return;
        }

        // Items after the third are ignored.
        var specParts = SplitOperands(spec).ToList();
        if (specParts.Count < 2)
        {
            _assembler.ReportError(ErrorCode.MissingOperand,
                $".for {varName}: expected start, count — got only '{spec.Trim()}'\n" +
                $"  Syntax: .for variable = start, count [, step]", line);
            return;
        }

        long? start = EvaluateExpression(specParts[0].Trim());
        long? count = EvaluateExpression(specParts[1].Trim());

        if (!start.HasValue)
        {
            _assembler.ReportError(ErrorCode.SyntaxError,
                $".for {varName}: cannot evaluate start value '{specParts[0].Trim()}'", line);
            return;
        }
        if (!count.HasValue)
        {
            _assembler.ReportError(ErrorCode.SyntaxError,
                $".for {varName}: cannot evaluate count '{specParts[1].Trim()}'", line);
            return;
        }

        long loopStart = start.Value;
        long numIter = count.Value;
        long step = 1L;
        if (specParts.Count >= 3)
        {
            long? stepVal = EvaluateExpression(specParts[2].Trim());
            if (stepVal.HasValue) step = stepVal.Value;
        }

        // End value passed to the loop: count steps past the start, so count is the number of
        // iterations in either direction (5, 3, -1 gives 5, 4, 3 and ends at 2).
        bool ascending;
        long endValue;
        // Both branches compute the end the same way; only the direction flag depends on the
        // step's sign. A step of 0 counts as descending with the end equal to the start.
        if (step > 0)
        {
            ascending = true;
            endValue = loopStart + numIter * step;
        }
        else
        {
            ascending = false;
            endValue = loopStart + numIter * step;
        }

        _assembler.BeginForLoop(varName, loopStart, endValue, step, ascending, line);
    }

    /// <summary>
    /// Turns on cycle counting and ignores the operand; ENDCYCLES reads the total.
    /// </summary>
    private void ProcessCycles(string operand, int line)
    {
        _assembler.SetCycleCounting(true);
    }

    /// <summary>
    /// Compares the block's cycle total with the raster budget only when a budget is set and
    /// counting is on, then always turns counting off. Example: 70 cycles against a budget of 63
    /// warns with 7 over.
    /// </summary>
    private void ProcessEndCycles(string operand, int line)
    {
        // Raster budget warning
        if (_assembler.RasterBudget.HasValue && _assembler.CycleCountingActive)
        {
            int total = _assembler.CycleBlockTotal;
            int budget = _assembler.RasterBudget.Value;
            if (total > budget)
                _assembler.ReportWarning(ErrorCode.ValueOutOfRange,
                    $"Cycle block exceeds raster budget: {total} cycles used, {budget} available ({total - budget} over)", line);
        }
        _assembler.SetCycleCounting(false);
    }

    /// <summary>
    /// Queues a VICE break command for an address, with an optional comment after ';'. A blank or
    /// comment-only operand, or an unresolved expression, uses the current PC with no report.
    /// Example: .break loop ; frame, with loop at $C010, queues "break $C010" with the comment
    /// frame.
    /// </summary>
    private void ProcessBreak(string operand, int line)
    {
        int addr;
        string? comment = null;

        if (string.IsNullOrWhiteSpace(operand))
        {
            addr = _assembler.PC;
        }
        else
        {
            // Extract inline comment: everything after ';' is the comment
            int semi = operand.IndexOf(';');
            if (semi >= 0)
            {
                comment = operand[(semi + 1)..].Trim();
                operand = operand[..semi].Trim();
            }

            if (string.IsNullOrWhiteSpace(operand))
                addr = _assembler.PC;
            else
            {
                var val = EvaluateExpression(operand);
                addr = val.HasValue ? (int)val.Value : _assembler.PC;
            }
        }

        // X4 pads to at least four hex digits, so address $10 is written as $0010.
        _assembler.AddViceCommand($"break ${addr:X4}", addr, comment);
    }

    private void ProcessWatch(string operand, int line) => ProcessWatchTyped("store", operand, line);

    /// <summary>
    /// Unlike BREAK, an unresolved address is an error here rather than falling back to the PC;
    /// plain WATCH uses the store type.
    /// </summary>
    private void ProcessWatchTyped(string watchType, string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, ".watch requires an address", line);
            return;
        }
        var val = EvaluateExpression(operand.Trim());
        if (val.HasValue)
        {
            int addr = (int)val.Value;
            _assembler.AddViceCommand($"watch {watchType} ${addr:X4}", addr);
        }
        else
        {
            _assembler.ReportError(ErrorCode.SyntaxError, ".watch: cannot evaluate address", line);
        }
    }

    /// <summary>
    /// A blank operand clears the bank setting by passing null; an unresolved value leaves the
    /// current setting unchanged with no report.
    /// </summary>
    private void ProcessBank(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.SetBankConfig(null);
            return;
        }
        var val = EvaluateExpression(operand.Trim());
        if (val.HasValue)
            _assembler.SetBankConfig((int)val.Value);
    }

    /// <summary>
    /// Follows the BANK pattern: blank clears the budget and an unresolved value leaves it as it
    /// was. ENDCYCLES reads the budget.
    /// </summary>
    private void ProcessRasterBudget(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.SetRasterBudget(null);
            return;
        }
        var val = EvaluateExpression(operand);
        if (val.HasValue)
            _assembler.SetRasterBudget((int)val.Value);
    }

    /// <summary>
    /// Emits the bytes of a file, optionally from an offset and for a length. Only the quoted form
    /// reads offset and length; for an unquoted operand, quotes are trimmed from both ends and the
    /// rest is the filename.
    /// </summary>
    private void ProcessIncbin(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "INCBIN requires a filename", line);
            return;
        }

        // INCBIN supports optional offset and length parameters:
        // INCBIN "file.bin"
        // INCBIN "file.bin", offset
        // INCBIN "file.bin", offset, length
        string filename = operand.Trim();
        int offset = 0;
        int length = -1;

        // Parse filename and optional offset/length
        if (filename.StartsWith('"') || filename.StartsWith('\''))
        {
            char quote = filename[0];
            int endQuote = filename.IndexOf(quote, 1);
            if (endQuote < 0)
            {
                _assembler.ReportError(ErrorCode.SyntaxError, "Unterminated string in INCBIN", line);
                return;
            }
            string rest = filename[(endQuote + 1)..].Trim();
            filename = filename.Substring(1, endQuote - 1);

            // Check for offset and length parameters
            if (rest.StartsWith(','))
            {
                // Offset and length are split on plain commas, and an empty first item keeps
                // offset 0 while the length is still read: "f.bin",,16 gives offset 0 and length
                // 16.
                var parts = rest[1..].Split(',');
                if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
                {
                    var offsetVal = EvaluateExpression(parts[0].Trim());
                    if (offsetVal.HasValue) offset = (int)offsetVal.Value;
                }
                if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    var lengthVal = EvaluateExpression(parts[1].Trim());
                    if (lengthVal.HasValue) length = (int)lengthVal.Value;
                }
            }
        }
        else
        {
            filename = filename.Trim('"', '\'');
        }

        // Check if file exists
        if (!File.Exists(filename))
        {
            // Try relative to source directory
            string alt = Path.Combine(_assembler.SourceDirectory, filename);
            // The name is tried as given first, relative to the working directory, and only then
            // under SourceDirectory; for an absolute name Path.Combine returns it unchanged.
            if (File.Exists(alt))
                filename = alt;
            else
            {
                _assembler.ReportError(ErrorCode.FileNotFound, $"Binary file not found: {filename}", line);
                return;
            }
        }

        try
        {
            byte[] data = File.ReadAllBytes(filename);
            // The offset may equal the file length, which emits nothing. Example: a 100-byte file
            // with offset 10 leaves 90 bytes, so a length of 95 is an error and no bytes are
            // emitted.
            if (offset < 0 || offset > data.Length)
            {
                _assembler.ReportError(ErrorCode.ValueOutOfRange, $"INCBIN offset {offset} out of range (file is {data.Length} bytes)", line);
                return;
            }
            int available = data.Length - offset;
            // Any negative length, not only the default -1, takes every byte to the end of the
            // file.
            int count = length < 0 ? available : length;
            if (count > available)
            {
                _assembler.ReportError(ErrorCode.ValueOutOfRange, $"INCBIN length {count} exceeds available data ({available} bytes from offset {offset})", line);
                return;
            }
            _assembler.Emit(data.AsSpan(offset, count));
        }
        catch (Exception ex)
        {
            // Exceptions from reading or emitting are reported as a read error and do not leave
            // this handler.
            _assembler.ReportError(ErrorCode.FileReadError, $"Error reading file: {ex.Message}", line);
        }
    }

    /// <summary>
    /// Every path pushes exactly one condition entry, matching the single PopIf done by ENDIF.
    /// </summary>
    private void ProcessIf(string operand, int line)
    {
        // If we're in a false section already, don't evaluate (just track nesting)
        if (!_assembler.AssemblyEnabled)
        {
            _assembler.PushIf(false); // Not active, so nested content won't execute
            return;
        }

        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "IF requires a condition", line);
            _assembler.PushIf(false);
            return;
        }

        // An unresolved forward reference makes the condition inactive, the same in every pass.
        var result = EvaluateExpression(operand);
        // Any non-zero value counts as true, negatives included.
        bool active = result.HasValue && result.Value != 0;
        _assembler.PushIf(active);
    }

    /// <summary>
    /// A blank operand pushes false after the error, so the condition stack stays balanced. The
    /// name is only trimmed before lookup.
    /// </summary>
    private void ProcessIfDef(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "IFDEF requires a symbol name", line);
            _assembler.PushIf(false);
            return;
        }

        // A symbol that is referenced but still unknown is NOT defined.
        Symbol? sym = _assembler.Symbols.Lookup(operand.Trim());
        bool isDefined = sym is not null && !sym.IsUnknown;
        _assembler.PushIf(isDefined);
    }

    /// <summary>
    /// The complement of IFDEF for a non-blank name, but a blank name also pushes false, so blank
    /// IFDEF and blank IFNDEF both take the false branch.
    /// </summary>
    private void ProcessIfNDef(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "IFNDEF requires a symbol name", line);
            _assembler.PushIf(false);
            return;
        }

        Symbol? sym = _assembler.Symbols.Lookup(operand.Trim());
        bool isNotDefined = sym is null || sym.IsUnknown;
        _assembler.PushIf(isNotDefined);
    }

    /// <summary>
    /// ELSE and ENDIF leave flipping and popping to the assembler and ignore their operands.
    /// </summary>
    private void ProcessElse(string operand, int line)
    {
        _assembler.FlipIf();
    }

    private void ProcessEndIf(string operand, int line)
    {
        _assembler.PopIf();
    }

    /// <summary>
    /// Prints the raw operand text without evaluating it; later passes return early, so a
    /// multi-pass run prints it once.
    /// </summary>
    private void ProcessEcho(string operand, int line)
    {
        if (_assembler.Pass > 1) return; // Only echo in first pass
        if (!string.IsNullOrWhiteSpace(operand))
            Console.WriteLine(operand);
    }

    /// <summary>
    /// An unresolved expression counts as failed, the same as zero, and the message repeats the
    /// operand text.
    /// </summary>
    private void ProcessAssert(string operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "ASSERT requires a condition", line);
            return;
        }

        var result = EvaluateExpression(operand);
        if (!result.HasValue || result.Value == 0)
        {
            _assembler.ReportError(ErrorCode.InternalError, "Assertion failed: " + operand, line);
        }
    }

    private void ProcessSubroutine(string operand, int line)
    {
        // Create a scope for the subroutine - labels are local to this scope
        // Use provided name or anonymous scope; a missing operand arrives as an empty string.
        string scopeName = string.IsNullOrWhiteSpace(operand) ? $"_sub{line}" : operand;
        _assembler.Symbols.CurrentScope = scopeName;
    }

    /// <summary>
    /// ACME !ZONE also lands here; it follows the SUBROUTINE naming rule with a _scope prefix.
    /// </summary>
    private void ProcessScope(string operand, int line)
    {
        string scopeName = string.IsNullOrWhiteSpace(operand) ? $"_scope{line}" : operand;
        _assembler.Symbols.CurrentScope = scopeName;
    }

    /// <summary>
    /// There is no scope stack here, so ENDSCOPE always returns to global, even after several SCOPE
    /// lines.
    /// </summary>
    private void ProcessEndScope(string operand, int line)
    {
        // Reset to global scope
        _assembler.Symbols.CurrentScope = null;
    }

    /// <summary>
    /// Starts a macro capture in one of two forms. With a pending label, the whole operand is the
    /// parameter list; otherwise the first space- or tab-separated token is the name and the rest,
    /// if any, the parameters, so .macro add a, b gives name add and parameters "a, b".
    /// </summary>
    private void ProcessMacro(string operand, int line)
    {
        // Label = .macro — name comes from pending EQU label, parameters from operand
        if (_assembler.PendingEquLabel is not null)
        {
            _macros.BeginMacroDefinition(_assembler.PendingEquLabel, operand, null, line);
            _assembler.PendingEquLabel = null;
        }
        else
        {
            // .macro name [params] — name is first token, parameters are the rest
            if (!string.IsNullOrWhiteSpace(operand))
            {
                // Splitting into at most two parts keeps the parameter text intact, commas and
                // spaces included.
                var tokens = operand.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string name = tokens[0];
                string? parameters = tokens.Length > 1 ? tokens[1] : null;
                _macros.BeginMacroDefinition(name, parameters, null, line);
            }
            else
            {
                _assembler.ReportError(ErrorCode.MissingOperand, "MACRO requires a name", line);
            }
        }
    }

    /// <summary>
    /// Rejects an ENDM with no capture in progress before ending a definition.
    /// </summary>
    private void ProcessEndMacro(string operand, int line)
    {
        if (!_macros.IsCapturing)
        {
            _assembler.ReportError(ErrorCode.SyntaxError, "ENDM without matching MACRO", line);
            return;
        }
        _macros.EndMacroDefinition();
    }

    /// <summary>
    /// Evaluates an expression operand to a numeric value, or null if it cannot be resolved: a
    /// forward reference, or a malformed expression, which is reported.
    /// </summary>
    private long? EvaluateExpression(string expr)
    {
        // @list accessors evaluate as their current element value.
        expr = _assembler.ResolveListAccessors(expr);
        // A new evaluator is made for each call and looks names up through LookupSymbol, so each
        // evaluation sees the symbol table as it is at that moment.
        var resolver = new ExpressionEvaluator(_assembler.LookupSymbol);
        // A malformed expression is reported; a forward reference is not.
        ExpressionResult result = _assembler.ReportMalformed(resolver.Evaluate(expr), expr);
        // A null result means the expression is not resolved yet or is malformed. Callers choose
        // their own fallback, such as zero bytes or a default.
        return result.IsResolved ? result.Value : null;
    }

    /// <summary>
    /// Splits a comma-separated operand list into its individual expressions, honouring
    /// double-quoted strings, single-quoted strings and parenthesised sub-expressions
    /// (which may contain their own commas) as a single unit.
    /// </summary>
    private static IEnumerable<string> SplitOperands(string operands)
    {
        // Splits on commas at parenthesis depth 0 outside quotes; items keep their spaces and
        // quotes, and callers trim them. Example: "a,b", (1,2), 3 gives "a,b", then " (1,2)", then
        // " 3". A comma at the very end adds no empty item, and empty input gives an empty list.
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inString = false;
        int parenDepth = 0;
        char stringChar = '\0';

        foreach (char c in operands)
        {
            // Inside a string only the matching quote ends it, so a single quote inside double
            // quotes stays text; a backslash is not treated as an escape here.
            if (inString)
            {
                current.Append(c);
                if (c == stringChar) inString = false;
            }
            else if (c == '"' || c == '\'')
            {
                inString = true;
                stringChar = c;
                current.Append(c);
            }
            else if (c == '(')
            {
                parenDepth++;
                current.Append(c);
            }
            else if (c == ')')
            {
                parenDepth--;
                current.Append(c);
            }
            else if (c == ',' && parenDepth == 0)
            {
                // Commas inside parentheses were kept above, so a call's arguments stay in one
                // item.
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        if (current.Length > 0)
            result.Add(current.ToString());

        return result;
    }

    private static string ParseString(string s)
    {
        // Remove quotes
        string content = s[1..^1];
        // The text between the outer characters is read whatever they are, since callers have
        // already checked the quotes.
        var result = new System.Text.StringBuilder();

        // \n, \r, \t and \0 become control characters, and any other escaped character is kept
        // literally, so \" gives a quote and \{ gives a brace that is not expanded. A backslash at
        // the very end is dropped.
        bool escape = false;
        int i = 0;
        while (i < content.Length)
        {
            char c = content[i];

            if (escape)
            {
                result.Append(c switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '0' => '\0',
                    _ => c
                });
                escape = false;
                i++;
            }
            else if (c == '\\')
            {
                escape = true;
                i++;
            }
            else if (c == '{')
            {
                // Try to expand PETSCII color/control name or $XX byte escape: {name} or {$XX}
                int brace = content.IndexOf('}', i + 1);
                // At least one character must lie between the braces, so {} and an unclosed { stay
                // literal. Example: "{red}HI" gives $1C, 'H', 'I'; "{$41}" gives 'A'; "{foo}" is
                // kept as its five characters.
                if (brace > i + 1)
                {
                    // Names are trimmed, so { red } also works. Hex parsing accepts one or two
                    // digits, and a value over $FF such as {$1FF} fails both lookups and stays
                    // literal.
                    string name = content[(i + 1)..brace].Trim();
                    // {$XX} — raw byte value
                    if (name.StartsWith('$') && byte.TryParse(name[1..], System.Globalization.NumberStyles.HexNumber, null, out byte rawByte))
                    {
                        result.Append((char)rawByte);
                        i = brace + 1;
                        continue;
                    }
                    // {colorname} — PETSCII color/control
                    if (_petsciiNames.TryGetValue(name.ToLowerInvariant(), out byte code))
                    {
                        result.Append((char)code);
                        i = brace + 1;
                        continue;
                    }
                }
                // Only the brace is consumed here; the characters after it are read normally on
                // later iterations.
                result.Append(c);
                i++;
            }
            else
            {
                result.Append(c);
                i++;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// A pending label takes priority over the operand as the name. A nested STRUCT is an error and
    /// leaves the outer struct open.
    /// </summary>
    private void ProcessStruct(string? operand, int line)
    {
        if (_inStruct)
        {
            _assembler.ReportError(ErrorCode.SyntaxError, "Nested STRUCT not allowed", line);
            return;
        }

        // Name can come from operand (.struct Name) or from pending EQU label (label = .struct)
        string? structName = operand?.Trim();
        if (_assembler.PendingEquLabel is not null)
        {
            structName = _assembler.PendingEquLabel;
            _assembler.PendingEquLabel = null; // Consume so it's not defined as a constant
        }
        if (string.IsNullOrWhiteSpace(structName))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "STRUCT requires a name", line);
            return;
        }

        // The offset starts at 0, so each field symbol is an offset from the struct's start.
        _inStruct = true;
        _structName = structName;
        _structOffset = 0;
    }

    /// <summary>
    /// Defines the struct's own name as its total size, then clears the state so a new STRUCT can
    /// start. Example: field x as .word and field y as .byte 0,0 give Pt.x = 0, Pt.y = 2 and Pt =
    /// 4.
    /// </summary>
    private void ProcessEndStruct(string? operand, int line)
    {
        if (!_inStruct)
        {
            _assembler.ReportError(ErrorCode.SyntaxError, "ENDSTRUCT without matching STRUCT", line);
            return;
        }

        // Define the struct base as a constant (total size)
        _assembler.Symbols.Define(_structName!, SymbolType.Constant,
            _structOffset, SymbolFlags.None, null, line);

        _inStruct = false;
        _structName = null;
        _structOffset = 0;
    }

    // Tracks struct fields while inside a STRUCT block
    internal bool TryProcessStructField(string? label, string? directive, string? operand, int line)
    {
        // Returns false outside a struct, so the caller handles the line normally; inside, every
        // line is claimed and nothing is emitted here, whatever the directive.
        if (!_inStruct)
            return false;

        // Inside struct - determine field size based on directive
        int fieldSize = 0;
        // Only leading dots are removed, so .BYTE and BYTE match, while ACME names such as !BYTE
        // fall to the default and add no size.
        string dirUpper = directive?.ToUpperInvariant().TrimStart('.') ?? "";

        switch (dirUpper)
        {
            case "BYTE" or "DC.B" or "DB" or "DFB":
                // The size counts items, not the bytes their values would take: .byte 1,2,3 is 3,
                // and a quoted string counts as one item whatever its length.
                fieldSize = CountFieldItems(operand);
                break;
            case "WORD" or "DC.W" or "DW" or "DFW":
                fieldSize = CountFieldItems(operand) * 2;
                break;
            case "LONG" or "DC.L" or "DL":
                fieldSize = CountFieldItems(operand) * 3;
                break;
            // DS-style fields take their size from the operand's value, and a missing or
            // unresolved operand counts as 1.
            case "DS" or "DS.B" or "RES" or "FILL":
                {
                    var val = EvaluateExpression(operand ?? "1");
                    fieldSize = val.HasValue ? (int)val.Value : 1;
                    break;
                }
            default:
                break;
        }

        // Define field as symbol (structName.fieldname = offset)
        if (!string.IsNullOrEmpty(label))
        {
            // The field is defined at the offset before its own size is added, so each field
            // symbol holds the offset of its first byte.
            string fieldName = _structName + "." + label;
            _assembler.Symbols.Define(fieldName, SymbolType.Constant,
                _structOffset, SymbolFlags.None, null, line);
        }

        // Lines without a label still advance the offset, so unnamed space sits between named
        // fields.
        _structOffset += fieldSize;
        return true;
    }

    /// <summary>
    /// A blank operand counts as one item, so .byte alone reserves one byte in a struct.
    /// </summary>
    private int CountFieldItems(string? operand)
    {
        if (string.IsNullOrWhiteSpace(operand))
            return 1;
        return SplitOperands(operand).Count();
    }

    /// <summary>
    /// Maps a range of character codes onto consecutive targets in a table held in Options. Ranges
    /// add up over several CMAP lines until a blank CMAP removes the table. The table affects TEXT,
    /// ASCII, XTEXT, XASCII and ACME !TEXT, but not SCREEN, BYTE or !PET.
    /// </summary>
    private void ProcessCmap(string? operand, int line)
    {
        // .CMAP with no args resets to default identity mapping
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.Options.CharacterMap = null;
            return;
        }

        var parts = SplitOperands(operand).ToList();
        if (parts.Count < 3)
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "CMAP requires: start, end, mapTo (or no args to reset)", line);
            return;
        }

        var start = EvaluateExpression(parts[0].Trim());
        var end = EvaluateExpression(parts[1].Trim());
        var mapTo = EvaluateExpression(parts[2].Trim());

        if (!start.HasValue || !end.HasValue || !mapTo.HasValue)
        {
            _assembler.ReportError(ErrorCode.SyntaxError, "CMAP: cannot evaluate arguments", line);
            return;
        }

        // Lazily initialize the character map
        if (_assembler.Options.CharacterMap == null)
        {
            // The table starts as identity, so codes outside every mapped range keep their own
            // value.
            _assembler.Options.CharacterMap = new byte[256];
            for (int i = 0; i < 256; i++) _assembler.Options.CharacterMap[i] = (byte)i;
        }

        int s = (int)start.Value;
        int e = (int)end.Value;
        int t = (int)mapTo.Value;
        // Example: .cmap 65, 90, 1 maps 65..90 to 1..26. Codes past 255 are skipped, and targets
        // wrap to their low byte.
        for (int i = s; i <= e && i < 256; i++)
            _assembler.Options.CharacterMap[i] = (byte)(t + (i - s));
    }

    /// <summary>
    /// The operand is ignored, and the flag stays on until NOOPT.
    /// </summary>
    private void ProcessOpt(string? operand, int line)
    {
        // .OPT enables optimization
        _assembler.Options.OptimizationEnabled = true;
    }

    private void ProcessNoOpt(string? operand, int line)
    {
        _assembler.Options.OptimizationEnabled = false;
    }

    /// <summary>
    /// EXITM is passed straight to the assembler, which decides what it does, including outside a
    /// macro.
    /// </summary>
    private void ProcessExitM(string? operand, int line)
    {
        _assembler.ExitMacro();
    }

    /// <summary>
    /// Stops assembly, passing an entry point when the operand resolves; an unresolved operand
    /// gives no entry point with no report. This handler exists only when the END keyword option is
    /// on.
    /// </summary>
    private void ProcessEnd(string? operand, int line)
    {
        int? entryPoint = null;
        if (!string.IsNullOrWhiteSpace(operand))
        {
            // An exception during evaluation becomes a warning, so END still stops assembly.
            try
            {
                var val = EvaluateExpression(operand);
                if (val.HasValue)
                    entryPoint = (int)val.Value;
            }
            catch (Exception e)
            {
                _assembler.ReportWarning(ErrorCode.InvalidDirectiveArgument,
                    "Could not resolve END entry point: " + e.Message, line);
            }
        }
        _assembler.StopAssembly(entryPoint);
    }

    /// <summary>
    /// ACME !32 emits four-byte little-endian values, so $12345678 gives 78 56 34 12, and an
    /// unresolved value gives four zeros.
    /// </summary>
    private void Process32(string? operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "!32 requires at least one value", line);
            return;
        }

        foreach (string part in SplitOperands(operand))
        {
            var val = EvaluateExpression(part.Trim());
            if (val.HasValue)
            {
                _assembler.Emit((byte)(val.Value & 0xFF));
                _assembler.Emit((byte)((val.Value >> 8) & 0xFF));
                _assembler.Emit((byte)((val.Value >> 16) & 0xFF));
                _assembler.Emit((byte)((val.Value >> 24) & 0xFF));
            }
            else
            {
                _assembler.Emit(0);
                _assembler.Emit(0);
                _assembler.Emit(0);
                _assembler.Emit(0);
            }
        }
    }

    /// <summary>
    /// ACME !PET: unlike TEXT, single-quoted strings also count as strings, and no CMAP table is
    /// consulted. Letters swap case through CharToPetscii; other characters, including {name}
    /// codes, pass through as their low byte.
    /// </summary>
    private void ProcessPet(string? operand, int line)
    {
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "!PET requires at least one argument", line);
            return;
        }

        foreach (string part in SplitOperands(operand))
        {
            var trimmed = part.Trim();

            // String literal - convert to PETSCII
            if ((trimmed.StartsWith('"') && trimmed.EndsWith('"')) ||
                (trimmed.StartsWith('\'') && trimmed.EndsWith('\'')))
            {
                string s = ParseString(trimmed);
                foreach (char c in s)
                {
                    byte petscii = CharToPetscii(c);
                    _assembler.Emit(petscii);
                }
            }
            else
            {
                // Numeric expression
                var val = EvaluateExpression(trimmed);
                // Plain values emit their low byte with no range warning, or zero when unresolved.
                if (val.HasValue)
                    _assembler.Emit((byte)(val.Value & 0xFF));
                else
                    _assembler.Emit(0);
            }
        }
    }

    /// <summary>
    /// Lower-case letters map to 65..90 and upper-case letters to 193..218, so 'a' gives $41 and
    /// 'A' gives $C1; every other character keeps its low byte.
    /// </summary>
    private static byte CharToPetscii(char c)
    {
        // Convert ASCII to PETSCII
        if (c >= 'a' && c <= 'z')
            return (byte)(c - 'a' + 65); // lowercase letters
        if (c >= 'A' && c <= 'Z')
            return (byte)(c - 'A' + 193); // uppercase letters
        return (byte)c;
    }

    /// <summary>
    /// Strips one pair of matching outer quotes and reports the text as a warning; a blank operand
    /// does nothing.
    /// </summary>
    private void ProcessWarn(string? operand, int line)
    {
        if (!string.IsNullOrWhiteSpace(operand))
        {
            string msg = operand.Trim();
            // Remove quotes if present
            if ((msg.StartsWith('"') && msg.EndsWith('"')) ||
                (msg.StartsWith('\'') && msg.EndsWith('\'')))
            {
                msg = msg[1..^1];
            }
            _assembler.ReportWarning(ErrorCode.InternalError, msg, line);
        }
    }

    /// <summary>
    /// Uses the same quote stripping as !WARN but reports an error, and assembly continues.
    /// </summary>
    private void ProcessAcmeError(string? operand, int line)
    {
        if (!string.IsNullOrWhiteSpace(operand))
        {
            string msg = operand.Trim();
            if ((msg.StartsWith('"') && msg.EndsWith('"')) ||
                (msg.StartsWith('\'') && msg.EndsWith('\'')))
            {
                msg = msg[1..^1];
            }
            _assembler.ReportError(ErrorCode.InternalError, msg, line);
        }
    }

    /// <summary>
    /// Stops assembly even when the operand is blank and no message is reported.
    /// </summary>
    private void ProcessSerious(string? operand, int line)
    {
        // !SERIOUS: output serious message and stop
        if (!string.IsNullOrWhiteSpace(operand))
        {
            string msg = operand.Trim();
            if ((msg.StartsWith('"') && msg.EndsWith('"')) ||
                (msg.StartsWith('\'') && msg.EndsWith('\'')))
            {
                msg = msg[1..^1];
            }
            _assembler.ReportError(ErrorCode.InternalError, msg, line);
        }
        _assembler.StopAssembly();
    }

    /// <summary>
    /// Stops with no entry point and ignores the operand.
    /// </summary>
    private void ProcessEof(string? operand, int line)
    {
        // Stop assembly completely
        _assembler.StopAssembly();
    }

    /// <summary>
    /// Changes Options.FillByte for the rest of assembly, so later DS, FILL and ALIGN padding uses
    /// it. Only the low byte is kept, and an unresolved value leaves the fill byte unchanged with
    /// no report.
    /// </summary>
    private void ProcessInitMem(string? operand, int line)
    {
        // Set default fill byte for uninitialized memory
        if (string.IsNullOrWhiteSpace(operand))
        {
            _assembler.ReportError(ErrorCode.MissingOperand, "!INITMEM requires a fill value", line);
            return;
        }

        var val = EvaluateExpression(operand.Trim());
        if (val.HasValue)
        {
            _assembler.Options.FillByte = (byte)(val.Value & 0xFF);
        }
    }

    /// <summary>
    /// Only reports a warning; nothing else happens here.
    /// </summary>
    private void ProcessDo(string? operand, int line)
    {
        // !DO loops are not supported; only a warning is reported
        _assembler.ReportWarning(ErrorCode.InternalError, "!do loops are not yet supported", line);
    }
}
