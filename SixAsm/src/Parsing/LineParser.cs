using System.Runtime.CompilerServices;
using SixAsm.Core;
using SixAsm.Instructions;

namespace SixAsm.Parsing;

/// <summary>
/// Parses a single line of assembly source into label, mnemonic, and operand parts,
/// and classifies operands by addressing mode.
/// </summary>
public sealed class LineParser
{
    private readonly List<Token> _tokens;
    private int _position;
    private readonly ErrorReporter _errors;

    public LineParser(List<Token> tokens, ErrorReporter errors)
    {
        _tokens = tokens;
        _position = 0;
        _errors = errors;
    }

    /// <summary>
    /// Reading past the end gives a synthetic EndOfFile token, so Current and Peek never throw at
    /// the end of the line.
    /// </summary>
    private Token Current => _position < _tokens.Count ? _tokens[_position] : new Token(TokenType.EndOfFile, "", 0, 0, 0, null);
    private Token Peek(int offset = 1) => _position + offset < _tokens.Count ? _tokens[_position + offset] : new Token(TokenType.EndOfFile, "", 0, 0, 0, null);

    private Token Advance()
    {
        var t = Current;
        _position++;
        return t;
    }

    private bool Check(TokenType type) => Current.Type == type;

    /// <summary>
    /// Parse a line into a ParsedLine.
    /// </summary>
    public ParsedLine Parse()
    {
        var line = new ParsedLine();

        if (Current.IsEndOfLine)
        {
            line.IsEmpty = true;
            return line;
        }

        // Comment-only line
        if (Check(TokenType.Comment))
        {
            // The position is not advanced, so the comment token stays Current; nothing reads past
            // it on this path.
            line.Comment = Current.Text;
            return line;
        }

        if (Check(TokenType.Asterisk))
        {
            // Direct ASM: *= value (sets location counter)
            Advance(); // consume *
            // The = is optional, so both "*= $1000" and "* $1000" set the location counter.
            if (Check(TokenType.Equals)) Advance(); // consume =
            line.Mnemonic = "*";
            line.HasMnemonic = true;
            line.IsDirective = true;
            line.RawOperand = ConsumeRest();
            return line;
        }

        // #IDENT — RORG modifier, strip and parse the rest
        if (Check(TokenType.Hash))
        {
            // A # that is not followed by an identifier is left for the operand path; it does not
            // end the line here.
            if (Peek().Type == TokenType.Identifier)
            {
                Advance(); // consume #
                line.Mnemonic = Advance().Text; // the next token (LDA, PHA, etc.)
                line.HasMnemonic = true;
                line.RawOperand = ConsumeRest();
                return line;
            }
        }

        // +NAME — macro call, when NAME is not an instruction
        if (Check(TokenType.Plus))
        {
            // +NAME is a macro call only when NAME is not a 6502 instruction. Otherwise the +
            // falls through and ends up in the operand text.
            if (Peek().Type == TokenType.Identifier && !IsMnemonic(Peek().Text))
            {
                Advance(); // consume +
                line.Mnemonic = Advance().Text;
                line.HasMnemonic = true;
                line.RawOperand = ConsumeRest();
                return line;
            }
        }

        // !directive — ACME-style, strip the ! and parse the rest
        if (Check(TokenType.Exclamation))
        {
            // The ! is kept in the mnemonic, and IsDirective treats any name starting with ! as a
            // directive. A numeric name such as "!8" is accepted too.
            if (Peek().Type == TokenType.Identifier || Peek().Type == TokenType.Number)
            {
                Advance(); // consume !
                line.Mnemonic = "!" + Advance().Text;
                line.HasMnemonic = true;
                line.IsDirective = true;
                line.RawOperand = ConsumeRest();
                return line;
            }
        }

        // :, { or } — structured directive blocks (KickAssembler)
        if (Check(TokenType.Colon) || Check(TokenType.LeftBrace) || Check(TokenType.RightBrace))
        {
            line.Mnemonic = Advance().Text;
            line.HasMnemonic = true;
            line.IsDirective = true;
            line.RawOperand = ConsumeRest();
            return line;
        }

        // .IDENT — dot-prefixed label, equate or directive
        if (Check(TokenType.Identifier) && Current.Text.StartsWith('.'))
        {
            var text = Current.Text;
            var next = Peek();
            // A dot-prefixed name counts as a label when what follows cannot be an operand: a
            // colon, end of line, a comment, a ! directive, or an instruction mnemonic such as
            // ".loop LDA #1".
            bool looksLikeLabel = next.Type == TokenType.Colon || next.IsEndOfLine || next.Type == TokenType.Comment ||
                                  next.Type == TokenType.Exclamation ||
                                  (next.Type == TokenType.Identifier && IsMnemonic(next.Text));
            // The directive table is checked first, so ".byte" followed by end of line still
            // parses as a directive and not as a label named ".byte".
            if (!IsDirective(text) && looksLikeLabel)
            {
                line.Label = Advance().Text;
                if (Check(TokenType.Colon)) Advance(); // consume :
            }
            else
            {
                // A dot-prefixed name that is not a directive and is followed by = becomes an
                // equate, returned the same way as a plain "NAME = value" line.
                if (!IsDirective(text) && next.Type == TokenType.Equals)
                {
                    line.Label = Advance().Text;
                    Advance(); // consume =
                    line.Mnemonic = "=";
                    line.HasMnemonic = true;
                    line.RawOperand = ConsumeRest();
                    return line;
                }

                line.Mnemonic = Advance().Text;
                line.HasMnemonic = true;
                line.IsDirective = true;
                if (!Current.IsEndOfLine && !Check(TokenType.Comment))
                {
                    line.RawOperand = ConsumeOperandTokens();
                }
                if (Check(TokenType.Comment))
                {
                    line.Comment = Current.Text;
                }
                return line;
            }
        }

        // Identifier followed by = or : → symbol definition/equate
        if (Check(TokenType.Identifier) && Peek().Type == TokenType.Equals)
        {
            line.Label = Advance().Text;
            Advance(); // consume =
            line.Mnemonic = "=";
            line.HasMnemonic = true;
            line.RawOperand = ConsumeRest();
            return line;
        }
        if (Check(TokenType.Identifier) && Peek().Type == TokenType.Colon)
        {
            // Check if this might be a label (identifier followed by :)
            line.Label = Advance().Text;
            Advance(); // consume :
        }
        // Standalone label on a line (common in KickAssembler)
        else if (Check(TokenType.Identifier) && Current.Column == 1 && !IsMnemonic(Current.Text))
        {
            // At column 1, an identifier that's not a mnemonic is a label,
            // unless it is a directive followed by its operands; a directive name followed by an
            // instruction or a dot name ("data .byte 1") is still a label
            if (Peek().IsEndOfLine || Peek().Type == TokenType.Comment ||
                (Peek().Type == TokenType.Identifier && (IsMnemonic(Peek().Text) || Peek().Text.StartsWith('.') || IsDirective(Peek().Text))) ||
                !IsDirective(Current.Text))
            {
                line.Label = Advance().Text;
            }
        }
        // Dot-prefixed labels (e.g., .loop:, .found:, @positive:)
        // But NOT dot-prefixed directives (.ALIGN, .BYTE, .WORD, etc.)
        else if (Check(TokenType.Identifier) && (Current.Text.StartsWith('.') || Current.Text.StartsWith('@')))
        {
            // Check if this is actually a dot-prefixed directive by looking up the table
            bool isKnownDirective = Current.Text.StartsWith('.') && IsDirective(Current.Text);
            if (!isKnownDirective)
            {
                if (Peek().Type == TokenType.Colon)
                {
                    line.Label = Advance().Text;
                    Advance(); // consume :
                }
                else if (Peek().IsEndOfLine || Peek().Type == TokenType.Comment)
                {
                    // @label at end of line (no colon)
                    line.Label = Advance().Text;
                }
                else
                {
                    // @label followed by other tokens — still a label
                    line.Label = Advance().Text;
                }
            }
        }
        // Standalone label on a line (KickAssembler style: IDENT followed by identifier on same line)
        else if (Check(TokenType.Identifier) && Peek().Type == TokenType.Identifier &&
                 IsDirective(Peek().Text) && !IsDirective(Current.Text) && !IsMnemonic(Current.Text))
        {
            line.Label = Advance().Text;
        }

        // !directive can also come after a label (e.g., label !macro params)
        if (Check(TokenType.Exclamation))
        {
            if (Peek().Type == TokenType.Identifier || Peek().Type == TokenType.Number)
            {
                Advance(); // consume !
                line.Mnemonic = "!" + Advance().Text;
                line.HasMnemonic = true;
                line.IsDirective = true;
                line.RawOperand = ConsumeRest();
                return line;
            }
        }

        // Mnemonic or KickAssembler declaration keyword (identifier case-preserved)
        if (Check(TokenType.Identifier) || Check(TokenType.Dot))
        {
            // A separate Dot token is joined with the next identifier, so ".org" becomes the
            // mnemonic even when the lexer split it into two tokens.
            if (Check(TokenType.Dot))
            {
                Advance(); // consume dot
                // Dot can be prefix for directive names: .org, .byte, .word, etc.
                if (Check(TokenType.Identifier))
                {
                    line.Mnemonic = "." + Advance().Text;
                    line.HasMnemonic = true;
                    line.IsDirective = true;
                }
            }
            else
            {
                line.Mnemonic = Advance().Text;
                line.HasMnemonic = true;
                // A bare identifier is treated as a directive only if it is in the table. Unknown
                // names, such as macro calls, stay non-directives.
                line.IsDirective = IsDirective(line.Mnemonic);
            }
        }

        // Operand (rest of line tokens)
        if (!Current.IsEndOfLine && !Check(TokenType.Comment))
        {
            line.RawOperand = ConsumeOperandTokens();
        }

        // Inline comment
        if (Check(TokenType.Comment))
        {
            line.Comment = Current.Text;
        }

        return line;
    }

    /// <summary>
    /// Consume all remaining non-comment tokens as raw text.
    /// </summary>
    private string ConsumeRest()
    {
        var start = _position;
        while (!Current.IsEndOfLine && !Check(TokenType.Comment))
            Advance();
        // Token texts are joined with one space where the source had whitespace between two
        // tokens, so "addb a, b" and "10 % 3" keep their spacing while "#<label" stays as written.
        var sb = new System.Text.StringBuilder();
        for (int i = start; i < _position; i++)
        {
            // A token that starts past the end of the previous one was separated by whitespace.
            if (i > start && _tokens[i].Column > _tokens[i - 1].Column + _tokens[i - 1].Text.Length)
                sb.Append(' ');
            sb.Append(_tokens[i].Text);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Consume operand tokens, joining their text.
    /// </summary>
    private string ConsumeOperandTokens()
    {
        // This gives the same result as ConsumeRest; both stop before a trailing comment so that
        // Parse can record the comment afterwards.
        return ConsumeRest();
    }

    /// <summary>
    /// Parse an operand string into an OperandResult.
    /// The symbolLookup function resolves symbol names to values.
    /// </summary>
    public static OperandResult ParseOperand(string raw, Func<string, long?> symbolLookup)
    {
        // Null, empty or whitespace-only input means the instruction takes no operand.
        if (string.IsNullOrWhiteSpace(raw))
            return OperandResult.Implied;

        raw = raw.Trim();
        // Whitespace around an index comma or inside the parentheses of an indirect operand is
        // dropped, so "($20), y" and "$20 , x" read as "($20),y" and "$20,x".
        raw = System.Text.RegularExpressions.Regex.Replace(raw, @"\s*,\s*|(?<=\()\s+|\s+(?=\))", m => m.Value.Trim());

        // Accumulator addressing (for ASL A, INC A, etc.)
        if (raw.Equals("A", StringComparison.OrdinalIgnoreCase))
            return OperandResult.Accumulator;

        // Immediate: #value or #<value, #>value, #^value
        if (raw.StartsWith('#'))
        {
            var expr = raw[1..].Trim();
            bool forceLow = false, forceHigh = false, forceBank = false;

            // Only one prefix is honoured. For example #>$1234 gives $12, #<$1234 gives $34, and
            // #^$123456 gives $12.
            if (expr.StartsWith('<')) { forceLow = true; expr = expr[1..]; }
            else if (expr.StartsWith('>')) { forceHigh = true; expr = expr[1..]; }
            else if (expr.StartsWith('^')) { forceBank = true; expr = expr[1..]; }

            var (value, resolved, symName) = EvaluateExpression(expr, symbolLookup);

            // Masking happens after evaluation, so the mode stays Immediate8 even when the full
            // value is wider than a byte.
            if (forceLow) value &= 0xFF;
            else if (forceHigh) value = (value >> 8) & 0xFF;
            else if (forceBank) value = (value >> 16) & 0xFF;

            return new OperandResult
            {
                Mode = AddressingMode.Immediate8,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }

        // Parenthesized: (expr), (expr),Y, (expr,X)
        if (raw.StartsWith('('))
        {
            return ParseIndirectOperand(raw, symbolLookup);
        }

        // Long indirect: [expr], [expr],Y
        if (raw.StartsWith('['))
        {
            return ParseLongIndirectOperand(raw, symbolLookup);
        }

        // Direct addressing: expr, expr,X, expr,Y, expr,S
        return ParseDirectOperand(raw, symbolLookup);
    }

    private static OperandResult ParseIndirectOperand(string raw, Func<string, long?> symbolLookup)
    {
        // (expr,X) — indirect indexed, X
        // (expr),Y — indirect, Y
        // Only the '(' that opens the indirection is removed, so "((2+3)*2),y" keeps its inner
        // parentheses.
        var inner = raw[1..];

        // ",X)" is checked before the plain ")" case; otherwise "(zp,X)" would be taken as simple
        // indirect with ",X" inside the expression.
        if (inner.EndsWith(",X)", StringComparison.OrdinalIgnoreCase))
        {
            var expr = inner[..^3]; // remove ,X)
            var (value, resolved, symName) = EvaluateExpression(expr, symbolLookup);
            return new OperandResult
            {
                Mode = AddressingMode.IndirectX,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }
        else if (inner.EndsWith("),Y", StringComparison.OrdinalIgnoreCase))
        {
            var expr = inner[..^3]; // remove ),Y
            var (value, resolved, symName) = EvaluateExpression(expr, symbolLookup);
            return new OperandResult
            {
                Mode = AddressingMode.IndirectY,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }
        else if (inner.EndsWith(')'))
        {
            // Simple (addr)
            var expr = inner[..^1];
            var (value, resolved, symName) = EvaluateExpression(expr, symbolLookup);
            // Zero page indirect only when the value is known to fit in one byte
            var mode = value <= 0xFF && resolved ? AddressingMode.ZeroPageIndirect : AddressingMode.Indirect;
            return new OperandResult
            {
                Mode = mode,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }

        // No indirect suffix: the leading parentheses only group an expression, as in "(2+3)*2".
        return ParseDirectOperand(raw, symbolLookup);
    }

    private static OperandResult ParseLongIndirectOperand(string raw, Func<string, long?> symbolLookup)
    {
        // "],Y" is tested before "]" for the same reason the parenthesised forms test their
        // indexed suffix first.
        var inner = raw.TrimStart('[');

        if (inner.EndsWith("],Y", StringComparison.OrdinalIgnoreCase))
        {
            var expr = inner[..^3];
            var (value, resolved, symName) = EvaluateExpression(expr, symbolLookup);
            return new OperandResult
            {
                Mode = AddressingMode.DirectPageIndirectLongY,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }
        else if (inner.EndsWith(']'))
        {
            var expr = inner[..^1];
            var (value, resolved, symName) = EvaluateExpression(expr, symbolLookup);
            return new OperandResult
            {
                Mode = AddressingMode.DirectPageIndirectLong,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }

        return new OperandResult { Mode = AddressingMode.Unknown };
    }

    private static OperandResult ParseDirectOperand(string raw, Func<string, long?> symbolLookup)
    {
        // Check for explicit size suffixes (.b, .w, .l)
        bool forceZp = false, forceAbs = false, forceLong = false;
        // The size suffix is removed before the index suffix, so the form "expr,X.b" is what
        // parses, not "expr.b,X".
        if (raw.EndsWith(".b", StringComparison.OrdinalIgnoreCase)) { forceZp = true; raw = raw[..^2]; }
        else if (raw.EndsWith(".w", StringComparison.OrdinalIgnoreCase)) { forceAbs = true; raw = raw[..^2]; }
        else if (raw.EndsWith(".l", StringComparison.OrdinalIgnoreCase)) { forceLong = true; raw = raw[..^2]; }

        string? indexRegister = null;
        if (raw.EndsWith(",X", StringComparison.OrdinalIgnoreCase))
        {
            indexRegister = "X";
            raw = raw[..^2];
        }
        else if (raw.EndsWith(",Y", StringComparison.OrdinalIgnoreCase))
        {
            indexRegister = "Y";
            raw = raw[..^2];
        }
        else if (raw.EndsWith(",S", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[..^2];
            var (value, resolved, symName) = EvaluateExpression(raw, symbolLookup);
            return new OperandResult
            {
                Mode = AddressingMode.StackRelative,
                Value = value,
                IsUnresolved = !resolved,
                SymbolName = symName
            };
        }

        var (val, isRes, sym) = EvaluateExpression(raw, symbolLookup);

        if (forceLong)
        {
            return new OperandResult
            {
                Mode = indexRegister == "X" ? AddressingMode.AbsoluteLongX : AddressingMode.AbsoluteLong,
                Value = val,
                IsUnresolved = !isRes,
                SymbolName = sym,
                ForcedLong = forceLong
            };
        }

        // A value that is unresolved or above 255 takes the absolute form, so a forward reference
        // never shrinks to zero page. .b sets ForcedZeroPage but does not change the mode here, so
        // 0x1234.b still comes out Absolute.
        var mode = (forceAbs || val > 255 || !isRes)
            ? (indexRegister == "X" ? AddressingMode.AbsoluteX :
               indexRegister == "Y" ? AddressingMode.AbsoluteY : AddressingMode.Absolute)
            : (indexRegister == "X" ? AddressingMode.ZeroPageX :
               indexRegister == "Y" ? AddressingMode.ZeroPageY : AddressingMode.ZeroPage);

        return new OperandResult
        {
            Mode = mode,
            Value = val,
            IsUnresolved = !isRes,
            SymbolName = sym,
            ForcedZeroPage = forceZp,
            ForcedAbsolute = forceAbs,
            ForcedLong = forceLong
        };
    }

    /// <summary>
    /// Evaluate a mathematical expression with operator precedence and symbol lookup.
    /// </summary>
    private static (long Value, bool IsResolved, string? UnresolvedSymbol) EvaluateExpression(
        string expr, Func<string, long?> symbolLookup)
    {
        var parser = new ExpressionEvaluator(symbolLookup);
        var result = parser.Evaluate(expr);
        return (result.Value, result.IsResolved, result.UnresolvedSymbol);
    }

    /// <summary>Check if a mnemonic (or its dot-prefixed variant) is a directive.</summary>
    private static bool IsDirective(string mnemonic)
    {
        // Any ! name is a directive, whatever follows it.
        if (mnemonic.StartsWith('!')) return true;
        // The match ignores case, so ".org" and "ORG" are treated the same.
        var upper = mnemonic.ToUpperInvariant();
        return upper switch
        {
            "ORG" or ".ORG" or "PROCESSOR" or ".PROCESSOR" => true,
            "BYTE" or ".BYTE" or "DC" or ".DC" or "DB" or ".DB" => true,
            "WORD" or ".WORD" or "DW" or ".DW" => true,
            "LONG" or ".LONG" or "DL" or ".DL" => true,
            "DS" or ".DS" or "RES" or ".RES" => true,
            "EQU" or ".EQU" or "=" or "SET" or ".SET" => true,
            "CONST" or ".CONST" or "VAR" or ".VAR" or "LABEL" or ".LABEL" or "EVAL" or ".EVAL" => true,
            "INCLUDE" or ".INCLUDE" or "INCBIN" or ".INCBIN" or "BINARY" or ".BINARY" => true,
            "IF" or ".IF" or "ELSE" or ".ELSE" or "ENDIF" or ".ENDIF" => true,
            "IFDEF" or ".IFDEF" or "IFNDEF" or ".IFNDEF" => true,
            "MACRO" or ".MACRO" or "MAC" or "ENDM" or ".ENDM" => true,
            "REPEAT" or ".REPEAT" or "REPEND" or ".REPEND" => true,
            "SEG" or ".SEG" or "SEGMENT" or ".SEGMENT" => true,
            "CODE" or ".CODE" or "DATA" or ".DATA" or "BSS" or ".BSS" => true,
            "ALIGN" or ".ALIGN" or "SUBROUTINE" or ".SUBROUTINE" => true,
            "LIST" or ".LIST" or "NOLIST" or ".NOLIST" => true,
            "ERROR" or ".ERROR" or "ERR" or ".ERR" or "ECHO" or ".ECHO" => true,
            "SCREEN" or ".SCREEN" or "RSCREEN" or ".RSCREEN" or "PSCREEN" or ".PSCREEN" => true,
            "XTEXT" or ".XTEXT" or "XASCII" or ".XASCII" => true,
            "XSCREEN" or ".XSCREEN" or "XRSCREEN" or ".XRSCREEN" or "XPSCREEN" or ".XPSCREEN" => true,
            "BOUNCE" or ".BOUNCE" or "SYSLINE" or ".SYSLINE" => true,
            "FILL" or ".FILL" or "TEXT" or ".TEXT" => true,
            "PRINT" or ".PRINT" or "ASSERT" or ".ASSERT" => true,
            "CPU" or ".CPU" or "SCOPE" or ".SCOPE" or "ENDSCOPE" or ".ENDSCOPE" => true,
            "REPT" or ".REPT" => true,
            "DC.B" or ".DC.B" or "DC.W" or ".DC.W" or "DC.L" or ".DC.L" => true,
            "DFB" or "DFW" => true,
            "OPT" or ".OPT" or "NOOPT" or ".NOOPT" => true,
            "STRUCT" or ".STRUCT" or "ENDSTRUCT" or ".ENDSTRUCT" or "ENDS" or ".ENDS" => true,
            "CMAP" or ".CMAP" or "EXITM" or ".EXITM" or "ENDMACRO" => true,
            "EIF" or ".EIF" or "INCDIR" or ".INCDIR" or "APPEND" or ".APPEND" => true,
            "CYCLES" or ".CYCLES" or "ENDCYCLES" or ".ENDCYCLES" => true,
            "RASTERBUDGET" or ".RASTERBUDGET" => true,
            "SPRITEALIGN" or ".SPRITEALIGN" or "CHARSETALIGN" or ".CHARSETALIGN" => true,
            "BITMAPALIGN" or ".BITMAPALIGN" or "SCREENALIGN" or ".SCREENALIGN" => true,
            "SIDALIGN" or ".SIDALIGN" => true,
            "BREAK" or ".BREAK" or "WATCH" or ".WATCH" => true,
            "WATCHSTORE" or ".WATCHSTORE" or "WATCHLOAD" or ".WATCHLOAD" => true,
            "BANK" or ".BANK" => true,
            "FOR" or ".FOR" or "ENDFOR" or ".ENDFOR" or "NEXT" or ".NEXT" => true,
            _ => false,
        };
    }

    /// <summary>Check if a mnemonic is a known instruction (not a macro call).</summary>
    private static bool IsMnemonic(string mnemonic)
    {
        // Base 6502 instruction set
        var upper = mnemonic.ToUpperInvariant();
        // Only the base 6502 set is listed. Other mnemonics, such as 65C02 or 65816 ones, are not
        // recognised here, so a column-1 "STZ" would be taken as a label.
        return upper switch
        {
            "LDA" or "LDX" or "LDY" => true,
            "STA" or "STX" or "STY" => true,
            "TAX" or "TAY" or "TXA" or "TYA" or "TSX" or "TXS" => true,
            "PHA" or "PLA" or "PHP" or "PLP" => true,
            "ADC" or "SBC" => true,
            "INC" or "INX" or "INY" or "DEC" or "DEX" or "DEY" => true,
            "CMP" or "CPX" or "CPY" => true,
            "AND" or "ORA" or "EOR" => true,
            "ASL" or "LSR" or "ROL" or "ROR" => true,
            "BCC" or "BCS" or "BEQ" or "BMI" or "BNE" or "BPL" or "BVC" or "BVS" => true,
            "JMP" or "JSR" or "RTS" or "RTI" => true,
            "CLC" or "CLD" or "CLI" or "CLV" or "SEC" or "SED" or "SEI" => true,
            "BIT" or "BRK" or "NOP" => true,
            _ => false,
        };
    }
}
