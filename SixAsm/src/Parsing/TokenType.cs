using System;

namespace SixAsm.Parsing;

/// <summary>
/// Token types in Six source files.
/// </summary>
public enum TokenType
{
    // Special tokens
    /// <summary>End of line.</summary>
    EndOfLine = 0,

    /// <summary>End of file.</summary>
    EndOfFile = 1,

    // Literals
    /// <summary>Identifier: [._a-zA-Z][._a-zA-Z0-9@#]*</summary>
    Identifier = 2,

    /// <summary>Number: [$%@]?[0-9]+ or [$%@]?[0-9A-F]+</summary>
    Number = 3,

    /// <summary>String literal: "..." or '...'</summary>
    String = 4,

    /// <summary>Character literal: 'X' (single character)</summary>
    Character = 5,

    // Delimiters
    /// <summary>:</summary>
    Colon = 6,

    /// <summary>,</summary>
    Comma = 7,

    /// <summary>#</summary>
    Hash = 8,

    /// <summary>(</summary>
    LeftParen = 9,

    /// <summary>)</summary>
    RightParen = 10,

    /// <summary>[</summary>
    LeftBracket = 11,

    /// <summary>]</summary>
    RightBracket = 12,

    /// <summary>{</summary>
    LeftBrace = 13,

    /// <summary>}</summary>
    RightBrace = 14,

    // Operators
    /// <summary>+</summary>
    Plus = 15,

    /// <summary>-</summary>
    Minus = 16,

    /// <summary>*</summary>
    Asterisk = 17,

    /// <summary>/</summary>
    Slash = 18,

    /// <summary>%</summary>
    Percent = 19,

    /// <summary>&amp;</summary>
    Ampersand = 20,

    /// <summary>|</summary>
    Pipe = 21,

    /// <summary>^</summary>
    Caret = 22,

    /// <summary>~</summary>
    Tilde = 23,

    /// <summary>!</summary>
    Exclamation = 24,

    /// <summary>&lt;</summary>
    LessThan = 25,

    /// <summary>&gt;</summary>
    GreaterThan = 26,

    /// <summary>=</summary>
    Equals = 27,

    /// <summary>&lt;&lt;</summary>
    ShiftLeft = 28,

    /// <summary>&gt;&gt;</summary>
    ShiftRight = 29,

    /// <summary>==</summary>
    EqualsEquals = 30,

    /// <summary>!=</summary>
    NotEquals = 31,

    /// <summary>&lt;=</summary>
    LessEquals = 32,

    /// <summary>&gt;=</summary>
    GreaterEquals = 33,

    /// <summary>&amp;&amp;</summary>
    LogicalAnd = 34,

    /// <summary>||</summary>
    LogicalOr = 35,

    // Directive/special
    /// <summary>.</summary>
    Dot = 36,

    /// <summary>@</summary>
    At = 37,

    /// <summary>$</summary>
    Dollar = 38,

    /// <summary>\</summary>
    Backslash = 39,

    /// <summary>Comment (;...).</summary>
    Comment = 40,

    /// <summary>Invalid token (error recovery).</summary>
    Invalid = 41
}
