/*
 * Evaluates an assembler expression string to a number by recursive descent, with one method per
 * precedence level; each level calls the next tighter level for its operands and loops over its
 * own operators. All values travel as double. Bitwise, shift and modulo operators truncate their
 * operands to long, while division and the math functions keep fractions. A name the lookup
 * callback cannot resolve reads as 0 and parsing goes on, so the whole text is still scanned and
 * the first missing name can be reported. Evaluate resets the shared cursor and flags before each
 * parse, and it maps leftover text or any thrown exception to an unresolved result.
 */
using System.Globalization;
using System.Text;

namespace SixAsm.Parsing;

/// <summary>
/// Recursive descent evaluator for assembler expressions.
/// Supports arithmetic, bitwise, and comparison operators with
/// full operator precedence.
/// </summary>
public sealed class ExpressionEvaluator
{
    /// <summary>
    /// Returns a symbol's value, or null when the symbol is unknown; it is also asked for "."
    /// whenever "*" or a lone "." names the current location.
    /// </summary>
    private readonly Func<string, long?> _symbolLookup;
    private string _expression = "";
    /// <summary>
    /// The text and cursor are shared by every parse method and reset by Evaluate, so one instance
    /// can run only one evaluation at a time.
    /// </summary>
    private int _position;
    /// <summary>
    /// Set by an unresolved symbol, an unresolved location counter or a character no rule accepts;
    /// it turns the final result unresolved even though parsing completes.
    /// </summary>
    private bool _hasUnresolved;
    /// <summary>
    /// Keeps only the first name the lookup failed on; it stays null when the failure came from the
    /// location counter or a bad character.
    /// </summary>
    private string? _unresolvedSymbol;

    public ExpressionEvaluator(Func<string, long?> symbolLookup)
    {
        _symbolLookup = symbolLookup;
    }

    public ExpressionResult Evaluate(string expr)
    {
        // Empty or all-whitespace text counts as the value 0 rather than as an error.
        if (string.IsNullOrWhiteSpace(expr))
            return ExpressionResult.Resolved(0);

        // These fields outlive each call, so a stale unresolved flag from the previous expression
        // would spoil this result if they were not cleared.
        _expression = expr;
        _position = 0;
        _hasUnresolved = false;
        _unresolvedSymbol = null;

        try
        {
            SkipWhitespace();
            double result = ParseComparison();
            // Text left over that no rule reads makes the expression malformed, as a parse error
            // does.
            SkipWhitespace();
            if (_position < _expression.Length)
                return ExpressionResult.Unresolved(_unresolvedSymbol);
            // A missing symbol still yields a full parse with 0 in its place, so this flag, not
            // the computed number, decides the outcome.
            if (_hasUnresolved)
                return ExpressionResult.Unresolved(_unresolvedSymbol);
            return ExpressionResult.Resolved(result);
        }
        catch
        {
            // Number parsers throw on overflow, for example a decimal literal past the long range;
            // any exception ends evaluation as unresolved, carrying whatever symbol was recorded
            // so far.
            return ExpressionResult.Unresolved(_unresolvedSymbol);
        }
    }

    // ── Lexical Helpers ───────────────────────────────────────────────────

    private char Current => _position < _expression.Length ? _expression[_position] : '\0';
    /// <summary>
    /// Peek(-1) is used by the modulo rule to look at the character before the cursor; past the end
    /// it returns '\0'.
    /// </summary>
    private char Peek(int offset = 1) => _position + offset < _expression.Length ? _expression[_position + offset] : '\0';
    private void Advance() => _position++;

    private void SkipWhitespace()
    {
        while (_position < _expression.Length && char.IsWhiteSpace(_expression[_position]))
            _position++;
    }

    /// <summary>
    /// Skips leading whitespace, compares case-insensitively so ".mod." equals ".MOD.", and
    /// consumes the text only on success; a failed Match still leaves the whitespace skipped.
    /// </summary>
    private bool Match(string text)
    {
        SkipWhitespace();
        if (_position + text.Length <= _expression.Length &&
            _expression.Substring(_position, text.Length).Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            _position += text.Length;
            return true;
        }
        return false;
    }

    // ── Recursive Descent ─────────────────────────────────────────────────
    // Precedence (low → high):
    //   comparison: == != < > <= >=
    //   logical-or: || .OR.
    //   logical-and: && .AND.
    //   bitwise-or: |
    //   bitwise-xor: ^ .XOR.
    //   bitwise-and: &
    //   shift: << >>
    //   additive: + -
    //   multiplicative: * / %  .MOD.
    //   unary: - + ~ ! < > ^
    //   primary: number, symbol, (expr), function(...)

    private double ParseComparison()
    {
        // The loop makes comparisons left-associative: "1 < 2 == 1" first gives 1 for 1 < 2, then
        // 1 == 1 gives 1.
        double left = ParseLogicalOr();

        while (true)
        {
            SkipWhitespace();
            // A single '=' also means equality, so "A = 3" compares. "==" is tried first through
            // Match, and a lone '=' is consumed by the Advance below.
            if (Match("==") || (Current == '=' && Peek() != '='))
            {
                if (Current == '=') Advance();
                double right = ParseLogicalOr();
                left = left == right ? 1 : 0;
            }
            else if (Match("!=") || Match("<>"))
            {
                double right = ParseLogicalOr();
                left = left != right ? 1 : 0;
            }
            else if (Match("<="))
            {
                double right = ParseLogicalOr();
                left = left <= right ? 1 : 0;
            }
            else if (Match(">="))
            {
                double right = ParseLogicalOr();
                left = left >= right ? 1 : 0;
            }
            else if (Current == '<' && Peek() != '<' && Peek() != '=')
            {
                // A lone '<' is less-than only here, after a complete operand; "<<" is left to
                // ParseShift, and "<=" and "<>" were matched above. At the start of an operand the
                // same character is the low-byte operator in ParseUnary.
                Advance();
                double right = ParseLogicalOr();
                left = left < right ? 1 : 0;
            }
            else if (Current == '>' && Peek() != '>' && Peek() != '=')
            {
                Advance();
                double right = ParseLogicalOr();
                left = left > right ? 1 : 0;
            }
            else
                break;
        }

        return left;
    }

    private double ParseLogicalOr()
    {
        double left = ParseLogicalAnd();

        // Both operands are always parsed, so the cursor passes the right side and any unresolved
        // names in it still count; the result is 1 or 0, e.g. 0 .OR. 5 gives 1.
        while (Match("||") || Match(".OR."))
        {
            double right = ParseLogicalAnd();
            left = left != 0 || right != 0 ? 1 : 0;
        }

        return left;
    }

    private double ParseLogicalAnd()
    {
        double left = ParseBitwiseOr();

        while (Match("&&") || Match(".AND."))
        {
            double right = ParseBitwiseOr();
            left = left != 0 && right != 0 ? 1 : 0;
        }

        return left;
    }

    private double ParseBitwiseOr()
    {
        double left = ParseBitwiseXor();

        while (true)
        {
            SkipWhitespace();
            // A second '|' is left for ParseLogicalOr, which sits above this level, so "||" is
            // never split into two bitwise ors.
            if (Current == '|' && Peek() != '|')
            {
                Advance();
                double right = ParseBitwiseXor();
                // Operands are cast to long, dropping fractions: 2.9 | 4 gives 6.
                left = (long)left | (long)right;
            }
            else
                break;
        }

        return left;
    }

    private double ParseBitwiseXor()
    {
        double left = ParseBitwiseAnd();

        while (true)
        {
            SkipWhitespace();
            // A '^' reached here follows a complete operand, so it is binary xor; the bank-byte
            // reading applies only where ParseUnary meets '^' at the start of an operand.
            if (Current == '^')
            {
                Advance();
                double right = ParseBitwiseAnd();
                left = (long)left ^ (long)right;
            }
            else if (Match(".XOR."))
            {
                double right = ParseBitwiseAnd();
                left = (long)left ^ (long)right;
            }
            else
                break;
        }

        return left;
    }

    private double ParseBitwiseAnd()
    {
        double left = ParseShift();

        while (true)
        {
            SkipWhitespace();
            // As with '|', a doubled "&&" is left for ParseLogicalAnd above.
            if (Current == '&' && Peek() != '&')
            {
                Advance();
                double right = ParseShift();
                left = (long)left & (long)right;
            }
            else
                break;
        }

        return left;
    }

    private double ParseShift()
    {
        double left = ParseAdditive();

        while (true)
        {
            if (Match("<<"))
            {
                double right = ParseAdditive();
                // The shift count is cast to int: 1 << 4 gives 16.
                left = (long)left << (int)right;
            }
            else if (Match(">>"))
            {
                double right = ParseAdditive();
                left = (long)left >> (int)right;
            }
            else
                break;
        }

        return left;
    }

    private double ParseAdditive()
    {
        double left = ParseMultiplicative();

        while (true)
        {
            SkipWhitespace();
            // Addition and subtraction stay in double, so 0.5 + 0.5 gives 1.
            if (Current == '+')
            {
                Advance();
                left += ParseMultiplicative();
            }
            else if (Current == '-')
            {
                Advance();
                left -= ParseMultiplicative();
            }
            else
                break;
        }

        return left;
    }

    private double ParseMultiplicative()
    {
        double left = ParseUnary();

        while (true)
        {
            SkipWhitespace();
            // When '*' is directly followed by '=' it is not multiplication; the loop ends, and
            // the remaining text makes Evaluate report unresolved.
            if (Current == '*' && Peek() != '=')
            {
                Advance();
                left *= ParseUnary();
            }
            else if (Current == '/')
            {
                Advance();
                double right = ParseUnary();
                // Division is floating-point, so 7 / 2 gives 3.5; a zero divisor leaves the left
                // value unchanged, so 8 / 0 gives 8.
                if (right != 0) left /= right;
            }
            else if (Match(".MOD.") || (Current == '%' && !char.IsDigit(Peek()) && char.IsWhiteSpace(Peek(-1))))
            {
                // '%' is modulo only with whitespace before it and no digit after it, because
                // otherwise it starts a binary literal: "10 % 3" gives 1, while "10 %11" stops
                // here and the leftover "%11" makes the result unresolved.
                if (Current == '%') Advance();
                double right = ParseUnary();
                // Both sides are truncated to long before the remainder is taken, so 7.9 .MOD. 3
                // gives 1.
                if (right != 0) left = (long)left % (long)right;
            }
            else
                break;
        }

        return left;
    }

    private double ParseUnary()
    {
        SkipWhitespace();

        // Each unary operator recurses into ParseUnary, so they stack right to left: "-~0" is
        // -(~0) = -(-1) = 1.
        if (Current == '-')
        {
            Advance();
            return -ParseUnary();
        }
        if (Current == '+')
        {
            Advance();
            return ParseUnary();
        }
        if (Current == '~' || Match(".NOT."))
        {
            if (Current == '~') Advance();
            return ~(long)ParseUnary();
        }
        if (Current == '!')
        {
            Advance();
            // Logical not yields 1 for zero and 0 for anything else.
            return ParseUnary() == 0 ? 1 : 0;
        }
        // < LSB operator
        if (Current == '<' && Peek() != '<' && Peek() != '=' && Peek() != '>')
        {
            Advance();
            // Keeps the low byte: <$1234 gives $34 (52).
            return (long)ParseUnary() & 0xFF;
        }
        // > MSB operator
        if (Current == '>' && Peek() != '>' && Peek() != '=')
        {
            Advance();
            // Keeps the second byte: >$1234 gives $12 (18).
            return ((long)ParseUnary() >> 8) & 0xFF;
        }
        // Unary ^ = bank byte operator (ca65-style: ^value = bank)
        // Only treat as unary when followed by a digit, hex prefix, or letter
        // (symbol/variable) — this avoids consuming binary XOR in "a ^ b"
        if (Current == '^' && (char.IsDigit(Peek()) || Peek() == '$' || Peek() == '%' || char.IsLetter(Peek())))
        {
            Advance();
            // Keeps bits 16 to 23: ^$123456 gives $12 (18).
            return ((long)ParseUnary() >> 16) & 0xFF;
        }

        return ParsePrimary();
    }

    private double ParsePrimary()
    {
        SkipWhitespace();

        // Parenthesized expression
        if (Current == '(')
        {
            // A missing ')' is tolerated, so "(1+2" evaluates to 3.
            Advance();
            double result = ParseComparison();
            SkipWhitespace();
            if (Current == ')') Advance();
            return result;
        }

        // Hex number: $XXXX
        if (Current == '$')
        {
            Advance();
            return ParseHexNumber();
        }

        // 0x prefix hex
        if (Current == '0' && (Peek() == 'x' || Peek() == 'X'))
        {
            // This prefix accepts either case of x, so 0X1F and 0x1f both give 31.
            Advance(); Advance();
            return ParseHexNumber();
        }

        // Binary: %10110001
        if (Current == '%')
        {
            // Since we're in ParsePrimary, this must be a binary prefix
            Advance();
            return ParseBinaryNumber();
        }

        // Octal: @377
        if (Current == '@')
        {
            // But @name is also a macro argument reference, so be careful
            if (char.IsLetter(Peek()) || Peek() == '_')
                return ParseSymbol();
            // @17 gives octal 15. "@name" was sent to ParseSymbol above, which keeps the '@' as
            // part of the name.
            Advance();
            return ParseOctalNumber();
        }

        // Character literal
        if (Current == '\'')
        {
            // A quoted character evaluates to its code, e.g. 'A' gives 65.
            return ParseCharLiteral();
        }

        // Decimal number
        if (char.IsDigit(Current))
        {
            return ParseDecimalNumber();
        }

        // Current location counter
        if (Current == '*' || Current == '.')
        {
            // Check if this is . followed by a symbol (local symbol)
            if (Current == '.' && (char.IsLetter(Peek()) || Peek() == '_'))
            {
                // Local symbol reference
                return ParseSymbol();
            }
            // '*' or a lone '.' asks the lookup for "."; an unknown location marks the result
            // unresolved without recording a symbol name.
            Advance();
            // Resolution handled externally via symbol lookup
            long? locVal = _symbolLookup(".");
            if (locVal == null)
            {
                _hasUnresolved = true;
                return 0;
            }
            return locVal.Value;
        }

        // Symbol or function call
        if (char.IsLetter(Current) || Current == '_' || Current == '@')
        {
            // The identifier is read ahead only to spot a function call. The cursor is restored,
            // so ParseSymbol reads the name itself, including any '.' characters where
            // PeekIdentifier stops.
            int savedPos = _position;
            string? name = PeekIdentifier();

            // Check if it's a function call
            if (name != null && _position < _expression.Length)
            {
                // Only a name followed by '(' and known to TryParseFunction is a call; an unknown
                // name before '(' falls back to a symbol, and the '(' then remains as leftover
                // text.
                SkipWhitespace();
                if (Current == '(')
                {
                    double? funcResult = TryParseFunction(name);
                    if (funcResult != null)
                        return funcResult.Value;
                }
            }

            _position = savedPos;
            return ParseSymbol();
        }

        // Any other character is not consumed, so it stays as leftover text and Evaluate returns
        // unresolved.
        _hasUnresolved = true;
        return 0;
    }

    // ── Identifiers ───────────────────────────────────────────────────────

    private string? PeekIdentifier()
    {
        // Reads letters, digits and '_' from the cursor and advances past them; it returns null
        // when there are none.
        var sb = new StringBuilder();
        while (_position < _expression.Length &&
               (char.IsLetterOrDigit(_expression[_position]) || _expression[_position] == '_'))
        {
            sb.Append(_expression[_position]);
            _position++;
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    // ── Function Calls ───────────────────────────────────────────────────

    private double? TryParseFunction(string name)
    {
        // Names match case-insensitively, and null tells ParsePrimary the name is not a function.
        // The trigonometric functions of System.Math work in radians.
        switch (name.ToUpperInvariant())
        {
            // Math functions
            case "SIN":
                return CallFunc1(Math.Sin);
            case "COS":
                return CallFunc1(Math.Cos);
            case "TAN":
                return CallFunc1(Math.Tan);
            case "ASIN":
                return CallFunc1(Math.Asin);
            case "ACOS":
                return CallFunc1(Math.Acos);
            case "ATAN":
                return CallFunc1(Math.Atan);
            case "SQRT":
                return CallFunc1(Math.Sqrt);
            case "ABS":
                return CallFunc1(Math.Abs);
            case "FLOOR":
                return CallFunc1(Math.Floor);
            case "CEIL":
                return CallFunc1(Math.Ceiling);
            case "ROUND":
                // Math.Round sends halves to the even neighbour, so ROUND(2.5) gives 2 and
                // ROUND(3.5) gives 4.
                return CallFunc1(Math.Round);
            case "LOG":
                return CallFunc1(Math.Log);
            case "LOG2":
                return CallFunc1(Math.Log2);
            case "EXP":
                return CallFunc1(Math.Exp);
            case "INT":
                // Truncates toward zero: INT(-2.7) gives -2.
                return CallFunc1(Math.Truncate);

            // Two arg functions
            case "MIN":
                return CallFunc2(Math.Min);
            case "MAX":
                return CallFunc2(Math.Max);
            case "ATAN2":
                return CallFunc2(Math.Atan2);
            case "POW":
                return CallFunc2(Math.Pow);

            default:
                return null;
        }
    }

    /// <summary>
    /// The caller has seen '(' at Current. The argument is a full expression, and a missing ')' is
    /// tolerated.
    /// </summary>
    private double CallFunc1(Func<double, double> func)
    {
        Advance(); // skip '('
        SkipWhitespace();
        double arg = ParseComparison();
        SkipWhitespace();
        if (Current == ')') Advance();
        return func(arg);
    }

    /// <summary>
    /// A missing comma is tolerated too; the second argument then starts where the first ended.
    /// </summary>
    private double CallFunc2(Func<double, double, double> func)
    {
        Advance(); // skip '('
        SkipWhitespace();
        double arg1 = ParseComparison();
        SkipWhitespace();
        if (Current == ',') Advance();
        SkipWhitespace();
        double arg2 = ParseComparison();
        SkipWhitespace();
        if (Current == ')') Advance();
        return func(arg1, arg2);
    }

    // ── Number Parsing ────────────────────────────────────────────────────

    private double ParseHexNumber()
    {
        var sb = new StringBuilder();
        // Reads until the first non-hex character; an empty run, as in a bare "$", gives 0. More
        // than 16 digits overflow long.Parse, and the exception reaches Evaluate.
        while (char.IsLetterOrDigit(Current) && IsHexChar(Current))
        {
            sb.Append(Current);
            Advance();
        }
        if (sb.Length == 0) return 0;
        return long.Parse(sb.ToString(), NumberStyles.HexNumber);
    }

    private static bool IsHexChar(char c) =>
        char.IsDigit(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

    private double ParseBinaryNumber()
    {
        var sb = new StringBuilder();
        // Underscores separate digit groups and are dropped: %1010_0101 gives 165.
        while (Current == '0' || Current == '1' || Current == '_')
        {
            if (Current != '_') sb.Append(Current);
            Advance();
        }
        if (sb.Length == 0) return 0;
        return Convert.ToInt64(sb.ToString(), 2);
    }

    private double ParseOctalNumber()
    {
        var sb = new StringBuilder();
        // Reading stops at 8 or 9, which then remain as leftover text: "@78" parses @7 and leaves
        // "8", so the result is unresolved.
        while (Current >= '0' && Current <= '7')
        {
            sb.Append(Current);
            Advance();
        }
        if (sb.Length == 0) return 0;
        return Convert.ToInt64(sb.ToString(), 8);
    }

    private double ParseCharLiteral()
    {
        Advance(); // skip opening quote
        if (Current == '\\')
        {
            Advance(); // skip backslash
            // Recognised escapes map to control characters or to the quote and backslash; any
            // other escaped character stands for itself, and the closing quote is optional.
            char escaped = Current switch
            {
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                '0' => '\0',
                '\'' => '\'',
                '\\' => '\\',
                _ => Current
            };
            Advance();
            if (Current == '\'') Advance();
            return escaped;
        }
        char c = Current;
        Advance();
        if (Current == '\'') Advance();
        return c;
    }

    private double ParseDecimalNumber()
    {
        var sb = new StringBuilder();
        // Underscores may group digits: 1_000 gives 1000.
        while (char.IsDigit(Current) || Current == '_')
        {
            if (Current != '_') sb.Append(Current);
            Advance();
        }

        // Handle decimal point (floating point)
        if (Current == '.' && char.IsDigit(Peek()))
        {
            // A '.' counts as a decimal point only before a digit, so "3.5" gives 3.5, while in
            // "3." the '.' stays unread and leaves the result unresolved.
            sb.Append('.');
            Advance();
            while (char.IsDigit(Current) || Current == '_')
            {
                if (Current != '_') sb.Append(Current);
                Advance();
            }
            return double.Parse(sb.ToString(), CultureInfo.InvariantCulture);
        }

        return long.Parse(sb.ToString());
    }

    private double ParseSymbol()
    {
        var sb = new StringBuilder();
        // The first character may be '@' or '.', for macro-argument and local names; later
        // characters may be letters, digits, '_' and '.'.
        if (char.IsLetter(Current) || Current == '_' || Current == '@' || Current == '.')
        {
            sb.Append(Current);
            Advance();
        }
        while (char.IsLetterOrDigit(Current) || Current == '_' || Current == '.')
        {
            sb.Append(Current);
            Advance();
        }

        string name = sb.ToString();

        // Built-in constants
        if (name.Equals("PI", StringComparison.OrdinalIgnoreCase))
            return Math.PI;
        // PI and E are checked before the lookup, so a user symbol named e or pi is never read
        // through this evaluator.
        if (name.Equals("E", StringComparison.OrdinalIgnoreCase))
            return Math.E;

        long? value = _symbolLookup(name);
        if (value == null)
        {
            _hasUnresolved = true;
            // ??= keeps the first missing name: in "A + B" with both unknown, A is reported.
            _unresolvedSymbol ??= name;
            return 0;
        }
        return value.Value;
    }
}
