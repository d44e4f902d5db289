using System;
using System.Collections.Generic;
using System.Linq;

namespace SixAsm.Symbols;

/// <summary>Symbol with metadata about its definition and references.</summary>
public sealed class Symbol
{
    /// <summary>
    /// Name stays unqualified even for brace-scoped symbols; the table keys them by their qualified
    /// path instead.
    /// </summary>
    public string Name { get; }
    public SymbolType Type { get; }

    private string? _stringValue;

    public SymbolFlags Flags { get; private set; }
    public long Value { get; private set; }
    public string? StringValue => _stringValue;

    public string? DefinedInFile { get; init; }
    public int DefinedAtLine { get; init; }
    public int DefinitionOrder { get; init; }
    public string? Scope { get; init; }

    /// <summary>
    /// List of (file, line) references to this symbol.
    /// </summary>
    public List<(string? File, int Line)> References { get; } = new();

    /// <summary>
    /// The value can be changed later through SetValue, which also clears the Unknown flag.
    /// </summary>
    public Symbol(string name, SymbolType type, long value = 0, SymbolFlags flags = SymbolFlags.None)
    {
        Name = name;
        Type = type;
        Value = value;
        Flags = flags;
    }

    /// <summary>True if the symbol's value is not yet determined.</summary>
    public bool IsUnknown => (Flags & SymbolFlags.Unknown) != 0;

    /// <summary>True if the symbol has been referenced at least once.</summary>
    public bool IsReferenced => (Flags & SymbolFlags.Referenced) != 0;

    /// <summary>Record a reference to this symbol.</summary>
    public void MarkReferenced(string? file = null, int line = 0)
    {
        Flags |= SymbolFlags.Referenced;
        // The Referenced flag is set for every call, but a (file, line) entry is added only when a
        // positive line is given.
        if (line > 0)
            References.Add((file, line));
    }

    public void SetValue(long value)
    {
        Value = value;
        // Assigning a value always clears Unknown, so a placeholder becomes a resolved symbol once
        // it gets a value.
        Flags &= ~SymbolFlags.Unknown;
    }

    public void MarkUnknown() => Flags |= SymbolFlags.Unknown;

    public void AddFlags(SymbolFlags flags) => Flags |= flags;

    public override string ToString()
    {
        // Numeric values print as at least four hex digits, e.g. 0x801 gives "$0801" and 0x12345
        // gives "$12345".
        var valStr = (Flags & SymbolFlags.IsString) != 0
            ? $"\"{StringValue}\""
            : $"${Value:X4}";
        return $"{Name} = {valStr} ({Type})";
    }
}

/// <summary>
/// Symbol table with scoping, forward references, and metadata.
/// </summary>
public sealed class SymbolTable
{
    // Global symbols (case-sensitive)
    private readonly Dictionary<string, Symbol> _globalSymbols = new(StringComparer.Ordinal);
    
    // Local symbols by scope name (label-based)
    private readonly Dictionary<string, Dictionary<string, Symbol>> _scopedSymbols = new();
    
    // Current scope (the last global label)
    private string? _currentScope;
    
    // Counter for definition order
    private int _definitionOrder;

    // Double-brace scopes: pushed as stack for nesting
    private readonly List<string> _braceStack = [];

    /// <summary>
    /// The current brace path, e.g. "Loop" or "Loop.Next".
    /// Empty string at top level (not inside any braces).
    /// This is the path used as the key prefix in <see cref="_braceSymbols"/>.
    /// </summary>
    public string BracePath => string.Join(".", _braceStack);

    /// <summary>Push a brace scope. Called when entering <c>{{</c>.</summary>
    public void EnterBraceScope(string scopeName)
    {
        _braceStack.Add(scopeName);
    }

    /// <summary>Pop a brace scope. Called when exiting <c>}}</c>.</summary>
    public void ExitBraceScope()
    {
        if (_braceStack.Count > 0)
            _braceStack.RemoveAt(_braceStack.Count - 1);
    }

    /// <summary>Clear all brace scope state.</summary>
    public void ClearBraceStack() => _braceStack.Clear();

    /// <summary>
    /// Remove all unknown-value placeholder symbols from every scope.
    /// Symbols with known values are kept.
    /// </summary>
    public void ClearUnknownPlaceholders()
    {
        // Helper to remove unknown symbols from a dictionary
        void RemoveUnknown(Dictionary<string, Symbol> dict)
        {
            // The keys are copied with ToList first, because removing entries from a Dictionary
            // while enumerating it throws.
            foreach (var key in dict.Where(kv => kv.Value.IsUnknown).Select(kv => kv.Key).ToList())
                dict.Remove(key);
        }

        RemoveUnknown(_globalSymbols);
        RemoveUnknown(_braceSymbols);

        foreach (var scope in _scopedSymbols.Values)
            RemoveUnknown(scope);
    }

    /// <summary>Currently active scope (for local label resolution).</summary>
    public string? CurrentScope
    {
        set
        {
            // Every scope name set here gets its own dictionary, and Define depends on that when
            // it indexes _scopedSymbols[_currentScope].
            _currentScope = value;
            // Ensure scope exists
            if (value != null && !_scopedSymbols.ContainsKey(value))
                _scopedSymbols[value] = new Dictionary<string, Symbol>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Define a symbol. Global unless name starts with '.' or '@'.
    /// When brace scopes are active, symbols are scoped to the current brace path.
    /// <list type="bullet">
    /// <item>If name already contains <c>'.'</c> → use it as-is (already qualified)</item>
    /// <item>If name does NOT contain <c>'.'</c> → prepend <see cref="BracePath"/></item>
    /// </list>
    /// </summary>
    public Symbol Define(string name, SymbolType type, long value = 0, SymbolFlags flags = SymbolFlags.None,
        string? file = null, int line = 0)
    {
        // Brace scopes: compute fully-qualified path
        if (_braceStack.Count > 0)
        {
            // A dotted name is stored under exactly that key, while a bare name gets the current
            // brace path in front. With the stack [Loop, Next], "x" is stored as "Loop.Next.x".
            var braceFqName = name.Contains('.') ? name : BracePath + "." + name;
            var braceSym = new Symbol(name, type, value, flags)
            {
                DefinedInFile = file, DefinedAtLine = line,
                DefinitionOrder = _definitionOrder++,
                Scope = BracePath
            };
            // Every symbol defined inside braces is flagged Local, whether or not its name starts
            // with '.' or '@'.
            braceSym.AddFlags(SymbolFlags.Local);
            // Redefining a name under the same key replaces the earlier symbol, and the new one
            // gets a later DefinitionOrder.
            _braceSymbols[braceFqName] = braceSym;
            return braceSym;
        }

        var sym = new Symbol(name, type, value, flags)
        {
            DefinedInFile = file,
            DefinedAtLine = line,
            DefinitionOrder = _definitionOrder++,
            Scope = IsLocalName(name) ? _currentScope : null
        };

        // A '.' or '@' name defined before any scope label has been set is stored as a global.
        if (IsLocalName(name) && _currentScope != null)
        {
            sym.AddFlags(SymbolFlags.Local);
            _scopedSymbols[_currentScope][name] = sym;
        }
        else
        {
            // Defining a global again overwrites the earlier entry without any error.
            _globalSymbols[name] = sym;
        }

        return sym;
    }

    /// <summary>
    /// Look up a symbol from the current scope. Checks scoped first, then global.
    /// When brace scopes are active, checks the brace path chain first.
    /// </summary>
    public Symbol? Lookup(string name)
    {
        // Brace scope lookup: check all nesting levels from innermost to global
        if (_braceStack.Count > 0 || name.Contains('.'))
        {
            // The search goes from the innermost brace level out to depth 0, where the key is the
            // bare name. With the stack [Loop, Next], "x" tries "Loop.Next.x", then "Loop.x", then
            // "x".
            for (int depth = _braceStack.Count; depth >= 0; depth--)
            {
                var prefix = string.Join(".", _braceStack.Take(depth));
                var braceKey = prefix.Length > 0 ? prefix + "." + name : name;
                // This path is also taken at top level for dotted names, so "Loop.x" can reach a
                // brace symbol from outside its braces.
                if (_braceSymbols.TryGetValue(braceKey, out var braceSym))
                    return braceSym;
            }
        }

        // Brace symbols win over label-scoped locals and globals that have the same name.
        if (IsLocalName(name) && _currentScope != null &&
            _scopedSymbols.TryGetValue(_currentScope, out var scope) &&
            scope.TryGetValue(name, out var sym))
            return sym;

        // Fall through to global
        return _globalSymbols.TryGetValue(name, out var globalSym) ? globalSym : null;
    }

    /// <summary>Look up from the most specific scope only — does not check parent scopes.</summary>
    public Symbol? LookupCurrentScope(string name)
    {
        if (_braceStack.Count > 0)
        {
            // Inside braces only the exact current path is checked. There is no fallback to outer
            // braces or to globals.
            var braceFqName = name.Contains('.') ? name : BracePath + "." + name;
            return _braceSymbols.TryGetValue(braceFqName, out var braceSym) ? braceSym : null;
        }

        if (IsLocalName(name) && _currentScope != null &&
            _scopedSymbols.TryGetValue(_currentScope, out var scope) &&
            scope.TryGetValue(name, out var sym))
            return sym;

        // For names without a '.' or '@' prefix, the most specific scope is the global one.
        return _globalSymbols.TryGetValue(name, out var globalSym) ? globalSym : null;
    }

    public static bool IsLocalName(string name) => name.StartsWith('.') || name.StartsWith('@');

    /// <summary>Get all symbols in the requested order.</summary>
    public IEnumerable<Symbol> GetAllSymbols(SymbolSortMode sort = SymbolSortMode.Alphabetical)
    {
        // The Concat chain is lazy, so the dictionaries are read only when the result is
        // enumerated. Defining symbols during that enumeration throws.
        var enumerable = _globalSymbols.Values.AsEnumerable();

        enumerable = enumerable.Concat(_braceSymbols.Values);

        foreach (var scope in _scopedSymbols.Values)
            enumerable = enumerable.Concat(scope.Values);

        return sort switch
        {
            SymbolSortMode.Alphabetical => enumerable.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase),
            SymbolSortMode.Address => enumerable.OrderBy(s => s.Value),
            SymbolSortMode.Definition => enumerable.OrderBy(s => s.DefinitionOrder),
            _ => enumerable
        };
    }

    // Double-brace scoped symbols: keyed by "prefix.name"
    // e.g. "Loop.Next" maps to symbol in scope "Loop"
    private readonly Dictionary<string, Symbol> _braceSymbols = new(StringComparer.Ordinal);
}
