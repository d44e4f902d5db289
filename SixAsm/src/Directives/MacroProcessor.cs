using System.Text;
using System.Text.RegularExpressions;

namespace SixAsm.Directives;

/// <summary>
/// Stores a macro definition with its parameters and body lines.
/// </summary>
public sealed class MacroDefinition
{
	private readonly string _name;
	private readonly string? _definedInFile;
	private readonly int _definedAtLine;
	public IReadOnlyList<string> Parameters { get; }
	public IReadOnlyList<string> Body { get; }
	public string? DefinedInFile { init => _definedInFile = value; }
	public int DefinedAtLine { init => _definedAtLine = value; }

	public MacroDefinition(string name, IReadOnlyList<string> parameters, IReadOnlyList<string> body)
	{
		_name = name;
		Parameters = parameters;
		Body = body;
	}

	/// <summary>
	/// Expands the macro body by substituting arguments for parameters.
	/// Supports Merlin-style \N (1-based), {N} (1-based), \0 (arg count),
	/// \name (normalized to the form _M&lt;N&gt;_name), and .# (invocation counter).
	/// </summary>
	public IEnumerable<string> Expand(IReadOnlyList<string> arguments, int invocationCount)
	{
		// Each body line is expanded on its own, so a substitution never reaches across lines. The
		// order of the passes below matters, because each pass sees the output of the passes
		// before it.
		foreach (string line in Body)
		{
			string expanded = line;

			// \0 = argument count
			expanded = expanded.Replace("\\0", arguments.Count.ToString());

			// {0} = argument count
			expanded = expanded.Replace("{0}", arguments.Count.ToString());

			// {N} (1-based) argument references — most common Merlin syntax
			for (int i = 0; i < arguments.Count; i++)
			{
				// With ten or more arguments, "{1}" cannot match inside "{10}" because of the
				// closing brace. This brace form is also replaced before the backslash forms.
				expanded = expanded.Replace("{" + (i + 1) + "}", arguments[i]);
			}

			// \N (1-based) argument references
			for (int i = 0; i < arguments.Count; i++)
			{
				// Indices run upward, so "\1" is replaced before "\10". With ten or more
				// arguments, "\10" therefore becomes the first argument followed by "0".
				expanded = expanded.Replace("\\" + (i + 1), arguments[i]);
			}

			// Parameter name substitution (case-insensitive)
			// Only parameters with a matching argument are replaced. Extra parameters stay as
			// written, and extra arguments are reachable only by index.
			var named = Enumerable.Range(0, Math.Min(arguments.Count, Parameters.Count))
				.Where(i => !string.IsNullOrEmpty(Parameters[i])).ToList();
			if (named.Count > 0)
			{
				// The parameter names are escaped and matched on word boundaries with case ignored,
				// so a parameter "val" replaces "VAL" but not "value". All names are replaced in one
				// pass, and each argument is inserted as written: an argument that reads like another
				// parameter's name, or holds "$0", is not replaced again.
				expanded = Regex.Replace(expanded, @"\b(?:" + string.Join("|", named.Select(i => Regex.Escape(Parameters[i]))) + @")\b",
					m => arguments[named.First(i => Parameters[i].Equals(m.Value, StringComparison.OrdinalIgnoreCase))],
					RegexOptions.IgnoreCase);
			}

			// Invocation-counter label generation: .# becomes .<N>
			expanded = expanded.Replace(".#", "." + invocationCount);

			// Merlin \name pseudoprocessor variable: normalize \name to suffix form _M<N>_<name>.
			// This makes repeated invocations produce distinct labels (e.g. _M1_loop, _M2_loop),
			// preventing duplicate-label conflicts across invocations.
			// References inside the macro must use the same \name syntax as labels — both are normalized.
			expanded = Regex.Replace(expanded, @"\\(\w+)", "_M" + invocationCount + "_$1");

			// Any backslash followed by word characters that survived the earlier passes is
			// rewritten. For example, with invocation 3, "\loop" becomes "_M3_loop", and an
			// unmatched "\12" becomes "_M3_12".
			yield return expanded;
		}
	}
}

/// <summary>
/// Merlin 32 macro processor supporting MACRO/ENDM/EOM definitions,
/// argument substitution with \0 (count), \N (indexed), \name (named) syntax, and label generation with .#.
/// Supports nested macro definitions and limits expansion nesting to a maximum depth.
/// </summary>
public sealed class MacroProcessor
{
	/// <summary>
	/// Names compare without regard to case, and a later definition with the same name replaces the
	/// earlier one.
	/// </summary>
	private readonly Dictionary<string, MacroDefinition> _macros =
		new(StringComparer.OrdinalIgnoreCase);

	private readonly Stack<MacroExpansion> _expansionStack = new();
	private int _invocationCounter;
	private bool _capturing;
	private string? _capturingName;
	private List<string>? _capturingParameters;
	private List<string>? _capturingBody;
	private string? _capturingFile;
	private int _capturingLine;
	private int _nestingLevel;
	/// <summary>
	/// An expansion is refused once this many expansions are already on the stack.
	/// </summary>
	private int _maxNestingDepth = 32;

	public int MaxNestingDepth => _maxNestingDepth;

	/// <summary>
	/// True if currently capturing a macro definition (between MACRO and ENDM/EOM).
	/// </summary>
	public bool IsCapturing => _capturing;

	/// <summary>The name of the macro currently being captured.</summary>
	public string? CapturingName => _capturingName;

	/// <summary>
	/// Returns true if the given name refers to a known macro.
	/// </summary>
	public bool IsMacro(string name) => _macros.ContainsKey(name);

	/// <summary>
	/// Begins capturing a macro definition (triggered by MACRO directive).
	/// If already inside a macro capture, tracks nesting for nested MACRO/ENDM pairs.
	/// </summary>
	public void BeginMacroDefinition(string name, string? parameters, string? file, int line)
	{
		// A nested MACRO is stored as a plain body line and is not registered. It is only defined
		// when the outer macro is expanded and its lines are assembled.
		if (_capturing)
		{
			_nestingLevel++;
			// Stored with its dot, so the replayed line is the directive and not a label "MACRO".
			_capturingBody?.Add((".MACRO " + name + " " + (parameters ?? "")).Trim());
			return;
		}
		_capturing = true;
		_capturingName = name;
		_capturingParameters = ParseParameters(parameters ?? "");
		_capturingBody = new List<string>();
		_capturingFile = file;
		_capturingLine = line;
		_nestingLevel = 0;
	}

	/// <summary>
	/// Adds a line to the current macro body being captured.
	/// </summary>
	public void AddMacroLine(string line) => _capturingBody?.Add(line);

	/// <summary>
	/// Ends capturing and registers the macro (triggered by ENDM or EOM directive).
	/// Returns false if no macro was being captured or if nested ENDM needs to be captured.
	/// </summary>
	public bool EndMacroDefinition()
	{
		// Returns false both for a stray ENDM and for an ENDM that closes a nested MACRO. The
		// caller cannot distinguish these two cases from the result.
		if (!_capturing) return false;

		// Check if this ENDM closes a nested MACRO
		if (_nestingLevel > 0)
		{
			_nestingLevel--;
			_capturingBody?.Add("ENDM");
			return false; // still inside outer macro, keep capturing
		}

		// The capture state is cleared even when nothing is registered.
		if (_capturingName != null && _capturingBody != null && _capturingParameters != null)
		{
			var macro = new MacroDefinition(_capturingName, _capturingParameters, _capturingBody)
			{
				DefinedInFile = _capturingFile,
				DefinedAtLine = _capturingLine
			};
			_macros[_capturingName] = macro;
		}
		_capturing = false;
		_capturingName = null;
		_capturingParameters = null;
		_capturingBody = null;
		_capturingFile = null;
		_capturingLine = 0;
		_nestingLevel = 0;
		return true;
	}

	/// <summary>
	/// Expands a macro invocation, returning the macro body lines with arguments substituted.
	/// </summary>
	/// <returns>The expanded lines, or null if the name is not a macro.</returns>
	/// <exception cref="InvalidOperationException">Thrown when nesting depth exceeds the maximum.</exception>
	public IEnumerable<string>? ExpandMacro(string name, string argText)
	{
		if (!_macros.TryGetValue(name, out var macro))
			return null;

		// Checked before the counter is incremented, so a refused expansion does not use up an
		// invocation number.
		if (_expansionStack.Count >= MaxNestingDepth)
			throw new InvalidOperationException($"Macro nesting too deep (max {MaxNestingDepth})");

		var arguments = ParseArguments(argText);
		// The counter starts at 1, and each call gets a distinct number, which keeps ".#" and
		// "\name" labels unique within a pass.
		int count = ++_invocationCounter;

		// The expansion stays on the stack while the caller assembles its body, so macros called
		// from the body count towards the nesting limit; EndExpansion pops it.
		_expansionStack.Push(new MacroExpansion(macro, count));
		return macro.Expand(arguments, count).ToList();
	}

	/// <summary>
	/// Ends the innermost expansion once its body has been assembled.
	/// </summary>
	public void EndExpansion()
	{
		if (_expansionStack.Count > 0) _expansionStack.Pop();
	}

	/// <summary>
	/// Resets per-pass state (invocation counter, expansion stack, a capture left open) between
	/// assembly passes. Registered macros are kept as they are pure definitions.
	/// </summary>
	public void ResetForNewPass()
	{
		// Resetting the counter makes each pass generate the same label numbers, so labels from
		// earlier passes resolve to the same names.
		_expansionStack.Clear();
		_invocationCounter = 0;
		_capturing = false;
		_capturingName = null;
		_capturingBody = null;
		_nestingLevel = 0;
	}

	/// <summary>
	/// Parses macro parameter names from the operand text.
	/// Supports comma-separated names most commonly.
	/// </summary>
	private static List<string> ParseParameters(string paramText)
	{
		if (string.IsNullOrWhiteSpace(paramText))
			return new List<string>();

		// Empty entries are dropped, so "a,,b" yields two parameters. This shifts the position of
		// every later parameter name.
		return paramText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
	}

	// Merlin 32 macro invocation arguments are COMMA-SEPARATED.
	// A comma inside parentheses/brackets or a string literal does NOT split,
	// so expressions like ADC (\1),Y or ORA [$FD],Y parse correctly.
	private static List<string> ParseArguments(string argText)
	{
		if (string.IsNullOrWhiteSpace(argText))
			return new List<string>();

		var parts = new List<string>();
		var current = new StringBuilder();
		int depth = 0;
		bool inQuote = false;
		char quoteChar = '\0';

		foreach (char c in argText)
		{
			if (inQuote)
			{
				current.Append(c);
				if (c == quoteChar) inQuote = false;
				continue;
			}

			switch (c)
			{
				case '"' or '\'':
					inQuote = true;
					quoteChar = c;
					current.Append(c);
					break;
				// Closers are not matched against their openers. Any closer lowers the depth, so
				// an unbalanced ")" can make the depth negative and stop commas from splitting.
				case '(' or '[' or '{':
					depth++;
					current.Append(c);
					break;
				case ')' or ']' or '}':
					depth--;
					current.Append(c);
					break;
				// A trailing comma adds no empty last argument, because the final part is only
				// added when it is non-empty.
				case ',' when depth == 0:
					// A leading comma or two commas in a row produce an empty argument, which
					// keeps later arguments at their positions.
					parts.Add(current.ToString().Trim());
					current.Clear();
					break;
				default:
					current.Append(c);
					break;
			}
		}

		if (current.Length > 0)
			parts.Add(current.ToString().Trim());

		return parts;
	}
}

internal sealed class MacroExpansion
{
	private readonly MacroDefinition _macro;
	private readonly int _invocationCount;

	public MacroExpansion(MacroDefinition macro, int invocationCount)
	{
		_macro = macro;
		_invocationCount = invocationCount;
	}
}
