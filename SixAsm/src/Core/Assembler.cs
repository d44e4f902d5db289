using SixAsm.Directives;
using SixAsm.Instructions;
using SixAsm.Parsing;
using SixAsm.Platforms;
using SixAsm.Symbols;

namespace SixAsm.Core;

/// <summary>
/// Main assembler engine.
/// </summary>
public sealed class Assembler
{
    private readonly AssemblerOptions _options;
    private readonly ErrorReporter _errors;
    private readonly SymbolTable _symbols;
    private readonly DirectiveProcessor _directives;
    private readonly MacroProcessor _macros;
    private IInstructionSet _instructionSet;
    private IPlatform? _platform;

    private int _pc;
    private int _pass;
    private bool _phaseErrors;
    private readonly List<Segment> _segments = new();
    private Segment? _currentSegment;
    private readonly List<string> _sourceLines = new();
    private string _currentFile = "";
    private int _currentLine;
    private readonly Stack<(string File, int Line)> _includeStack = new();
    private readonly HashSet<string> _activeIncludes =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _includedThisLine;
    private bool _cycleCountingActive;
    // Cycle count of the instruction assembled on the current line (or null)
    // — feeds the source-interleaved listing for timing diffs against VICE.
    private int? _lastInstructionCycles;
    // Running cycle total of the block currently being counted (reset by
    // .cycles, including .rasterbudget mid-frame).
    private int _cycleBlockTotal;
    // .rasterbudget N — when set, every .endcycles additionally reports the
    // cycles left until raster line N (handler lands at cycle 0 on that
    // line), relative to the open .cycles block, and warns if the frame
    // overruns the line.
    private int? _rasterBudget;
    private readonly List<ViceDebugCommand> _viceCommands = new();
    // Equates defined in this pass, and symbols read before their definition in this pass: a
    // definition that changes such a read value makes another pass necessary.
    private readonly HashSet<Symbol> _definedThisPass = new();
    private readonly HashSet<Symbol> _forwardReads = new();
    private int? _bankConfig;
    private int? _alignLimitEnd;
    private string? _alignLimitName;
    private readonly Stack<bool> _ifStack = new();
    private bool _assemblyEnabled = true;
    private bool _stopAssembly;
    private int? _entryPoint;
    private bool _exitMacro;
    private bool _virtualMode;
    private bool _forCapturing;
    private List<string>? _forBody;
    private string? _forVarName;
    private long _forStart;
    private long _forEnd;
    private long _forStep;
    private bool _forConditionIsLessThan;
    private int _forNesting;
    private int _forLine;

    // Listing tracking
    private readonly List<ListingEntry> _listing = new();
    private int _lineStartPc;
    private string? _pendingScopeLabel;
    private int _pendingScopeLabelPc;

    // Generic block capture (for/while/if/macro)
    private bool _capturingBlock;
    private enum BlockKind { For, While, If, Macro }
    private BlockKind _blockKind;
    private string _blockHeader = "";        // text after the keyword
    private string _blockMacroName = "";     // set when _blockKind == Macro
    private string _blockMacroParams = "";   // raw parameter list (may be empty)
    private int _blockStartLine;
    private readonly List<string> _blockBody = new();
    private readonly List<string> _blockElseBody = new();
    private readonly List<int> _anonStack = [0]; // counters for anonymous/unscoped blocks
    private int _blockDepth;                 // open braces of the block being captured
    private bool _blockInElse;               // capturing the else-body of an if
    // Optional leading "label:" that owns the next emitted byte (for/while).
    private string? _blockLabel = "";
    // List variables are compile-time only; this indexes them by name.
    private readonly Dictionary<string, List<object>> _lists =
        new(StringComparer.OrdinalIgnoreCase);

    internal void SetVirtualMode(bool enabled) => _virtualMode = enabled;

    /// <summary>Label from a "label: .equ value" construct; the directive processor reads and clears it.</summary>
    internal string? PendingEquLabel { get; set; }

    /// <summary>The file whose line is being assembled ("" for source text).</summary>
    internal string CurrentFile => _currentFile;

    /// <summary>Brace scope: a .for / while / if / macro body owns its symbols,
    /// so defines made inside it go to the innermost scope and are discarded when the body
    /// ends.</summary>
    internal void OpenBraceScope(int line)
    {
        // A preceding "label:" at the current PC owns the scope; otherwise
        // the scope is anonymous, numbered by the enclosing block's counter, since replayed
        // lines (macro and .for bodies) all carry one line number.
        _anonStack[^1]++;
        var owner = _pendingScopeLabel is not null && _pendingScopeLabelPc == _pc
            ? _pendingScopeLabel : $"__anon{_anonStack[^1]}";
        _symbols.EnterBraceScope(owner);
        _anonStack.Add(0);
    }
    internal void CloseBraceScope(int line) { _symbols.ExitBraceScope(); if (_anonStack.Count > 1) _anonStack.RemoveAt(_anonStack.Count - 1); }

    /// <summary>Resolve [i] suffixes — called from directive args which bypass EvaluateExpression.</summary>
    internal string ResolveIndexedRefs(string val)
    {
        if (string.IsNullOrEmpty(val) || val.IndexOf('[') < 0) return val;
        // The lookbehind requires a word character right before '[', so only a name[expr] suffix
        // is rewritten. A bracket at the start of an operand is left alone.
        return System.Text.RegularExpressions.Regex.Replace(val, @"(?<=[A-Za-z0-9_])\[([^\]]+)\]",
            m => "." + ReportMalformed(new ExpressionEvaluator(LookupSymbol).Evaluate(m.Groups[1].Value), m.Groups[1].Value).Value);
    }

    /// <summary>
    /// Reports an expression that is unresolved with no symbol to wait for: it is malformed, and
    /// no later pass mends it. The result is returned unchanged.
    /// </summary>
    internal ExpressionResult ReportMalformed(ExpressionResult result, string expr)
    {
        if (!result.IsResolved && result.UnresolvedSymbol == null)
            ReportError(ErrorCode.SyntaxError, "Invalid expression: " + expr.Trim());
        return result;
    }

    /// <summary>Unbalanced '(' depth ignoring quotes/comments — keeps
    /// list([1, 2]) calls intact across physical lines.</summary>
    private static int UnbalancedParens(string line)
    {
        int depth = 0; char inStr = '\0';
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Quotes switch off paren counting until the same quote char closes them. A quote left
            // unclosed hides every later paren on the line.
            if (inStr != '\0') { if (c == inStr) inStr = '\0'; continue; }
            if (c == '"' || c == '\'') { inStr = c; continue; }
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && (c == ';' || (c == '/' && i + 1 < line.Length && line[i + 1] == '/'))) break; // comment
        }
        // A negative result means extra ')'. Callers treat only a positive result as an open call.
        return depth;
    }

    private long EvalScriptValue(string s)
    {
        return ReportMalformed(new ExpressionEvaluator(LookupSymbol).Evaluate(ResolveListAccessors(s.Trim())), s).Value;
    }

    /// <summary>Split on a delimiter at paren/bracket/quote depth 0.</summary>
    private static List<string> SplitTopLevel(string s, char delim)
    {
        var parts = new List<string>();
        int depth = 0, start = 0; char inStr = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (inStr != '\0') { if (c == inStr) inStr = '\0'; continue; }
            if (c == '"' || c == '\'') { inStr = c; continue; }
            if (c == '(' || c == '[') depth++;
            else if (c == ')' || c == ']') depth--;
            else if (c == delim && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
        }
        parts.Add(s.Substring(start));
        return parts;
    }

    /// <summary>Matching close paren for the open paren at openIdx (-1 if none).</summary>
    private static int MatchParen(string s, int openIdx)
    {
        int depth = 0;
        // Quotes are not considered here, so a ')' inside a string argument can end the match
        // early.
        for (int i = openIdx; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>Try to interpret a script line as a list assignment:
    /// "name = List(a, b)" or "name = otherList". true if handled.</summary>
    internal bool TryListAssign(string name, string rhs)
    {
        var v = TryEvalList(rhs.Trim());
        if (v is null) return false;
        _lists[name] = v;
        return true;
    }

    /// <summary>Try an in-place mutation method statement: name.add(a, b) —
    /// appends values, or a whole other list when the argument names one
    /// (nested) — or name.set(i, v). true if handled.</summary>
    internal bool TryListMutate(string line)
    {
        var m = System.Text.RegularExpressions.Regex.Match(line.Trim(),
            @"^([A-Za-z_]\w*)\.(add|set)\s*\((.*)\)$");
        if (!m.Success || !_lists.TryGetValue(m.Groups[1].Value, out var target)) return false;
        var parts = SplitTopLevel(m.Groups[3].Value, ',');
        if (m.Groups[2].Value.Equals("add", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var p in parts)
            {
                string t = p.Trim();
                if (t.Length == 0) continue;
                if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^[A-Za-z_]\w*$")
                    && _lists.TryGetValue(t, out var other))
                    target.Add(other);
                else
                    target.Add(EvalListIndex(t));
            }
        }
        else if (parts.Count >= 2)
        {
            long i = EvalListIndex(parts[0]);
            // An out-of-range index on set is ignored silently; nothing is reported.
            if (i >= 0 && i < target.Count) target[(int)i] = EvalListIndex(parts[1]);
        }
        return true;
    }

    private List<object>? TryEvalList(string expr)
    {
        if (expr.StartsWith("List(", StringComparison.OrdinalIgnoreCase))
        {
            return BuildList(expr);
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(expr, @"^[A-Za-z_]\w*$")
            && _lists.TryGetValue(expr, out var copy))
            return copy;
        // Nested list access: outer.get(i) yields the shared inner list, so
        // chained access (g.get(r).get(c)) works and mutations reflect back.
        var gm = System.Text.RegularExpressions.Regex.Match(expr,
            @"^([A-Za-z_]\w*)\.get\s*\(");
        if (gm.Success && _lists.TryGetValue(gm.Groups[1].Value, out var holder))
        {
            var (element, end, _, _) = WalkListChain(holder, "get", expr, gm.Length - 1);
            if (end == expr.Length - 1 && element is List<object> inner)
                return inner;
        }
        return null;
    }

    /// <summary>
    /// Applies the accessor (get or size) whose '(' is at open to the list, and follows further
    /// .get(i) / .size() steps while the element reached is a nested list. Returns the element
    /// (null when an index is out of range), the index of the last ')' (-1 if unmatched), and the
    /// list and index of the last step.
    /// </summary>
    private (object? Element, int End, List<object> List, long Index) WalkListChain(
        List<object> list, string accessor, string text, int open)
    {
        while (true)
        {
            int close = MatchParen(text, open);
            if (close < 0) return (null, -1, list, 0);
            long idx = accessor == "size" ? 0 : EvalListIndex(text.Substring(open + 1, close - open - 1));
            object? element = accessor == "size" ? (long)list.Count
                : idx >= 0 && idx < list.Count ? list[(int)idx] : null;
            var next = System.Text.RegularExpressions.Regex.Match(text[(close + 1)..], @"^\.(get|size)\s*\(",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (element is not List<object> inner || !next.Success) return (element, close, list, idx);
            (list, accessor, open) = (inner, next.Groups[1].Value.ToLowerInvariant(), close + next.Length);
        }
    }

    private List<object> BuildList(string expr)
    {
        var items = new List<object>();
        int search = 0;
        while (true)
        {
            int dot = expr.IndexOf(".add(", search, StringComparison.OrdinalIgnoreCase);
            if (dot < 0) break;
            // dot + 4 is the index of '(' in ".add(", which is where MatchParen starts.
            int open = dot + 4;
            int close = MatchParen(expr, open);
            // An unmatched ".add(" ends the scan, and any items collected so far are kept.
            if (close < 0) break;
            string argsText = expr.Substring(open + 1, close - open - 1);
            foreach (var part in SplitTopLevel(argsText, ','))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // Nested list: a name bound to a list becomes a shared nested
                // element (carried through by reference into the enclosing
                // list — value semantics for the OUTER list, shared inner).
                if (System.Text.RegularExpressions.Regex.IsMatch(p, @"^[A-Za-z_]\w*$")
                    && _lists.TryGetValue(p, out var inner))
                    items.Add(inner);
                else
                    items.Add(EvalListIndex(p));
            }
            // Scanning resumes after the matched ')', so several chained .add(...) calls all
            // append in order.
            search = close + 1;
        }
        return items;
    }

    private long EvalListIndex(string s) => EvalScriptValue(s);

    internal void ProcessLoHiFill(string rawOperand, int line)
    {
        if (string.IsNullOrWhiteSpace(rawOperand))
        { ReportError(ErrorCode.MissingOperand, ".lohifill expects 'count, expr'", line); return; }
        var split = SplitTopLevel(rawOperand, ',');
        if (split.Count < 2)
        { ReportError(ErrorCode.MissingOperand, ".lohifill expects 'count, expr'", line); return; }
        var count = EvalScriptValue(split[0]);
        // The expression is joined again from every part after the first, so commas inside it
        // survive the split on ','.
        var expr = string.Join(",", split.Skip(1)).Trim();
        if (_pendingScopeLabel is not null && _pendingScopeLabelPc == _pc)
        {
            DefineLabelAt(_pendingScopeLabel + ".lo", _pc, line);
            // The .hi table starts count bytes after .lo because both tables are written back to
            // back below. A count of 0 makes .lo and .hi share one address.
            DefineLabelAt(_pendingScopeLabel + ".hi", (int)(_pc + count), line);
        }
        foreach (int shift in new[] { 0, 8 })
            for (long i = 0; i < count; i++)
            {
                // The loop index is published as the symbol "i" so the expression can refer to it.
                // It is redefined on every iteration and stays defined after the loop ends.
                _symbols.Define("i", SymbolType.Constant, i, SymbolFlags.None, _currentFile, line);
                long v = EvalScriptValue(expr);
                // Emits all low bytes first, then all high bytes, so the .lo table occupies [pc,
                // pc+count) and the .hi table [pc+count, pc+2*count). Example: count 3 at $1000
                // puts low bytes at $1000-$1002 and high bytes at $1003-$1005.
                Emit((byte)((v >> shift) & 0xFF));
            }
    }

    internal string ResolveListAccessors(string val)
    {
        // [i] suffixes are rewritten to ".value" first. For example tbl[2] becomes tbl.2, before
        // any .get/.size substitution happens.
        val = ResolveIndexedRefs(val);
        if (string.IsNullOrEmpty(val) || val.IndexOf('.') < 0) return val;
        int guard = 0;
        while (guard++ < 10000)
        {
            bool replaced = false;
            foreach (System.Text.RegularExpressions.Match m in
                System.Text.RegularExpressions.Regex.Matches(val, @"([A-Za-z_]\w*)\.(get|size)\b"))
            {
                if (!_lists.TryGetValue(m.Groups[1].Value, out var lst)) continue;
                string accessor = m.Groups[2].Value.ToLowerInvariant();
                int pos = m.Index + m.Length;
                while (pos < val.Length && char.IsWhiteSpace(val[pos])) pos++;
                // A name.get or name.size that is not followed by '(' is left as plain text, as it
                // may be an ordinary dotted symbol.
                if (pos >= val.Length || val[pos] != '(') continue;
                // A chain such as g.get(r).get(c) walks into nested lists.
                var (element, close, last, idx) = WalkListChain(lst, accessor, val, pos);
                if (close < 0) continue;
                long resolved;
                if (element is null)
                {
                    ReportError(ErrorCode.ValueOutOfRange,
                        $"{m.Groups[1].Value}.get({idx}) out of range (size {last.Count})");
                    // An out-of-range index is reported and yields 0, so the expression can
                    // still evaluate and assembly carries on.
                    resolved = 0;
                }
                else
                {
                    // An element added from another list is stored as that List<object>, so
                    // only long elements can be substituted into a numeric expression.
                    if (element is not long v)
                    {
                        ReportError(ErrorCode.ValueOutOfRange,
                            $"{m.Groups[1].Value}.get({idx}) is a list, not a value");
                        resolved = 0;
                    }
                    else resolved = v;
                }
                val = val.Substring(0, m.Index) + resolved + val.Substring(close + 1);
                replaced = true;
                // After each replacement the match list is rebuilt from the new text, because
                // positions after the replaced span have moved. The guard caps this at 10000
                // rewrites.
                break;
            }
            if (!replaced) break;
        }
        return val;
    }

    void Verbose(string msg)
    {
        if (_options.Verbose)
            Console.Error.WriteLine($"[Pass {_pass}] {msg}");
    }

    /// <summary>
    /// Create a new assembler with the specified options.
    /// </summary>
    public Assembler(AssemblerOptions? options = null)
    {
        _options = options ?? new AssemblerOptions();
        _errors = new ErrorReporter();
        _symbols = new SymbolTable();
        _macros = new MacroProcessor();
        _directives = new DirectiveProcessor(this, _macros);

        _instructionSet = GetInstructionSet();

        // Process command-line defines
        foreach (var (name, value) in _options.Defines)
        {
            // Command-line defines go in before the platform constants. If a platform constant has
            // the same name, that later Define runs last.
            _symbols.Define(name, SymbolType.Constant, value, SymbolFlags.None, null, 0);
        }

        // Set up platform
        if (_options.Platform != null)
        {
            _platform = PlatformRegistry.Get(_options.Platform);
            if (_platform != null)
            {
                foreach (var (name, value) in _platform.Constants)
                {
                    _symbols.Define(name, SymbolType.PlatformConstant, value, SymbolFlags.None, null, 0);
                }
            }
        }
    }

    /// <summary>
    /// The assembler options.
    /// </summary>
    internal AssemblerOptions Options => _options;

    /// <summary>
    /// The symbol table.
    /// </summary>
    internal SymbolTable Symbols => _symbols;

    /// <summary>
    /// Directory of the main source file (include search base), or CWD fallback.
    /// </summary>
    internal string SourceDirectory =>
        !string.IsNullOrEmpty(_currentFile)
            ? Path.GetDirectoryName(Path.GetFullPath(_currentFile))
                ?? Directory.GetCurrentDirectory()
            : Directory.GetCurrentDirectory();

    /// <summary>
    /// Current program counter.
    /// </summary>
    public int PC
    {
        get => _pc;
        internal set => _pc = value;
    }

    /// <summary>
    /// Current assembly pass, from 1 up to MaxPasses.
    /// </summary>
    public int Pass => _pass;

    /// <summary>
    /// True when assembly is enabled (not inside a false .if block).
    /// </summary>
    public bool AssemblyEnabled => _assemblyEnabled && !_ifStack.Contains(false);

    /// <summary>Stop assembly — called by END, !EOF and !SERIOUS. Entry is optional for library mode.</summary>
    internal void StopAssembly(int? entry = null) { _stopAssembly = true; _entryPoint = entry; }

    /// <summary>
    /// Get the instruction set for the current processor.
    /// </summary>
    private IInstructionSet GetInstructionSet()
    {
        return _options.Processor.ToUpperInvariant() switch
        {
            "6502" or "6510" => _options.AllowIllegalOpcodes ? Cpu6502Illegal.Instance : Cpu6502.Instance, // 6510 is 6502 + I/O port
            _ => Cpu6502.Instance
        };
    }

    /// <summary>
    /// Assemble a source file.
    /// </summary>
    public AssemblyResult AssembleFile(string path)
    {
        var source = File.ReadAllText(path);
        _currentFile = path;
        return AssembleSource(source);
    }

    /// <summary>
    /// Assemble source code text.
    /// </summary>
    public AssemblyResult AssembleSource(string source)
    {
        _sourceLines.Clear();
        _sourceLines.AddRange(StripBlockComments(source).Split('\n'));

        // Directives change these options (.cmap, !initmem, .opt/.noopt); every pass starts again
        // from the values the caller passed in.
        var (initialMap, initialFill, initialOpt) =
            (_options.CharacterMap?.ToArray(), _options.FillByte, _options.OptimizationEnabled);

        // Multi-pass assembly
        _pass = 1;
        while (_pass <= _options.MaxPasses)
        {
            Verbose($"=== Starting pass {_pass} ===");

            _phaseErrors = false;
            // Every pass restarts from the same origin and clears all per-pass state. Labels keep
            // their values from the last pass, which is what lets forward references settle.
            _pc = _platform?.DefaultOrigin ?? 0;
            _segments.Clear();
            _currentSegment = null;
            _ifStack.Clear();
            _symbols.ClearBraceStack();
            _symbols.CurrentScope = null;
            _lists.Clear();
            // The anonymous-scope counter stack must never be empty; one root entry is restored
            // here.
            _anonStack.Clear();
            _anonStack.Add(0);
            _virtualMode = false;
            _options.CharacterMap = initialMap?.ToArray();
            _options.FillByte = initialFill;
            _options.OptimizationEnabled = initialOpt;
            _bankConfig = null;
            _rasterBudget = null;
            _cycleCountingActive = false;
            _cycleBlockTotal = 0;
            ClearAlignLimit();
            _viceCommands.Clear();
            _definedThisPass.Clear();
            _forwardReads.Clear();
            _pendingScopeLabel = null;
            _assemblyEnabled = true;
            _stopAssembly = false;
            _entryPoint = null;
            _macros.ResetForNewPass();
            _listing.Clear();

            _includeStack.Clear();
            _activeIncludes.Clear();

            // Clear errors from previous pass (except on first pass)
            if (_pass > 1)
            {
                // Errors are cleared from pass 2 onward, so only the final pass's diagnostics
                // reach the result. Warnings are cleared too, because they are also stored in
                // _errors.
                _errors.ClearErrors();
                // Clear unknown placeholders from previous pass
                _symbols.ClearUnknownPlaceholders();
            }

            for (_currentLine = 0; _currentLine < _sourceLines.Count; _currentLine++)
            {
                var line = _sourceLines[_currentLine];

                // Join physical lines while a call's parens are still open,
                // so a macro call written with its parenthesized arguments
                // spanning several lines is seen as one logical line.
                // Quote/comment-aware like the rest of the lexer.
                while (UnbalancedParens(line) > 0 && _currentLine + 1 < _sourceLines.Count)
                    line += " " + _sourceLines[++_currentLine];

                _lineStartPc = _pc;

                _includedThisLine = false;
                // Cycle count of the instruction assembled on this line;
                // feeds the source-interleaved listing.
                _lastInstructionCycles = null;

                AssembleLine(line, _currentLine + 1);

                // Suppress the listing bytes when the line was an .include directive:
                // the included file's lines already carry their own listing entries.
                // The _includedThisLine sentinel set by IncludeFile's first statement
                // is the authoritative signal that this line was an include.
                byte[] lineBytes = _includedThisLine
                    ? Array.Empty<byte>()
                    : CollectBytesEmitted(_lineStartPc, _pc);
                _listing.Add(new ListingEntry
                {
                    LineNumber = _currentLine + 1,
                    Address = _lineStartPc,
                    Bytes = lineBytes,
                    SourceText = line,
                    FileName = _currentFile,
                    Cycles = _lastInstructionCycles
                });

                // A fatal error or END, !EOF or !SERIOUS ends the pass early. The stabilization check
                // below still runs.
                if (_errors.HasFatalError || _stopAssembly) break;
            }

            if (_ifStack.Count > 0)
            {
                ReportError(ErrorCode.MissingEndif, "Unclosed IF block at end of file");
            }

            // A macro definition left open at EOF would silently vanish
            // (and swallow the tail of the file on a wrong-case ".endm").
            if (_macros.IsCapturing)
            {
                ReportError(ErrorCode.MissingEndif,
                    "Unterminated macro definition '" + _macros.CapturingName + "' (missing .endm)");
                _macros.ResetForNewPass();
            }

            // An unclosed .for/.while/.if block would silently emit nothing.
            if (_capturingBlock)
            {
                ReportError(ErrorCode.MissingEndif,
                    $"Unterminated .{_blockKind.ToString().ToLowerInvariant()} block " +
                    $"opened at line {_blockStartLine} (missing '}}')");
                _capturingBlock = false; _blockBody.Clear(); _blockElseBody.Clear();
            }

            // Check if assembly stabilized
            if (!_phaseErrors && !_errors.HasErrors)
            {
                Verbose($"Pass {_pass} complete - assembly stabilized");
                break;
            }

            if (_phaseErrors)
            {
                Verbose($"Pass {_pass} complete - phase errors detected, will retry");
            }

            if (_pass == _options.MaxPasses && _phaseErrors)
            {
                ReportError(ErrorCode.TooManyPasses,
                    $"Assembly did not stabilize after {_options.MaxPasses} passes");
            }

            _pass++;
        }

        // Check for undefined labels after final pass; each is reported at its first reference.
        foreach (var sym in _symbols.GetAllSymbols(SymbolSortMode.Alphabetical).Where(s => s.IsUnknown).ToList())
        {
            var (file, line) = sym.References.FirstOrDefault();
            ReportError(ErrorCode.UndefinedSymbol,
                "Undefined symbol: " + sym.Name, line > 0 ? line : null, file);
        }

        // Detect overlapping segments
        DetectOverlaps();

        // Build output
        var output = BuildOutput();
        var ranges = BuildMemoryRanges();

        return new AssemblyResult
        {
            Success = !_errors.HasErrors,
            Errors = _errors.Errors.Where(e => e.Severity >= ErrorSeverity.Error).ToList(),
            Warnings = _errors.Errors.Where(e => e.Severity == ErrorSeverity.Warning).ToList(),
            Output = output,
            StartAddress = _segments.Count > 0 ? _segments.Min(s => s.StartAddress) : 0,
            EndAddress = _segments.Count > 0 ? _segments.Max(s => s.EndAddress) : 0,
            Symbols = _symbols,
            // A run that never stabilizes leaves the counter one past the last pass.
            PassCount = Math.Min(_pass, _options.MaxPasses),
            MemoryRanges = ranges,
            Listing = _listing.ToList(),
            ViceCommands = _viceCommands.ToList()
        };
    }

    /// <summary>
    /// Replace C-style /* ... */ block comments with equal-length whitespace,
    /// leaving newlines in place so diagnostic line numbers stay correct.
    /// Comment markers inside "..." strings or '...' character literals are
    /// left untouched, and an unterminated block comment swallows the rest of
    /// the file (its remaining newlines are preserved). Block comments do not
    /// nest. A "//" or ";" line comment is left intact.
    /// Only block comments are stripped here.
    /// </summary>
    internal static string StripBlockComments(string source)
    {
        var sb = new System.Text.StringBuilder(source.Length);
        bool inString = false, inChar = false, inLineComment = false, inBlockComment = false;
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            char next = i + 1 < source.Length ? source[i + 1] : '\0';

            if (inBlockComment)
            {
                if (c == '*' && next == '/')
                {
                    // The two comment characters become two spaces, so every column stays aligned
                    // with the original source.
                    sb.Append("  ");
                    i++;
                    inBlockComment = false;
                }
                else
                {
                    // Only newlines survive inside a block comment, so line counts after it are
                    // unchanged.
                    sb.Append(c == '\n' ? '\n' : ' ');
                }
                continue;
            }
            // Line comments are left to the lexer: they run to end of line,
            // and any block-comment marker inside them is kept as is.
            if (inLineComment)
            {
                if (c == '\n')
                {
                    inLineComment = false;
                    sb.Append('\n');
                }
                else
                {
                    sb.Append(c);
                }
                continue;
            }
            if (inString)
            {
                sb.Append(c);
                // A backslash copies the next char verbatim, so \" does not close the string. A
                // newline always ends the string, so an unclosed quote cannot swallow later lines.
                if (c == '\\' && next != '\0') { sb.Append(next); i++; }
                else if (c == '"') inString = false;
                else if (c == '\n') inString = false;
                continue;
            }
            if (inChar)
            {
                sb.Append(c);
                if (c == '\\' && next != '\0') { sb.Append(next); i++; }
                else if (c == '\'') inChar = false;
                else if (c == '\n') inChar = false;
                continue;
            }

            if (c == '"') { inString = true; sb.Append(c); }
            else if (c == '\'') { inChar = true; sb.Append(c); }
            else if (c == ';') { inLineComment = true; sb.Append(c); }
            else if (c == '/' && next == '/') { inLineComment = true; sb.Append(c); }
            else if (c == '/' && next == '*') { inBlockComment = true; sb.Append("  "); i++; }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Assemble a single line.
    /// </summary>
    private void AssembleLine(string line, int lineNumber)
    {
        // In brace-block capture: accumulate lines until the matching '}'
        if (_capturingBlock)
        {
            CaptureBlockLine(line);
            return;
        }

        // In macro capture: accumulate lines, only recognize ENDM
        if (_macros.IsCapturing)
        {
            var trimmed = line.TrimStart();
            var first = trimmed.TrimStart().Split(new[] { ' ', '\t' })[0].ToUpperInvariant();
            if (first == "ENDM" || first == ".ENDM" || first == "ENDMACRO" || first == "EOM")
            {
                _macros.EndMacroDefinition();
                return;
            }
            // A nested definition is counted, so that its ENDM does not close the outer macro.
            if (first == "MACRO" || first == ".MACRO" || first == "MAC")
            {
                var parts = trimmed.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                _macros.BeginMacroDefinition(parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : null, _currentFile, lineNumber);
            }
            else _macros.AddMacroLine(line);
            return;
        }

        // In .for capture mode: collect body until ENDFOR/NEXT
        if (_forCapturing)
        {
            var trimmed = line.TrimStart().Split(new[] { ' ', '\t' })[0].ToUpperInvariant().TrimStart('.');
            // Nested FOR lines are counted so that the matching ENDFOR/NEXT closes the inner loop
            // instead of the one being captured.
            if (trimmed == "FOR")
            {
                _forNesting++;
                _forBody!.Add(line);
                return;
            }
            if (trimmed == "ENDFOR" || trimmed == "NEXT")
            {
                if (_forNesting > 0)
                {
                    _forNesting--;
                    _forBody!.Add(line);
                    return;
                }
                // Only the outermost terminator runs the loop. The inner loops are replayed as
                // body lines and captured again on each iteration.
                ExecuteForLoop(_forLine);
                return;
            }
            _forBody!.Add(line);
            return;
        }

        if (TryBlockOrMacroCall(line, lineNumber)) return;

        var lexTokens = Lexer.TokenizeLine(line);
        var p = new LineParser(lexTokens, _errors);
        var parsed = p.Parse();

        if (parsed.IsEmpty) return;

        // The parser takes a lone dot name it does not know, such as ".end", for a label; a
        // directive registered under that name (END with --endkeyword) runs instead.
        if (!parsed.HasMnemonic && parsed.Label is { } lone && lone.StartsWith('.') && IsDirective(lone))
            (parsed.Mnemonic, parsed.HasMnemonic, parsed.IsDirective, parsed.Label) = (lone, true, true, null);

        // ENDS/ENDSTRUCT closes a structure and is never taken for a field.
        bool endsForm = parsed.HasMnemonic &&
            (parsed.Mnemonic.Equals("ENDSTRUCT", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals(".ENDSTRUCT", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals("ENDS", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals(".ENDS", StringComparison.OrdinalIgnoreCase));

        // .struct/.enum field definition inside an open block.
        if (!endsForm && _directives.TryProcessStructField(
                parsed.Label ?? "", parsed.Mnemonic, parsed.RawOperand, lineNumber))
            return;

        // Check for "label .equ value" or "label = value"
        bool isEqu = parsed.HasMnemonic &&
            (parsed.Mnemonic.Equals("EQU", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals(".EQU", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals("SET", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals(".SET", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic == "=");

        bool isMacroDef = parsed.HasMnemonic &&
            (parsed.Mnemonic.Equals("MACRO", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals(".MACRO", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals("MAC", StringComparison.OrdinalIgnoreCase));

        bool isStructDef = parsed.HasMnemonic &&
            (parsed.Mnemonic.Equals("STRUCT", StringComparison.OrdinalIgnoreCase) ||
             parsed.Mnemonic.Equals(".STRUCT", StringComparison.OrdinalIgnoreCase));

        // A label on an .equ/=/macro/struct line is handed to the directive
        // (PendingEquLabel) instead of being defined at the current PC.
        if (parsed.HasLabel)
        {
            // The label is handed to the directive through PendingEquLabel, which reads and clears
            // it, instead of defining a PC label. Inside a false .if no directive runs to consume
            // it, so it is not set there.
            if (isEqu || isMacroDef || isStructDef)
            {
                if (AssemblyEnabled) PendingEquLabel = parsed.Label;
            }
            else HandleLabel(parsed.Label, lineNumber);
        }

        // Labels above are still seen here but skipped by HandleLabel when assembly is off.
        // Conditional directives must always run, or a false .if could never reach its
        // .else/.endif.
        if (!AssemblyEnabled && !IsConditionalDirective(parsed.Mnemonic))
        {
            return;
        }

        if (parsed.HasMnemonic)
        {
            // Check if it's a macro
            if (_macros.IsMacro(parsed.Mnemonic))
            {
                ExpandMacro(parsed.Mnemonic, parsed.RawOperand, lineNumber);
            }
            // Check if it's a directive
            else if (parsed.IsDirective || IsDirective(parsed.Mnemonic))
            {
                // The parser cuts the comment off the operand; .break takes it back as the
                // comment of its VICE command.
                var operand = parsed.Comment != null && parsed.Mnemonic.TrimStart('.').Equals("BREAK", StringComparison.OrdinalIgnoreCase)
                    ? parsed.RawOperand + " ;" + parsed.Comment.TrimStart(';', '/')
                    : parsed.RawOperand;
                _directives.Process(parsed.Mnemonic, operand, lineNumber);
            }
            // Check if it's an instruction
            else
            {
                AssembleInstruction(parsed.Mnemonic, parsed.RawOperand, lineNumber);
            }
        }
    }

    /// <summary>
    /// Starts capturing a brace block ("[label:] .for|while|if (…) {" or ".macro name(params) {"),
    /// or expands a parenthesised macro call (":name(args)", or "[label:] name(args)" where name
    /// is a defined macro). Returns false for any other line.
    /// </summary>
    private bool TryBlockOrMacroCall(string line, int lineNumber)
    {
        var def = _macroDefRe.Match(line);
        var flow = _controlFlowRe.Match(line);
        if (def.Success && def.Groups[3].Value.Trim() == "{")
        {
            (_blockKind, _blockMacroName, _blockMacroParams) = (BlockKind.Macro, def.Groups[1].Value, def.Groups[2].Value);
            (_blockHeader, _blockLabel) = ("", null);
        }
        else if (flow.Success && flow.Groups[3].Value.TrimEnd().EndsWith('{'))
        {
            _blockKind = Enum.Parse<BlockKind>(flow.Groups[2].Value, ignoreCase: true);
            _blockHeader = flow.Groups[3].Value.TrimEnd()[..^1].Trim();
            _blockLabel = flow.Groups[1].Success ? flow.Groups[1].Value : null;
        }
        else
        {
            // The bare form applies only to macro names, so "jmp ($fffc)" is left alone.
            var call = _macroCallColonRe.Match(line);
            var bare = call.Success ? null : _macroCallBareRe.Match(line);
            if (bare != null && (!bare.Success || !_macros.IsMacro(bare.Groups[2].Value))) return false;
            // The arguments must be one parenthesised group: "m (a+1)*2, (b)" is an ordinary call.
            var args = bare?.Groups[3].Value ?? call.Groups[2].Value;
            if (MatchParen("(" + args + ")", 0) != args.Length + 1) return false;
            if (!AssemblyEnabled) return true;
            if (bare != null && bare.Groups[1].Success) HandleLabel(bare.Groups[1].Value, lineNumber);
            ExpandMacro(bare?.Groups[2].Value ?? call.Groups[1].Value, args, lineNumber);
            return true;
        }
        _capturingBlock = true;
        _blockStartLine = lineNumber;
        (_blockDepth, _blockInElse) = (1, false);
        _blockBody.Clear();
        _blockElseBody.Clear();
        return true;
    }

    /// <summary>
    /// Adds a line to the brace block being captured, counting nested braces outside strings and
    /// comments. The matching '}' runs the block; after "} else {" an if collects its else-body.
    /// </summary>
    private void CaptureBlockLine(string line)
    {
        int parens = 0; char inStr = '\0';
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inStr != '\0') { if (c == inStr) inStr = '\0'; continue; }
            if (c == '"' || c == '\'') { inStr = c; continue; }
            if (c == '(') parens++;
            else if (c == ')') parens--;
            // A ';' inside parentheses separates the parts of a for header; it is no comment.
            else if (parens == 0 && (c == ';' || (c == '/' && i + 1 < line.Length && line[i + 1] == '/'))) break;
            else if (c == '{') _blockDepth++;
            else if (c == '}' && --_blockDepth == 0)
            {
                if (!string.IsNullOrWhiteSpace(line[..i])) (_blockInElse ? _blockElseBody : _blockBody).Add(line[..i]);
                if (_blockKind == BlockKind.If && !_blockInElse && System.Text.RegularExpressions.Regex.IsMatch(
                        line[(i + 1)..], @"^\s*else\s*\{\s*(?://.*|;.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    (_blockDepth, _blockInElse) = (1, true);
                    return;
                }
                _capturingBlock = false;
                RunBlock();
                return;
            }
        }
        (_blockInElse ? _blockElseBody : _blockBody).Add(line);
    }

    /// <summary>
    /// Runs a closed brace block: registers a macro, or assembles an if, while or for body. Each
    /// run is wrapped in "{" … "}", so it gets its own brace scope, owned by the block's leading
    /// label when there is one.
    /// </summary>
    private void RunBlock()
    {
        // Copied first: a block nested in the body reuses the capture fields.
        var (kind, header, line) = (_blockKind, _blockHeader, _blockStartLine);
        var body = new List<string> { "{" };
        body.AddRange(_blockBody);
        body.Add("}");
        var elseBody = new List<string> { "{" };
        elseBody.AddRange(_blockElseBody);
        elseBody.Add("}");
        if (!AssemblyEnabled) return;
        if (!string.IsNullOrEmpty(_blockLabel)) HandleLabel(_blockLabel, line);

        switch (kind)
        {
            case BlockKind.Macro:
                _macros.BeginMacroDefinition(_blockMacroName, _blockMacroParams, _currentFile, line);
                body.ForEach(_macros.AddMacroLine);
                _macros.EndMacroDefinition();
                break;
            case BlockKind.If:
                foreach (var bodyLine in EvalScriptValue(header) != 0 ? body : elseBody)
                    ReplayLine(bodyLine, line);
                EndReplay();
                break;
            case BlockKind.While:
                for (int iterations = 0; EvalScriptValue(header) != 0; iterations++)
                {
                    // Infinite-loop guard, as for .for
                    if (iterations >= 65536)
                    {
                        ReportError(ErrorCode.RepeatNegative, ".while loop exceeded 65536 iterations", line);
                        break;
                    }
                    foreach (var bodyLine in body) ReplayLine(bodyLine, line);
                }
                EndReplay();
                break;
            case BlockKind.For:
                RunForBlock(header, body, line);
                break;
        }
    }

    /// <summary>
    /// Runs a "for (init; condition; step) { … }" block through the .for replay: init is
    /// "[var] name = expr", the condition "name &lt; expr" (or &lt;=, &gt;, &gt;=), the step
    /// "name++", "name--", "name += expr" or "name -= expr".
    /// </summary>
    private void RunForBlock(string header, List<string> body, int line)
    {
        var spec = header.StartsWith('(') && MatchParen(header, 0) == header.Length - 1 ? header[1..^1] : header;
        var parts = SplitTopLevel(spec, ';');
        var init = parts.Count == 3 ? System.Text.RegularExpressions.Regex.Match(parts[0], @"^\s*(?:var\s+)?([A-Za-z_]\w*)\s*=(.+)$") : null;
        var cond = parts.Count == 3 ? System.Text.RegularExpressions.Regex.Match(parts[1], @"^\s*([A-Za-z_]\w*)\s*(<=|>=|<|>)(.+)$") : null;
        var step = parts.Count == 3 ? System.Text.RegularExpressions.Regex.Match(parts[2], @"^\s*([A-Za-z_]\w*)\s*(\+\+|--|\+=|-=)(.*)$") : null;
        if (init is not { Success: true } || cond is not { Success: true } || step is not { Success: true })
        {
            ReportError(ErrorCode.SyntaxError,
                $".for {header}: expected (init; condition; step), e.g. (var i = 0; i < 8; i++)", line);
            return;
        }

        long bound = EvalScriptValue(cond.Groups[3].Value);
        string op = cond.Groups[2].Value;
        long stepValue = step.Groups[2].Value switch
        {
            "++" => 1,
            "--" => -1,
            "+=" => EvalScriptValue(step.Groups[3].Value),
            _ => -EvalScriptValue(step.Groups[3].Value)
        };
        // The replay runs while var < end (or > end); an inclusive bound moves the end one on.
        long end = op == "<=" ? bound + 1 : op == ">=" ? bound - 1 : bound;
        BeginForLoop(init.Groups[1].Value, EvalScriptValue(init.Groups[2].Value), end, stepValue, op.StartsWith('<'), line);
        _forBody!.AddRange(body);
        ExecuteForLoop(line);
    }

    /// <summary>
    /// Stop expanding the current macro (.exitm).
    /// </summary>
    internal void ExitMacro() => _exitMacro = true;

    /// <summary>
    /// Expand a macro body inline, line by line, so .exitm can stop it.
    /// </summary>
    private void ExpandMacro(string name, string? operands, int line)
    {
        try
        {
            var body = _macros.ExpandMacro(name, operands);
            if (body == null)
            {
                ReportError(ErrorCode.MacroNotFound,
                    "Macro not found: " + name, line);
                return;
            }

            _exitMacro = false;
            // The if-depth is recorded so that .if blocks left open by the macro body are popped
            // afterwards, and cannot leak into the caller's lines.
            int ifDepth = _ifStack.Count;
            // Execute macro lines individually so .exitm can stop the expansion
            try
            {
                foreach (var macroLine in body)
                {
                    if (_exitMacro) break;
                    // Every expanded line reports the call line's number, so errors inside a macro
                    // point at the call site.
                    AssembleLine(macroLine, line);
                }
            }
            finally
            {
                _macros.EndExpansion();
            }
            // The flag is reset so that .exitm only stops this expansion. A caller that is
            // itself a macro keeps running.
            _exitMacro = false;

            // Drain unclosed if-blocks from macro body
            while (_ifStack.Count > ifDepth) _ifStack.Pop();
        }
        catch (InvalidOperationException ex)
        {
            ReportError(ErrorCode.MacroNestingTooDeep, ex.Message, line);
        }
    }

    /// <summary>
    /// Include a file.
    /// </summary>
    internal void IncludeFile(string filename, int line)
    {
        // Set before any checks, so even a failed include suppresses this line's listing bytes.
        _includedThisLine = true;

        var fullPath = Path.GetFullPath(filename);

        // Circular include detection
        if (_activeIncludes.Contains(fullPath))
        {
            ReportError(ErrorCode.IncludeRecursion,
                "Circular include detected: " + filename, line);
            return;
        }

        // Depth ceiling: legitimately nested includes abort cleanly past the
        // limit rather than running forever.
        if (_includeStack.Count >= 64)
        {
            ReportError(ErrorCode.IncludeRecursion,
                $"Include nesting too deep (max 64): {filename}", line);
            return;
        }

        string[] lines;
        try
        {
            // The file is read again on every pass; its block comments are stripped as the main
            // source's are.
            lines = StripBlockComments(string.Join('\n', File.ReadAllLines(filename))).Split('\n');
        }
        catch (Exception ex)
        {
            ReportError(ErrorCode.FileReadError,
                "Error reading include file: " + ex.Message, line);
            return;
        }

        // Save state
        var savedFile = _currentFile;
        // The line counter and file are restored after the loop, so the outer loop continues where
        // it left off.
        var savedLine = _currentLine;
        _includeStack.Push((_currentFile, _currentLine));
        _activeIncludes.Add(fullPath);
        _currentFile = filename;

        Verbose($"Including file: {filename} (depth {_includeStack.Count})");

        for (int i = 0; i < lines.Length; i++)
        {
            _currentLine = i;
            _lineStartPc = _pc;
            _lastInstructionCycles = null;
            _includedThisLine = false;
            AssembleLine(lines[i], i + 1);
            // Record listing entry for each line in the included file; a nested include line
            // leaves its bytes to the nested file's own entries.
            byte[] inclLineBytes = _includedThisLine ? Array.Empty<byte>() : CollectBytesEmitted(_lineStartPc, _pc);
            _listing.Add(new ListingEntry
            {
                LineNumber = i + 1,
                Address = _lineStartPc,
                Bytes = inclLineBytes,
                SourceText = lines[i],
                FileName = _currentFile,
                Cycles = _lastInstructionCycles
            });
            if (_errors.HasFatalError || _stopAssembly) break;
        }

        // Restore state; the .include row itself carries no cycles or bytes of the included lines.
        _lastInstructionCycles = null;
        _includedThisLine = true;
        _activeIncludes.Remove(fullPath);
        _includeStack.Pop();
        _currentFile = savedFile;
        _currentLine = savedLine;
    }

    /// <summary>
    /// Resolve an include path by searching in order:
    /// 1. As-is (if absolute and file exists)
    /// 2. Relative to source file directory
    /// 3. Each configured include path
    /// Returns the resolved path, or null if not found.
    /// </summary>
    internal string? ResolveIncludePath(string filename)
    {
        // Absolute path takes priority
        if (Path.IsPathRooted(filename) && File.Exists(filename))
            return filename;

        // Search directory of the main source file
        var sourceDir = SourceDirectory;
        // Path.Combine returns filename unchanged when it is rooted, so a rooted path that does
        // not exist falls through to the same failure check.
        var candidate = Path.Combine(sourceDir, filename);
        if (File.Exists(candidate)) return candidate;

        // Search each include path from settings
        foreach (var dir in _options.IncludePaths)
        {
            candidate = Path.Combine(dir, filename);
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>Add an include search path directory (from .incdir).</summary>
    internal void AddIncludePath(string dir)
    {
        // A relative include directory is resolved against the main source's directory. Duplicates
        // are skipped.
        var resolved = Path.IsPathRooted(dir) ? dir : Path.Combine(SourceDirectory, dir);
        if (!_options.IncludePaths.Contains(resolved))
        {
            _options.IncludePaths.Add(resolved);
        }
    }

    /// <summary>
    /// Enable or disable cycle counting of emitted code (driven by
    /// .cycles / .endcycles). While enabled, every emitted instruction's
    /// base cycle count is recorded.
    /// </summary>
    internal void SetCycleCounting(bool enabled)
    {
        _cycleCountingActive = enabled;
        // .cycles (re)starts the block's running total.
        if (enabled) _cycleBlockTotal = 0;
    }

    /// <summary>True while between .cycles and .endcycles.</summary>
    internal bool CycleCountingActive => _cycleCountingActive;

    /// <summary>
    /// .rasterbudget N — set (or clear with null) the raster-line budget
    /// reported at every .endcycles.
    /// </summary>
    internal void SetRasterBudget(int? line) => _rasterBudget = line;

    internal int? RasterBudget => _rasterBudget;

    /// <summary>Cycles counted so far by the current .cycles block.</summary>
    internal int CycleBlockTotal => _cycleBlockTotal;

    /// <summary>
    /// Begin capturing a .for loop. Subsequent lines are buffered until
    /// ENDFOR/NEXT is seen, then the loop executes with each line assembled
    /// fresh on every iteration. This gives "unroll loop" semantics.
    /// </summary>
    internal void BeginForLoop(string varName, long start, long end, long step, bool isLessThan, int line)
    {
        _forCapturing = true;
        _forBody = new List<string>();
        _forVarName = varName;
        _forStart = start;
        _forEnd = end;
        _forStep = step;
        _forConditionIsLessThan = isLessThan;
        _forNesting = 0;
        _forLine = line;
    }

    /// <summary>
    /// Execute a captured .for loop body, defining the loop variable
    /// afresh for each iteration.
    /// </summary>
    private void ExecuteForLoop(int line)
    {
        _forCapturing = false;
        if (_forBody == null || _forVarName == null) return;

        var body = _forBody;
        var varName = _forVarName;
        var start = _forStart;
        // Taken before the body runs: a nested loop in the body begins its own capture in these
        // fields.
        var (end, step, isLessThan) = (_forEnd, _forStep, _forConditionIsLessThan);

        var iterations = 0;
        // When step is zero or points away from the end, the loop never ends on its own. Only the
        // iteration guard stops it.
        for (long iter = start; isLessThan ? iter < end : iter > end; iter += step)
        {
            // Infinite-loop guard
            if (iterations++ > 65536)
            {
                ReportError(ErrorCode.RepeatNegative,
                    ".for loop exceeded 65536 iterations", line);
                break;
            }

            // The loop variable is redefined with each value. Body lines are assembled fresh every
            // time, so each iteration emits its own code.
            _symbols.Define(varName, SymbolType.Variable, iter, SymbolFlags.None, _currentFile, line);

            foreach (var forLine in body)
            {
                ReplayLine(forLine, line);

                // Returning early here leaves _forBody set. It is replaced the next time a loop
                // begins.
                if (_errors.HasFatalError || _stopAssembly) return;
            }
        }

        _forBody = null;
        _forVarName = null;
        EndReplay();
    }

    /// <summary>
    /// Assembles one replayed body line (of a loop or brace block) with its own listing row.
    /// </summary>
    private void ReplayLine(string forLine, int line)
    {
        _lastInstructionCycles = null;
        _lineStartPc = _pc;

        // Every body line carries the .for (or block) line number, so listing entries and errors
        // point back at the loop header.
        AssembleLine(forLine, line);

        // Collect bytes for listing — skip blank lines that emit nothing
        byte[] forLineBytes = CollectBytesEmitted(_lineStartPc, _pc);
        if (forLineBytes.Length > 0 || !string.IsNullOrWhiteSpace(forLine))
        {
            _listing.Add(new ListingEntry
            {
                LineNumber = line,
                Address = _lineStartPc,
                Bytes = forLineBytes,
                SourceText = forLine,
                FileName = _currentFile,
                Cycles = _lastInstructionCycles
            });
        }
    }

    /// <summary>
    /// After a replay, the closing line's own listing row holds no bytes or cycles of the body.
    /// </summary>
    private void EndReplay()
    {
        _lineStartPc = _pc;
        _lastInstructionCycles = null;
    }

    private void RecordCycles(int cycles)
    {
        if (!_cycleCountingActive) return;
        _lastInstructionCycles = cycles;
        // Keep the block running total in sync for .rasterbudget.
        _cycleBlockTotal += cycles;
    }

    /// <summary>
    /// Handle a label definition.
    /// </summary>
    private void HandleLabel(string name, int line)
    {
        if (!AssemblyEnabled) return;

        // Stash the label as a candidate owner of an upcoming brace scope
        // (see OpenBraceScope), and define it as a normal label so other
        // code can reference it.
        _pendingScopeLabel = name;
        // The PC is stored with the label, so OpenBraceScope only takes it as owner while nothing
        // has been emitted since the label.
        _pendingScopeLabelPc = _pc;
        DefineLabelAt(name, _pc, line);
        // A global label opens the scope of the local (.x / @x) labels that follow it; a label
        // inside a brace scope belongs to that scope and is no global label.
        if (!SymbolTable.IsLocalName(name) && _symbols.BracePath.Length == 0) _symbols.CurrentScope = name;
    }

    /// <summary>
    /// Define a label at a specific PC.
    /// </summary>
    private void DefineLabelAt(string name, int pc, int line)
    {
        if (!AssemblyEnabled) return;

        var existing = _symbols.LookupCurrentScope(name);

        if (existing != null)
        {
            if (existing.IsUnknown)
            {
                // Forward reference now resolved: the reads before it were unresolved, so another
                // pass is needed whatever value the placeholder held.
                Verbose($"Line {line}: Label '{name}' forward ref resolved -> ${pc:X4}");
                _phaseErrors = true;
                _symbols.Define(name, SymbolType.Label, pc, SymbolFlags.None, _currentFile, line);
            }
            else if (existing.Type == SymbolType.Label)
            {
                // A label defined again from the same file and line is the same source line on a
                // later pass. Any other site is a real redefinition.
                if (existing.DefinedInFile != _currentFile || existing.DefinedAtLine != line)
                    ReportError(ErrorCode.LabelRedefined, "Label '" + name + "' already defined at " + FormatDefinitionSite(existing), line);
                else if (_pass > 1 && existing.Value != pc)
                {
                    Verbose($"Line {line}: Label '{name}' changed ${existing.Value:X4} -> ${pc:X4}");
                    _phaseErrors = true;
                    existing.SetValue(pc);
                }
            }
            else if (existing.DefinedInFile != _currentFile || existing.DefinedAtLine != line)
            {
                // A constant, variable or platform constant of the same name, defined elsewhere.
                ReportError(ErrorCode.LabelRedefined,
                    "Label already defined: " + name, line);
            }
        }
        else
        {
            _symbols.Define(name, SymbolType.Label, pc, SymbolFlags.None, _currentFile, line);
        }
    }

    /// <summary>
    /// Assemble an instruction.
    /// </summary>
    private void AssembleInstruction(string mnemonic, string? operand, int line)
    {
        var instr = _instructionSet.GetInstruction(mnemonic.ToUpperInvariant());
        if (instr == null)
        {
            ReportError(ErrorCode.UnknownMnemonic,
                "Unknown instruction: " + mnemonic, line);
            return;
        }

        // Handle inline labels (label: instruction)
        string? inlineLabel = null;
        if (!string.IsNullOrEmpty(operand))
        {
            // Check if operand starts with "label:" pattern
            var labelMatch = System.Text.RegularExpressions.Regex.Match(operand,
                @"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*:\s*(.+)$");
            if (labelMatch.Success)
            {
                inlineLabel = labelMatch.Groups[1].Value;
                operand = labelMatch.Groups[2].Value;
            }
        }

        // The inline label is defined at the operand byte, one past the opcode.
        int nextPc = _pc + 1;
        if (inlineLabel != null)
            DefineLabelAt(inlineLabel, nextPc, line);

        // Resolve name[i] and list accessors (.get/.size) in the operand.
        if (operand != null)
            operand = ResolveListAccessors(operand);

        var parsedOperand = LineParser.ParseOperand(operand ?? "", LookupSymbol);
        AddressingMode mode = parsedOperand.Mode;
        // Unresolved with no symbol to wait for, the operand is malformed; no later pass mends it.
        if (parsedOperand.IsUnresolved && parsedOperand.SymbolName == null)
            ReportError(ErrorCode.SyntaxError, "Invalid expression: " + operand!.Trim(), line);

        // .noopt: don't narrow to zero page.
        if (!_options.OptimizationEnabled && !parsedOperand.ForcedZeroPage)
        {
            if (mode == AddressingMode.ZeroPage &&
                instr.SupportsMode(AddressingMode.Absolute))
                mode = AddressingMode.Absolute;
            else if (mode == AddressingMode.ZeroPageX &&
                     instr.SupportsMode(AddressingMode.AbsoluteX))
                mode = AddressingMode.AbsoluteX;
            else if (mode == AddressingMode.ZeroPageY &&
                     instr.SupportsMode(AddressingMode.AbsoluteY))
                mode = AddressingMode.AbsoluteY;
        }

        if (!instr.SupportsMode(mode))
        {
            // Try fallback modes
            mode = TryFallbackMode(instr, parsedOperand, mode);

            // The fallback can return the same mode it was given. That is why support is checked
            // again here.
            if (mode == AddressingMode.Unknown || !instr.SupportsMode(mode))
            {
                ReportError(ErrorCode.IllegalAddressingMode,
                    "Addressing mode not supported for " + mnemonic, line);
                return;
            }
        }

        // Emit instruction bytes
        if (mode == AddressingMode.Relative)
        {
            EmitBranch(instr, parsedOperand, line);
        }
        else
        {
            var opcode = instr.GetOpcode(mode);
            if (opcode == null)
            {
                ReportError(ErrorCode.IllegalAddressingMode,
                    $"Cannot get opcode for {mnemonic} with {mode}", line);
                return;
            }

            int size = instr.GetInstructionSize(mode);

            // Bank-aware access detection
            if (_bankConfig != null && !parsedOperand.IsUnresolved &&
                mode != AddressingMode.Unknown &&
                mode != AddressingMode.Accumulator &&
                mode != AddressingMode.Immediate8 &&
                mode != AddressingMode.Immediate16 &&
                mode != AddressingMode.Relative)
            {
                // Only addresses from resolved memory operands are checked. Immediates and
                // branches are not addresses, and unresolved ones are still placeholders.
                CheckBankAccess((int)parsedOperand.Value, line);
            }

            // Record base cycle count
            var cycles = instr.GetCycles(mode);
            // Only the base cycle count is recorded. Extra cycles for page crossings or taken
            // branches are not added.
            if (cycles.HasValue) RecordCycles(cycles.Value);

            Emit(opcode.Value);

            switch (size)
            {
                case 1:
                    // Implied/Accumulator - no operand
                    break;
                case 2:
                    // 8-bit operand. An oversized immediate is truncated with
                    // a warning; an oversized zero-page address is an error.
                    long v = parsedOperand.Value;
                    // Values from -$80 to $FF are accepted, so negative immediates like #-1 are
                    // encoded as their low byte ($FF).
                    if (v > 0xFF || v < -0x80)
                    {
                        if (mode == AddressingMode.Immediate8)
                            ReportWarning(ErrorCode.ValueOutOfRange,
                                $"Immediate ${parsedOperand.Value:X} truncated to ${parsedOperand.Value & 0xFF:X2}", line);
                        else
                            ReportError(ErrorCode.ValueOutOfRange,
                                $"Value ${parsedOperand.Value:X} too large for zero page", line);
                    }
                    Emit((byte)(parsedOperand.Value & 0xFF));
                    break;
                case 3:
                    Emit((byte)(parsedOperand.Value & 0xFF));
                    // 16-bit operands are emitted little-endian, low byte first. Example: $1234
                    // emits $34 then $12.
                    Emit((byte)((parsedOperand.Value >> 8) & 0xFF));
                    break;
                case 4:
                    Emit((byte)(parsedOperand.Value & 0xFF));
                    Emit((byte)((parsedOperand.Value >> 8) & 0xFF));
                    Emit((byte)((parsedOperand.Value >> 16) & 0xFF));
                    break;
            }
        }
    }

    /// <summary>
    /// Emit a branch instruction.
    /// </summary>
    private void EmitBranch(Instruction instr, OperandResult operand, int line)
    {
        var opcode = instr.GetOpcode(AddressingMode.Relative);
        if (opcode == null) return;

        // Record base cycle count
        var cycles = instr.GetCycles(AddressingMode.Relative);
        if (cycles.HasValue) RecordCycles(cycles.Value);

        Emit(opcode.Value);

        // The offset is measured from the address after the two-byte branch. The opcode has
        // already been emitted, so _pc + 1 is the end of the instruction.
        long offset = operand.Value - (_pc + 1);

        if (operand.IsUnresolved)
        {
            // Forward reference unknown - will resolve in next pass
            Verbose($"Line {line}: Unresolved branch target");
            // A placeholder byte keeps the size fixed at two bytes, so labels after the branch do
            // not move between passes.
            Emit(0); // Placeholder
            _phaseErrors = true;
            return;
        }

        if (offset < -128 || offset > 127)
        {
            ReportError(ErrorCode.BranchOutOfRange,
                $"Branch target out of range (offset {offset})", line);
            // An out-of-range branch still emits a zero byte, so the code after it keeps its
            // layout.
            Emit(0);
            return;
        }

        Emit((byte)(offset & 0xFF));
    }

    /// <summary>
    /// Try fallback addressing modes.
    /// </summary>
    private AddressingMode TryFallbackMode(Instruction instr, OperandResult operand, AddressingMode requested)
    {
        // Zero page X/Y -> could be Absolute
        if (requested == AddressingMode.ZeroPage && instr.SupportsMode(AddressingMode.Absolute))
            return AddressingMode.Absolute;
        if (requested == AddressingMode.ZeroPageX && instr.SupportsMode(AddressingMode.AbsoluteX))
            return AddressingMode.AbsoluteX;
        if (requested == AddressingMode.ZeroPageY && instr.SupportsMode(AddressingMode.AbsoluteY))
            return AddressingMode.AbsoluteY;

        // Absolute -> could be zero page if value fits
        if (_options.OptimizationEnabled && operand.Value <= 0xFF &&
            !operand.ForcedAbsolute && !operand.IsUnresolved)
        {
            if (requested == AddressingMode.Absolute && instr.SupportsMode(AddressingMode.ZeroPage))
                return AddressingMode.ZeroPage;
            if (requested == AddressingMode.AbsoluteX && instr.SupportsMode(AddressingMode.ZeroPageX))
                return AddressingMode.ZeroPageX;
            if (requested == AddressingMode.AbsoluteY && instr.SupportsMode(AddressingMode.ZeroPageY))
                return AddressingMode.ZeroPageY;
        }

        // Absolute or zero page -> could be relative (for branch-like look)
        if ((requested == AddressingMode.Absolute || requested == AddressingMode.ZeroPage) &&
            instr.SupportsMode(AddressingMode.Relative))
            return AddressingMode.Relative;

        // (zp) -> (abs) for instructions without zero-page indirect, such as JMP ($00FB)
        if (requested == AddressingMode.ZeroPageIndirect && instr.SupportsMode(AddressingMode.Indirect))
            return AddressingMode.Indirect;

        return requested;
    }

    /// <summary>
    /// Set the active alignment limit (.spritealign and the other block alignments).
    /// When active, every Emit checks if PC exceeds the limit and warns.
    /// </summary>
    internal void SetAlignLimit(string alignment, int sizeBytes, int line)
    {
        // Pad with the fill byte up to the alignment boundary, then limit
        // the block to sizeBytes.
        _alignLimitEnd = null;
        int alignTo = alignment switch
        {
            "sprite" => 64,
            "charset" => 2048,
            "bitmap" => 8192,
            "screen" => 1024,
            "sid" => 256,
            _ => 256
        };
        // The padding is filled with FillByte and goes through Emit, so it counts as output.
        // Example: PC $0810 with "sprite" (64) pads 48 bytes up to $0840.
        if (_pc % alignTo != 0)
        {
            int pad = alignTo - (_pc % alignTo);
            for (int p = 0; p < pad; p++) Emit(_options.FillByte);
        }
        // The limit is set after the padding, so the padding never counts against sizeBytes.
        // Unknown alignment names fall back to 256.
        _alignLimitEnd = _pc + sizeBytes;
        _alignLimitName = alignment;
    }

    /// <summary>
    /// Set or clear the current 6510 bank-select register (.bank).
    /// Pass null for bankValue to clear.
    /// </summary>
    internal void SetBankConfig(int? bankValue) => _bankConfig = bankValue;

    /// <summary>
    /// Check whether the memory address falls in a region mapped to ROM vs RAM
    /// based on the 6510 bank-select register. Reports a warning if the user's
    /// code will read/write the wrong memory.
    /// </summary>
    internal void CheckBankAccess(int address, int line)
    {
        if (_bankConfig == null) return;
        // Only bits 0-2 of the 6510 port are looked at: LORAM, HIRAM and CHAREN.
        int bank = _bankConfig.Value & 7;

        // I/O area $D000-$DFFF: only visible when CHAREN=1 AND (LORAM=1 or HIRAM=1)
        if (address >= 0xD000 && address <= 0xDFFF)
        {
            // The I/O area needs CHAREN set and at least one of LORAM or HIRAM set. Otherwise it
            // shows character ROM or RAM.
            if ((bank & 0x04) == 0 || (bank & 0x03) == 0)
            {
                if ((bank & 0x04) == 0)
                    ReportWarning(ErrorCode.ValueOutOfRange,
                        $"I/O access at ${address:X4} but CHAREN=0 (Char ROM mapped, bank=${bank:X2})", line);
                else
                    ReportWarning(ErrorCode.ValueOutOfRange,
                        $"I/O access at ${address:X4} but LORAM=HIRAM=0 (RAM mapped, bank=${bank:X2})", line);
            }
        }

        // Kernal ROM $E000-$FFFF: visible when HIRAM=1
        if (address >= 0xE000 && address <= 0xFFFF)
        {
            if ((bank & 0x02) == 0)
                ReportWarning(ErrorCode.ValueOutOfRange,
                    $"Kernal access at ${address:X4} but HIRAM=0 (RAM mapped, bank=${bank:X2})", line);
        }

        // BASIC ROM $A000-$BFFF: visible when LORAM=1 AND HIRAM=1
        if (address >= 0xA000 && address <= 0xBFFF)
        {
            if ((bank & 0x03) != 0x03)
                ReportWarning(ErrorCode.ValueOutOfRange,
                    $"BASIC ROM access at ${address:X4} but LORAM/HIRAM not both set (bank=${bank:X2})", line);
        }
    }

    /// <summary>
    /// Add a VICE debugging command to the output file.
    /// </summary>
    internal void AddViceCommand(string command, int address, string? resolvedComment = null)
    {
        _viceCommands.Add(new ViceDebugCommand
        {
            Command = command,
            Address = address,
            Comment = resolvedComment
        });
    }

    /// <summary>
    /// Clear the active alignment limit.
    /// </summary>
    internal void ClearAlignLimit()
    {
        _alignLimitEnd = null;
        _alignLimitName = null;
    }

    /// <summary>
    /// Emit a single byte.
    /// </summary>
    internal void Emit(byte b)
    {
        // Virtual mode only advances the PC, with no segment and no limit check, so labels can be
        // laid out without emitting output.
        if (_virtualMode) { _pc++; return; }
        EnsureSegment();
        _currentSegment!.Data.Add(b);
        _pc++;

        // Alignment limit enforcement (.spritealign and the other block alignments)
        if (_alignLimitEnd != null && _pc > _alignLimitEnd.Value)
        {
            ReportWarning(ErrorCode.ValueOutOfRange,
                $"{_alignLimitName} data exceeds block size limit at ${_pc - 1:X4} " +
                $"(limit ${(_alignLimitEnd.Value - 1):X4})");
            // Report only the first crossing.
            _alignLimitEnd = null;
        }
    }

    /// <summary>
    /// Emit multiple bytes.
    /// </summary>
    internal void Emit(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            Emit(b);
    }

    /// <summary>
    /// Ensure we have a segment at the current PC.
    /// </summary>
    private void EnsureSegment()
    {
        // Only start a NEW segment when there is no current segment or PC has moved
        // away from the end of the current one, so .org gaps stay separate segments
        // and BuildMemoryRanges reports them as distinct ranges.
        // BuildOutput pads sparse layouts with FillByte, so no information
        // is lost by keeping the actual emitted bytes in their own segment.
        if (_currentSegment == null || _currentSegment.EndAddress != _pc)
        {
            _currentSegment = new Segment { StartAddress = _pc };
            _segments.Add(_currentSegment);
        }
    }

    /// <summary>
    /// Look up a symbol. An undefined name is recorded as an unknown
    /// placeholder (value 0, IsUnknown) so the pass-1 driver iterates to
    /// stability instead of aborting; end-of-assemble reports any
    /// that survive. Defined-now-but-not-then is tracked via _phaseErrors.
    /// </summary>
    internal long? LookupSymbol(string name)
    {
        // "." and "*" mean the current PC, not the address where the line started.
        if (name == "." || name == "*") return _pc;

        var symbol = _symbols.Lookup(name);
        if (symbol != null)
        {
            symbol.MarkReferenced(_currentFile, _currentLine + 1);
            if (!_definedThisPass.Contains(symbol)) _forwardReads.Add(symbol);
            // A placeholder (or an equate whose operand is unresolved) has no value yet.
            return symbol.IsUnknown ? null : symbol.Value;
        }

        Verbose($"Line {_currentLine + 1}: Forward reference to '{name}'");
        // An undefined name gets a placeholder with value 0 and returns null. The caller then
        // treats the operand as unresolved, and pass 1 is marked unstable.
        _symbols.Define(name, SymbolType.Label, 0L, SymbolFlags.Unknown, null, 0).MarkReferenced(_currentFile, _currentLine + 1);
        if (_pass == 1) _phaseErrors = true;
        return null;
    }

    /// <summary>
    /// Define an equate or named constant at the current site. Resolving a symbol that was read
    /// while unknown, or changing the value that this pass read before the definition (a value
    /// from the previous pass), means those reads were stale, so another pass is run. A mutable
    /// variable only counts when it resolves an unknown read. A variable that the current brace
    /// scope does not hold but an enclosing scope does is assigned there, so a loop condition
    /// read outside the body sees the value the body set.
    /// </summary>
    internal void DefineConstant(string name, long value, int line, bool mutable = false)
    {
        var existing = _symbols.LookupCurrentScope(name);
        var outer = mutable && existing == null && _symbols.Lookup(name) is { Type: SymbolType.Constant } visible
            ? visible : null;
        existing ??= outer;
        if (existing != null && (existing.IsUnknown ||
            (!mutable && existing.Value != value && _forwardReads.Contains(existing))))
        {
            Verbose($"Line {line}: '{name}' resolved or changed -> ${value:X4}");
            _phaseErrors = true;
        }
        if (outer != null)
        {
            outer.SetValue(value);
            _definedThisPass.Add(outer);
        }
        else
        {
            var sym = _symbols.Define(name, SymbolType.Constant, value, SymbolFlags.None, _currentFile, line);
            // The reads recorded on the symbol this one replaces stay in the cross reference.
            if (existing != null) sym.References.AddRange(existing.References);
            _definedThisPass.Add(sym);
        }
    }

    /// <summary>Diagnostic position of an earlier definition (.include file-aware).</summary>
    private static string FormatDefinitionSite(Symbol s)
    {
        string? file = string.IsNullOrEmpty(s.DefinedInFile) ? null : Path.GetFileName(s.DefinedInFile);
        return file != null ? $"{file}:{s.DefinedAtLine}" : $"line {s.DefinedAtLine}";
    }

    /// <summary>
    /// Report an error.
    /// </summary>
    internal void ReportError(ErrorCode code, string message, int? line = null, string? file = null)
    {
        var error = new AssemblerError(code, ErrorSeverity.Error, message)
        {
            FileName = file ?? _currentFile,
            Line = line ?? (_currentLine + 1),
            Column = 1,
        };
        _errors.Add(error);
    }

    /// <summary>
    /// Report a warning.
    /// </summary>
    internal void ReportWarning(ErrorCode code, string message, int? line = null)
    {
        var error = new AssemblerError(code, ErrorSeverity.Warning, message)
        {
            FileName = _currentFile,
            Line = line ?? (_currentLine + 1),
            Column = 1,
        };
        _errors.Add(error);
    }

    /// <summary>
    /// Push an IF condition onto the stack.
    /// </summary>
    internal void PushIf(bool condition) => _ifStack.Push(condition);

    /// <summary>
    /// Pop an IF condition from the stack.
    /// </summary>
    internal void PopIf()
    {
        if (_ifStack.Count > 0)
            _ifStack.Pop();
    }

    /// <summary>
    /// Flip the current IF condition.
    /// </summary>
    internal void FlipIf()
    {
        if (_ifStack.Count > 0)
        {
            var current = _ifStack.Pop();
            _ifStack.Push(!current);
        }
    }

    /// <summary>
    /// Check if a mnemonic is a directive.
    /// </summary>
    private bool IsDirective(string mnemonic) => _directives.IsDirective(mnemonic);

    private bool IsConditionalDirective(string? mnemonic)
    {
        if (mnemonic == null) return false;
        // Match both bare ("if") and dot-prefixed (".if") forms
        var upper = mnemonic.ToUpperInvariant().TrimStart('.');
        // Only bare and dot-prefixed forms are matched. EIF is accepted as another spelling of the
        // end of an if block.
        return upper == "IF" || upper == "IFDEF" || upper == "IFNDEF" || upper == "ELSE" || upper == "ENDIF" || upper == "EIF";
    }

    // Detect memory overlaps between output segments
    private void DetectOverlaps()
    {
        var segs = _segments.Where(s => s.Data.Count > 0).OrderBy(s => s.StartAddress).ToList();
        for (int i = 1; i < segs.Count; i++)
        {
            // Segments are sorted by start address, so each one is only compared with the one
            // before it.
            if (segs[i].StartAddress < segs[i - 1].EndAddress)
            {
                int ovStart = segs[i].StartAddress;
                int ovEnd = Math.Min(segs[i - 1].EndAddress, segs[i].EndAddress);
                int ovLen = ovEnd - ovStart;
                ReportWarning(ErrorCode.OriginReversed,
                    $"Memory overlap: ${ovStart:X4}-${ovEnd - 1:X4} ({ovLen} bytes) — " +
                    $"segments ${segs[i - 1].StartAddress:X4}-${segs[i - 1].EndAddress - 1:X4} " +
                    $"and ${segs[i].StartAddress:X4}-${segs[i].EndAddress - 1:X4}");
            }
        }
    }

    /// <summary>
    /// Build output bytes from segments.
    /// </summary>
    private byte[] BuildOutput()
    {
        if (_segments.Count == 0) return Array.Empty<byte>();

        int start = _segments.Min(s => s.StartAddress);
        int end = _segments.Max(s => s.EndAddress);

        // The image spans from the lowest start to the highest end. Gaps keep FillByte, and
        // segments that overlap are written in creation order, so later data wins.
        var output = new byte[end - start];
        Array.Fill(output, _options.FillByte);

        foreach (var segment in _segments)
        {
            int offset = segment.StartAddress - start;
            segment.Data.CopyTo(output, offset);
        }

        return output;
    }

    /// <summary>
    /// Build memory ranges from segments (for sparse output).
    /// </summary>
    private List<MemoryRange> BuildMemoryRanges()
    {
        if (_segments.Count == 0) return new List<MemoryRange>();

        var sorted = _segments.Where(s => s.Data.Count > 0).OrderBy(s => s.StartAddress).ToList();
        if (sorted.Count == 0) return new List<MemoryRange>();

        var ranges = new List<MemoryRange>();
        int rangeStart = sorted[0].StartAddress;
        int rangeEnd = sorted[0].EndAddress;

        for (int i = 1; i < sorted.Count; i++)
        {
            // Segments that touch or overlap are merged into one range, so ranges only split at
            // real gaps.
            if (sorted[i].StartAddress <= rangeEnd)
            {
                rangeEnd = Math.Max(rangeEnd, sorted[i].EndAddress);
            }
            else
            {
                ranges.Add(new MemoryRange { StartAddress = rangeStart, EndAddress = rangeEnd });
                rangeStart = sorted[i].StartAddress;
                rangeEnd = sorted[i].EndAddress;
            }
        }
        ranges.Add(new MemoryRange { StartAddress = rangeStart, EndAddress = rangeEnd });

        return ranges;
    }

    /// <summary>
    /// Collect bytes that were emitted between pcBefore and pcAfter.
    /// Returns the bytes that were actually emitted, accounting for .org gaps.
    /// </summary>
    private byte[] CollectBytesEmitted(int pcBefore, int pcAfter)
    {
        if (pcBefore >= pcAfter) return Array.Empty<byte>();

        // Find which segment(s) contain bytes in [pcBefore, pcAfter)
        var result = new List<byte>();
        foreach (var seg in _segments)
        {
            if (seg.EndAddress <= pcBefore || seg.StartAddress >= pcAfter) continue;

            // Overlap starts within this segment
            int overlapStart = Math.Max(pcBefore, seg.StartAddress);
            int overlapEnd = Math.Min(pcAfter, seg.EndAddress);
            int dataOffset = overlapStart - seg.StartAddress;
            int count = overlapEnd - overlapStart;

            // The bound on Data.Count protects against a segment whose data is shorter than its
            // address span. Virtual-mode bytes have no segment, so they contribute nothing.
            for (int i = 0; i < count && (dataOffset + i) < seg.Data.Count; i++)
                result.Add(seg.Data[dataOffset + i]);
        }
        return result.ToArray();
    }

    private static readonly System.Text.RegularExpressions.Regex _controlFlowRe = new(
        @"^\s*(?:([A-Za-z_]\w*)\s*:\s*)?\.?(for|while|if)\b\s*(.*)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex _macroDefRe = new(
        @"^\s*\.?macro\s+([A-Za-z_]\w*)\s*\(([^)]*)\)\s*(.*)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex _macroCallColonRe = new(
        @"^\s*:\s*([A-Za-z_]\w*)\s*\((.*)\)\s*(?://.*|;.*)?$");
    /// <summary>
    /// The optional "label:" prefix and a trailing // or ; comment are part of the match, so a
    /// labelled macro call with a comment is still recognised as a whole line.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _macroCallBareRe = new(
        @"^\s*(?:([A-Za-z_]\w*)\s*:\s*)?([A-Za-z_]\w*)\s*\((.*)\)\s*(?://.*|;.*)?$");
}
