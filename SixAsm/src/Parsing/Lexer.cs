/*
 * Splits assembler source into tokens one call at a time and tracks a 1-based line and column as
 * it advances. NextToken skips spaces, tabs and carriage returns, records the column where the
 * token starts, and dispatches on the first character to a scanner for comments, strings,
 * characters, numbers, identifiers or operators. Newlines are tokens of their own, so callers see
 * line ends. Number and character tokens carry their parsed value, while unterminated strings and
 * empty or unclosed character and hex literals become Invalid tokens. TokenizeLine wraps this loop
 * to collect tokens up to the first line end.
 */
using System.Text;


namespace SixAsm.Parsing;

/// <summary>
/// Holds a token's kind, its source spelling and its 1-based start position; numeric and string
/// payloads are set only through the constructor.
/// </summary>
public readonly struct Token
{
    private readonly long _numberValue;
    private readonly string? _stringValue;

    public TokenType Type { get; }
    public string Text { get; }
    public int Line { get; }
    public int Column { get; }

    /// <summary>
    /// number carries the parsed value of Number and Character tokens; str carries the decoded text
    /// of String and Character tokens.
    /// </summary>
    public Token(TokenType type, string text, int line, int column, long number = 0, string? str = null)
    {
        Type = type;
        Text = text;
        Line = line;
        Column = column;
        _numberValue = number;
        _stringValue = str;
    }

    /// <summary>
    /// True for both EndOfFile and EndOfLine, so a consumer can stop at either one.
    /// </summary>
    public bool IsEndOfLine => Type is TokenType.EndOfFile or TokenType.EndOfLine;
    public override string ToString() => $"{Type}({Text}) at {Line}:{Column}";
}

public sealed class Lexer
{
    private readonly string _source;
    private int _position;
    /// <summary>
    /// Both start at 1; Advance moves them forward and resets the column after each '\n'.
    /// </summary>
    private int _line;
    private int _column;
    /// <summary>
    /// Column where the current token began, taken after whitespace is skipped; every token made
    /// afterwards is stamped with it.
    /// </summary>
    private int _tokenStartColumn;

    public Lexer(string source)
    {
        _source = source;
        _position = 0;
        _line = 1;
        _column = 1;
    }

    private char Current => _position < _source.Length ? _source[_position] : '\0';
    private char Peek(int offset = 1) => _position + offset < _source.Length ? _source[_position + offset] : '\0';

    private char Advance()
    {
        char c = Current;
        _position++;
        if (c == '\n') { _line++; _column = 1; }
        else { _column++; }
        return c;
    }

    private void SkipWhitespace()
    {
        // '\n' is excluded because it becomes its own EndOfLine token.
        while (Current is ' ' or '\t' or '\r')
        {
            Advance();
        }
    }

    public Token NextToken()
    {
        SkipWhitespace();
        _tokenStartColumn = _column;

        // Past the end, each call returns another EndOfFile token, so repeated calls stay at the
        // end.
        if (_position >= _source.Length)
            return MakeToken(TokenType.EndOfFile, "");

        char c = Current;

        // Newlines
        if (c == '\n')
        {
            // The token is made before Advance moves the line counter on, so it keeps the line it
            // ends.
            var endOfLine = MakeToken(TokenType.EndOfLine, "\n");
            Advance();
            return endOfLine;
        }

        // Comments
        if (c == ';')
            return ScanComment();
        // Both ';' and "//" start a comment that runs to the end of the line, without the '\n'.
        if (c == '/' && Peek() == '/')
            return ScanComment();

        // String literal
        if (c == '"')
            return ScanString();

        // Character literal
        if (c == '\'')
            return ScanCharacter();

        // Hex number: $XXXX
        if (c == '$')
        {
            Advance();
            return ScanHexNumber();
        }

        // Binary number: %10101010
        if (c == '%')
        {
            // A '%' is read as a binary number only before a binary digit; otherwise it is the
            // Percent token.
            if (Peek() == '0' || Peek() == '1')
            {
                Advance();
                return ScanBinaryNumber();
            }
            Advance();
            return MakeToken(TokenType.Percent, "%");
        }

        // Hex with 0x prefix
        if (c == '0' && Peek() == 'x')
        {
            // Only a lowercase 'x' forms this prefix; "0X10" lexes as Number 0 followed by
            // Identifier "X10".
            Advance(); Advance();
            return ScanHexNumber();
        }

        // Decimal number
        if (char.IsDigit(c))
            return ScanDecimalNumber();

        // Identifier or keyword
        if (IsIdentifierStart(c))
            return ScanIdentifier();

        // Dot- or at-prefixed identifier (directive or local label)
        if (c == '.' || c == '@')
        {
            // ".byte" or "@loop" becomes one Identifier token with its prefix kept; a lone "." or
            // "@" becomes Dot or At.
            if (IsIdentifierChar(Peek()))
            {
                int start = _position;
                Advance();
                while (IsIdentifierChar(Current)) Advance();
                return MakeToken(TokenType.Identifier, _source[start.._position]);
            }
            Advance();
            return MakeToken(c == '.' ? TokenType.Dot : TokenType.At, c.ToString());
        }

        // Operators and punctuation
        return ScanOperator();
    }

    private Token ScanComment()
    {
        int start = _position;
        while (Current != '\n' && Current != '\0')
            Advance();
        return MakeToken(TokenType.Comment, _source[start.._position]);
    }

    private Token ScanString()
    {
        Advance(); // skip opening quote
        var sb = new StringBuilder();
        // start is just past the opening quote, so the token text below backs up one to include
        // it.
        int start = _position;

        // The scan stops at a closing quote, a newline or the end of input; the last two leave the
        // string unterminated.
        while (Current != '"' && Current != '\n' && Current != '\0')
        {
            // Escapes decode to control characters, the quote or the backslash, and any other
            // escaped character is kept as itself; a backslash at the very end is copied
            // literally.
            if (Current == '\\' && Peek() != '\0')
            {
                Advance();
                char escaped = Current switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '0' => '\0',
                    '"' => '"',
                    '\\' => '\\',
                    _ => Current
                };
                sb.Append(escaped);
                Advance();
            }
            else
            {
                sb.Append(Current);
                Advance();
            }
        }

        if (Current == '"')
        {
            Advance();
            // Text keeps the source spelling with both quotes, while the payload holds the decoded
            // content, so source "a\n" gives a five-character text and a two-character payload.
            return new Token(TokenType.String, _source[(start - 1).._position],
                _line, _tokenStartColumn, 0, sb.ToString());
        }

        // An unterminated string yields Invalid, with text running from just after the opening
        // quote to where scanning stopped.
        return new Token(TokenType.Invalid, _source[start.._position], _line, _tokenStartColumn);
    }

    private Token ScanCharacter()
    {
        int start = _position;
        Advance(); // skip opening quote

        char c;
        // Empty quotes, or a quote at the end of input, fall to the Invalid branch below.
        if (Current == '\\' && Peek() != '\0')
        {
            Advance();
            c = Current switch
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
        }
        else if (Current != '\'' && Current != '\0')
        {
            c = Current;
            Advance();
        }
        else
        {
            return new Token(TokenType.Invalid, _source[start.._position], _line, _tokenStartColumn);
        }

        if (Current == '\'')
        {
            Advance();
            // 'A' gives a Character token with number 65 and string payload "A"; its text keeps
            // both quotes.
            return new Token(TokenType.Character, _source[start.._position],
                _line, _tokenStartColumn, c, c.ToString());
        }

        return new Token(TokenType.Invalid, _source[start.._position], _line, _tokenStartColumn);
    }

    private Token ScanHexNumber()
    {
        int start = _position;
        while (IsHexDigit(Current))
            Advance();

        string text = _source[start.._position];
        // A prefix with no hex digits yields an Invalid token reading "$".
        if (text.Length == 0)
            return new Token(TokenType.Invalid, "$", _line, _tokenStartColumn);

        // More than 16 hex digits do not fit a long.
        if (text.Length > 16)
            return new Token(TokenType.Invalid, "$" + text, _line, _tokenStartColumn);
        long value = Convert.ToInt64(text, 16);
        // The text is "$" plus the digits even when the source used 0x: 0x1F gives text "$1F" and
        // value 31.
        return new Token(TokenType.Number, "$" + text, _line, _tokenStartColumn, value);
    }

    private Token ScanBinaryNumber()
    {
        int start = _position;
        while (Current == '0' || Current == '1')
            Advance();

        string text = _source[start.._position];
        if (text.Length == 0)
            return new Token(TokenType.Invalid, "%", _line, _tokenStartColumn);

        long value = Convert.ToInt64(text, 2);
        return new Token(TokenType.Number, "%" + text, _line, _tokenStartColumn, value);
    }

    private Token ScanDecimalNumber()
    {
        int start = _position;
        // Only digits are read, so "1.5" gives Number 1 followed by Identifier ".5".
        while (char.IsDigit(Current))
            Advance();

        string text = _source[start.._position];
        long value = long.Parse(text);
        return new Token(TokenType.Number, text, _line, _tokenStartColumn, value);
    }

    private Token ScanIdentifier()
    {
        int start = _position;
        // Identifier characters include '.', so "foo.bar" is a single token.
        while (IsIdentifierChar(Current))
            Advance();

        string text = _source[start.._position];
        return MakeToken(TokenType.Identifier, text);
    }

    private Token ScanOperator()
    {
        char c = Current;
        // The first character is consumed before the switch, so Current is the following
        // character, which picks any two-character operator.
        Advance();

        // Each two-character form calls Advance inside a tuple and keeps Item2, so the second
        // character is consumed before the token is made, and the column still comes from
        // _tokenStartColumn. "<>" and "!=" both become NotEquals. An unrecognised character yields
        // a one-character Invalid token, and because it was consumed the next call moves on.
        return c switch
        {
            ':' => MakeToken(TokenType.Colon, ":"),
            ',' => MakeToken(TokenType.Comma, ","),
            '#' => MakeToken(TokenType.Hash, "#"),
            '(' => MakeToken(TokenType.LeftParen, "("),
            ')' => MakeToken(TokenType.RightParen, ")"),
            '[' => MakeToken(TokenType.LeftBracket, "["),
            ']' => MakeToken(TokenType.RightBracket, "]"),
            '{' => MakeToken(TokenType.LeftBrace, "{"),
            '}' => MakeToken(TokenType.RightBrace, "}"),
            '+' => MakeToken(TokenType.Plus, "+"),
            '-' => MakeToken(TokenType.Minus, "-"),
            '*' => MakeToken(TokenType.Asterisk, "*"),
            '/' => MakeToken(TokenType.Slash, "/"),
            '~' => MakeToken(TokenType.Tilde, "~"),
            '^' => MakeToken(TokenType.Caret, "^"),
            '\\' => MakeToken(TokenType.Backslash, "\\"),
            '&' => Current == '&' ? (Advance(), MakeToken(TokenType.LogicalAnd, "&&")).Item2 : MakeToken(TokenType.Ampersand, "&"),
            '|' => Current == '|' ? (Advance(), MakeToken(TokenType.LogicalOr, "||")).Item2 : MakeToken(TokenType.Pipe, "|"),
            '<' => Current switch
            {
                '<' => (Advance(), MakeToken(TokenType.ShiftLeft, "<<")).Item2,
                '=' => (Advance(), MakeToken(TokenType.LessEquals, "<=")).Item2,
                '>' => (Advance(), MakeToken(TokenType.NotEquals, "<>")).Item2,
                _ => MakeToken(TokenType.LessThan, "<")
            },
            '>' => Current switch
            {
                '>' => (Advance(), MakeToken(TokenType.ShiftRight, ">>")).Item2,
                '=' => (Advance(), MakeToken(TokenType.GreaterEquals, ">=")).Item2,
                _ => MakeToken(TokenType.GreaterThan, ">")
            },
            '=' => Current == '=' ? (Advance(), MakeToken(TokenType.EqualsEquals, "==")).Item2 : MakeToken(TokenType.Equals, "="),
            '!' => Current == '=' ? (Advance(), MakeToken(TokenType.NotEquals, "!=")).Item2 : MakeToken(TokenType.Exclamation, "!"),
            _ => MakeToken(TokenType.Invalid, c.ToString())
        };
    }

    /// <summary>
    /// Tokens made here carry no numeric or string payload.
    /// </summary>
    private Token MakeToken(TokenType type, string text) =>
        new(type, text, _line, _tokenStartColumn);

    private static bool IsIdentifierStart(char c) => char.IsLetter(c) || c == '_';
    private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';
    private static bool IsHexDigit(char c) => char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

    public static List<Token> TokenizeLine(string line)
    {
        // A fresh lexer on each call means token lines restart at 1 for every string passed in.
        var lexer = new Lexer(line);
        var tokens = new List<Token>();
        Token t;
        do
        {
            t = lexer.NextToken();
            tokens.Add(t);
        } while (t.Type is not (TokenType.EndOfLine or TokenType.EndOfFile));
        return tokens;
    }
}
