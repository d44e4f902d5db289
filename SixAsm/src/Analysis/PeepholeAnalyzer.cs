/*
 * Scans an assembled listing for short instruction patterns that could be smaller or faster and
 * returns them as suggestions; it rewrites nothing. Each entry's first byte is decoded through an
 * OpcodeTable built from the instruction set. Each instruction is then paired with the next one
 * not cut off by a label. The pair goes through checks for illegal-opcode fusions, store-then-load
 * and repeated loads, back-and-forth transfers and repeated flag instructions, plus a look-ahead
 * of up to eight entries for a repeated immediate load. Every check appends to one shared list, so
 * a pair can yield several suggestions.
 */
using SixAsm.Core;
using SixAsm.Instructions;
using SixAsm.Parsing;

namespace SixAsm.Analysis;

public sealed class PeepholeAnalyzer
{
    /// <summary>
    /// Built once per analyzer from the constructor's instruction set; Decode yields null for any
    /// byte no instruction claims.
    /// </summary>
    private readonly OpcodeTable _opcodes;

    public PeepholeAnalyzer(IInstructionSet instructionSet)
    {
        _opcodes = new OpcodeTable(instructionSet);
    }

    /// <summary>
    /// Suggestions come out ordered by the first instruction's position, and within one pair in the
    /// order the checks are called.
    /// </summary>
    public List<OptSuggestion> Analyze(IReadOnlyList<ListingEntry> entries)
    {
        var suggestions = new List<OptSuggestion>();

        // Each slot holds the entry, its decoded first byte (null for byte-less entries or an
        // unclaimed opcode) and whether its line has a label; the later checks index this array
        // rather than the entries.
        var decoded = new (ListingEntry Entry, OpcodeInfo? Info, bool Labelled)[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            // Only the first byte is decoded; operand bytes are read later by SameOperand against
            // the decoded size. Whether the line defines a label is read once here too.
            decoded[i] = (entries[i], entries[i].Bytes.Length > 0 ? _opcodes.Decode(entries[i].Bytes[0]) : null,
                HasLabel(entries[i]));
        }

        for (int i = 0; i < decoded.Length; i++)
        {
            var (entry, info, _) = decoded[i];
            // Byte-less or undecodable entries start no pair.
            if (info == null) continue;

            // Pairs each instruction with the next decoded one, skipping byte-less entries such as
            // comments. A label, on its own line or on the second instruction, ends the pair:
            // code that branches to it does not come through the first instruction.
            int j = i + 1;
            while (j < decoded.Length && decoded[j].Info == null && !decoded[j].Labelled) j++;
            // The last instruction, or one followed only by byte-less lines, has no partner, and
            // the look-ahead check is skipped for it as well.
            if (j >= decoded.Length) continue;

            var (entry2, info2, labelled2) = decoded[j];
            // The while loop can also stop on a labelled byte-less line, so this rejects that case
            // as well as a labelled instruction.
            if (info2 == null || labelled2) continue;

            // For example, LDA #$05 twice in a row is reported by CheckRedundantLoadStore, while
            // CheckRedundantLoadWithGap sees the same pair and stops without a second report.
            CheckIllegalSubstitution(suggestions, entry, info, entry2, info2);
            CheckRedundantLoadStore(suggestions, entry, info, entry2, info2);
            CheckRedundantTransfer(suggestions, entry, info, entry2, info2);
            // Takes the whole array and the index because it looks past the paired instruction.
            CheckRedundantLoadWithGap(suggestions, decoded, i);
        }

        return suggestions;
    }

    /// <summary>
    /// Suggests fusing a load or read-modify-write with the following instruction into one
    /// undocumented opcode, when both share addressing mode and operand bytes and the mode is one
    /// the fused opcode supports. Bytes saved is the second entry's length and cycles saved its
    /// table cycle count, 0 when unknown. Example: LDA $10 then LDX $10, two bytes each, gives "LDA
    /// + LDX (zp) -&gt; LAX" with 2 bytes saved.
    /// </summary>
    private void CheckIllegalSubstitution(List<OptSuggestion> suggestions,
        ListingEntry e1, OpcodeInfo i1, ListingEntry e2, OpcodeInfo i2)
    {
        // This also rejects single-byte forms such as accumulator shifts, since SameOperand needs
        // a size above 1.
        if (!SameOperand(e1, i1, e2, i2)) return;

        // Both instructions share this mode once SameOperand has passed.
        AddressingMode mode = i1.Mode;
        string? illegal = null;
        int saved = 0;

        if (i1.Mnemonic == "LDA" && i2.Mnemonic == "LDX" && IsLaxCompatible(mode))
        {
            illegal = "LAX";
            saved = i2.Cycles ?? 0;
        }
        else if (i1.Mnemonic == "DEC" && i2.Mnemonic == "CMP" && IsDcpCompatible(mode))
        {
            illegal = "DCP";
            saved = i2.Cycles ?? 0;
        }
        else if (i1.Mnemonic == "INC" && i2.Mnemonic == "SBC" && IsDcpCompatible(mode))
        {
            // INC followed by SBC reuses the mode set of the DCP pair.
            illegal = "ISB";
            saved = i2.Cycles ?? 0;
        }
        else if (i1.Mnemonic == "ASL" && i2.Mnemonic == "ORA" && IsSloCompatible(mode))
        {
            illegal = "SLO";
            saved = i2.Cycles ?? 0;
        }
        else if (i1.Mnemonic == "LSR" && i2.Mnemonic == "EOR" && IsSloCompatible(mode))
        {
            illegal = "SRE";
            saved = i2.Cycles ?? 0;
        }
        else if (i1.Mnemonic == "ROL" && i2.Mnemonic == "AND" && IsSloCompatible(mode))
        {
            illegal = "RLA";
            saved = i2.Cycles ?? 0;
        }
        else if (i1.Mnemonic == "ROR" && i2.Mnemonic == "ADC" && IsSloCompatible(mode))
        {
            illegal = "RRA";
            saved = i2.Cycles ?? 0;
        }

        if (illegal != null)
        {
            // FormatMode gives the short mode text shown in the description, such as "zp,x".
            string modeStr = FormatMode(mode);
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1,
                Entry2 = e2,
                Description = $"{i1.Mnemonic} + {i2.Mnemonic} ({modeStr}) -> {illegal} (illegal opcode, saves {e2.Bytes.Length}B, {saved} cycles)",
                BytesSaved = e2.Bytes.Length,
                CyclesSaved = saved,
                Category = OptCategory.IllegalOpcode,
            });
        }
    }

    /// <summary>
    /// Reports two shapes: a store followed by a load of the same register from the same operand,
    /// where the load's bytes and cycles are counted as saved, and two loads of one register in a
    /// row, where the first load's bytes and cycles are counted.
    /// </summary>
    private static void CheckRedundantLoadStore(List<OptSuggestion> suggestions,
        ListingEntry e1, OpcodeInfo i1, ListingEntry e2, OpcodeInfo i2)
    {
        if (i1.Mnemonic == "STA" && i2.Mnemonic == "LDA" &&
            SameOperand(e1, i1, e2, i2))
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"STA then LDA same address — LDA is redundant (A already holds value, saves {e2.Bytes.Length}B, {i2.Cycles ?? 0} cycles)",
                BytesSaved = e2.Bytes.Length,
                CyclesSaved = i2.Cycles ?? 0,
                Category = OptCategory.RedundantLoad,
            });
        }

        if (i1.Mnemonic == "STX" && i2.Mnemonic == "LDX" &&
            SameOperand(e1, i1, e2, i2))
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"STX then LDX same address — LDX is redundant (X already holds value, saves {e2.Bytes.Length}B, {i2.Cycles ?? 0} cycles)",
                BytesSaved = e2.Bytes.Length,
                CyclesSaved = i2.Cycles ?? 0,
                Category = OptCategory.RedundantLoad,
            });
        }

        if (i1.Mnemonic == "STY" && i2.Mnemonic == "LDY" &&
            SameOperand(e1, i1, e2, i2))
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"STY then LDY same address — LDY is redundant (Y already holds value, saves {e2.Bytes.Length}B, {i2.Cycles ?? 0} cycles)",
                BytesSaved = e2.Bytes.Length,
                CyclesSaved = i2.Cycles ?? 0,
                Category = OptCategory.RedundantLoad,
            });
        }

        // No operand comparison here: LDA #1 followed by LDA $2000 matches too, whatever the
        // addressing modes.
        if (i1.Mnemonic == "LDA" && i2.Mnemonic == "LDA")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"LDA immediately followed by LDA — first load is dead code (saves {e1.Bytes.Length}B, {i1.Cycles ?? 0} cycles)",
                BytesSaved = e1.Bytes.Length,
                CyclesSaved = i1.Cycles ?? 0,
                Category = OptCategory.RedundantLoad,
            });
        }

        if (i1.Mnemonic == "LDX" && i2.Mnemonic == "LDX")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"LDX immediately followed by LDX — first load is dead code (saves {e1.Bytes.Length}B, {i1.Cycles ?? 0} cycles)",
                BytesSaved = e1.Bytes.Length,
                CyclesSaved = i1.Cycles ?? 0,
                Category = OptCategory.RedundantLoad,
            });
        }

        if (i1.Mnemonic == "LDY" && i2.Mnemonic == "LDY")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"LDY immediately followed by LDY — first load is dead code (saves {e1.Bytes.Length}B, {i1.Cycles ?? 0} cycles)",
                BytesSaved = e1.Bytes.Length,
                CyclesSaved = i1.Cycles ?? 0,
                Category = OptCategory.RedundantLoad,
            });
        }
    }

    /// <summary>
    /// Transfer pairs and repeated flag instructions are priced at a fixed 1 byte and 2 cycles
    /// rather than read from the opcode table.
    /// </summary>
    private static void CheckRedundantTransfer(List<OptSuggestion> suggestions,
        ListingEntry e1, OpcodeInfo i1, ListingEntry e2, OpcodeInfo i2)
    {
        if (i1.Mnemonic == "TAX" && i2.Mnemonic == "TXA")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = "TAX then TXA — second transfer is redundant unless flags needed (saves 1B, 2 cycles)",
                BytesSaved = 1, CyclesSaved = 2,
                Category = OptCategory.RedundantTransfer,
            });
        }

        if (i1.Mnemonic == "TXA" && i2.Mnemonic == "TAX")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = "TXA then TAX — second transfer is redundant unless flags needed (saves 1B, 2 cycles)",
                BytesSaved = 1, CyclesSaved = 2,
                Category = OptCategory.RedundantTransfer,
            });
        }

        if (i1.Mnemonic == "TAY" && i2.Mnemonic == "TYA")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = "TAY then TYA — second transfer is redundant unless flags needed (saves 1B, 2 cycles)",
                BytesSaved = 1, CyclesSaved = 2,
                Category = OptCategory.RedundantTransfer,
            });
        }

        if (i1.Mnemonic == "TYA" && i2.Mnemonic == "TAY")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = "TYA then TAY — second transfer is redundant unless flags needed (saves 1B, 2 cycles)",
                BytesSaved = 1, CyclesSaved = 2,
                Category = OptCategory.RedundantTransfer,
            });
        }

        // Matches only when both mnemonics are equal and among the seven flag instructions listed.
        if (i1.Mnemonic == i2.Mnemonic && i1.Mnemonic is "CLC" or "SEC" or "CLI" or "SEI" or "CLD" or "SED" or "CLV")
        {
            suggestions.Add(new OptSuggestion
            {
                Entry1 = e1, Entry2 = e2,
                Description = $"Duplicate {i1.Mnemonic} — second is redundant (saves 1B, 2 cycles)",
                BytesSaved = 1, CyclesSaved = 2,
                Category = OptCategory.RedundantTransfer,
            });
        }
    }

    /// <summary>
    /// Looks for an immediate LDA, LDX or LDY repeated with the same byte while the register stays
    /// untouched. It scans at most eight entries after the first, byte-less lines included, and
    /// stops at a label, jump, call, return, break, conditional branch, or the first instruction
    /// that changes that register; a suggestion is made only if that instruction is the same
    /// immediate load with the same byte. Example: LDA #$05, STA $D020, LDA #$05: STA leaves A
    /// alone, so the third line matches.
    /// </summary>
    private void CheckRedundantLoadWithGap(List<OptSuggestion> suggestions,
        (ListingEntry Entry, OpcodeInfo? Info, bool Labelled)[] decoded, int firstIdx)
    {
        var (e1, i1, _) = decoded[firstIdx];
        // Analyze only passes indices whose Info is non-null, which the null-forgiving operator
        // relies on.
        if (i1!.Mode != AddressingMode.Immediate8) return;

        char reg = i1.Mnemonic switch
        {
            "LDA" => 'A',
            "LDX" => 'X',
            "LDY" => 'Y',
            _ => '\0'
        };
        // Other mnemonics in immediate mode are not tracked.
        if (reg == '\0') return;

        // The scan ends at whichever comes first, the end of the listing or firstIdx + 8.
        for (int j = firstIdx + 1; j < decoded.Length && j <= firstIdx + 8; j++)
        {
            var (_, i2, labelled) = decoded[j];
            // A label ends the scan as a branch does: code that jumps to it may not hold the value.
            if (labelled) break;
            // Byte-less lines are skipped but still use up one of the eight slots.
            if (i2 == null) continue;

            if (i2.Mnemonic is "JMP" or "JSR" or "RTS" or "RTI" or "BRK" or "BCC" or "BCS"
                or "BEQ" or "BNE" or "BMI" or "BPL" or "BVC" or "BVS") break;

            // Instructions that leave the register alone, such as stores, compares or loads of
            // other registers, let the scan go on.
            if (ModifiesRegister(i2, reg))
            {
                var (e2, _, _) = decoded[j];
                // SameOperand has already checked that e1 holds at least Size bytes with Size
                // above 1, so e1.Bytes[1] in the description exists.
                if (i2.Mnemonic == i1.Mnemonic && i2.Mode == AddressingMode.Immediate8 &&
                    SameOperand(e1, i1, e2, i2))
                {
                    // A duplicate with no instruction between, byte-less lines aside, is left to
                    // CheckRedundantLoadStore, which already reports it, so this avoids a second
                    // report for the same pair.
                    if (Array.FindIndex(decoded, firstIdx + 1, d => d.Info != null) == j) break;

                    // Bytes saved here is the second load's table size, not its listing length as
                    // in the adjacent-pair checks.
                    suggestions.Add(new OptSuggestion
                    {
                        Entry1 = e1, Entry2 = e2,
                        Description = $"{i1.Mnemonic} #${e1.Bytes[1]:X2} repeated — register unchanged since line {e1.LineNumber} (saves {i2.Size}B, {i2.Cycles ?? 0} cycles)",
                        BytesSaved = i2.Size, CyclesSaved = i2.Cycles ?? 0,
                        Category = OptCategory.RedundantLoad,
                    });
                }

                // Any change to the register ends the scan, matching or not: once another value is
                // loaded, a later load is no longer redundant.
                break;
            }
        }
    }

    /// <summary>
    /// True when the entry's source line defines a label, read as the assembler's line parser
    /// reads it.
    /// </summary>
    private static bool HasLabel(ListingEntry entry) =>
        new LineParser(Lexer.TokenizeLine(entry.SourceText), new ErrorReporter()).Parse().HasLabel;

    /// <summary>
    /// Accepts ZeroPageY and AbsoluteY but none of the X-indexed modes.
    /// </summary>
    private static bool IsLaxCompatible(AddressingMode mode) =>
        mode is AddressingMode.ZeroPage or AddressingMode.ZeroPageY
             or AddressingMode.Absolute or AddressingMode.AbsoluteY
             or AddressingMode.IndirectX or AddressingMode.IndirectY;

    /// <summary>
    /// Shared by the DEC/CMP and INC/SBC pairs.
    /// </summary>
    private static bool IsDcpCompatible(AddressingMode mode) =>
        mode is AddressingMode.ZeroPage or AddressingMode.ZeroPageX
             or AddressingMode.Absolute or AddressingMode.AbsoluteX or AddressingMode.AbsoluteY
             or AddressingMode.IndirectX or AddressingMode.IndirectY;

    /// <summary>
    /// Shared by the four shift-or-rotate pairs; its set equals IsDcpCompatible's.
    /// </summary>
    private static bool IsSloCompatible(AddressingMode mode) =>
        mode is AddressingMode.ZeroPage or AddressingMode.ZeroPageX
             or AddressingMode.Absolute or AddressingMode.AbsoluteX or AddressingMode.AbsoluteY
             or AddressingMode.IndirectX or AddressingMode.IndirectY;

    /// <summary>
    /// True when both instructions use the same addressing mode and the same operand bytes, those
    /// at indices 1 through Size-1 of each entry.
    /// </summary>
    private static bool SameOperand(ListingEntry e1, OpcodeInfo i1, ListingEntry e2, OpcodeInfo i2)
    {
        if (i1.Mode != i2.Mode) return false;
        // Single-byte instructions have no operand to compare, so they never match.
        if (i1.Size <= 1 || i2.Size <= 1) return false;
        // Guards the slices below against entries shorter than their decoded size.
        if (e1.Bytes.Length < i1.Size || e2.Bytes.Length < i2.Size) return false;

        // If the two sizes differ, the spans differ in length and SequenceEqual returns false.
        var operand1 = e1.Bytes.AsSpan(1, i1.Size - 1);
        var operand2 = e2.Bytes.AsSpan(1, i2.Size - 1);

        return operand1.SequenceEqual(operand2);
    }

    /// <summary>
    /// Decides by mnemonic alone, so every addressing mode of a listed instruction counts; a
    /// register other than A, X or Y is never reported as modified.
    /// </summary>
    private static bool ModifiesRegister(OpcodeInfo info, char reg) => reg switch
    {
        'A' => info.Mnemonic is "LDA" or "PLA" or "TXA" or "TYA" or "ADC" or "SBC"
                                or "AND" or "ORA" or "EOR" or "ASL" or "LSR"
                                or "ROL" or "ROR" or "LAX" or "LXA" or "ALR"
                                or "ASR" or "ARR" or "ANC" or "ANC2" or "ANE" or "XAA"
                                or "SLO" or "RLA" or "SRE" or "RRA" or "ISB" or "ISC" or "LAS",
        'X' => info.Mnemonic is "LDX" or "TAX" or "LAX" or "LAS" or "TSX"
                                or "INX" or "DEX" or "LXA" or "AXS" or "SBX",
        'Y' => info.Mnemonic is "LDY" or "TAY" or "INY" or "DEY",
        _ => false,
    };

    /// <summary>
    /// Text used inside illegal-substitution descriptions; modes not listed fall back to the
    /// lowercased enum name.
    /// </summary>
    private static string FormatMode(AddressingMode mode) => mode switch
    {
        AddressingMode.Immediate8 => "imm",
        AddressingMode.ZeroPage => "zp",
        AddressingMode.ZeroPageX => "zp,x",
        AddressingMode.ZeroPageY => "zp,y",
        AddressingMode.Absolute => "abs",
        AddressingMode.AbsoluteX => "abs,x",
        AddressingMode.AbsoluteY => "abs,y",
        AddressingMode.IndirectX => "(zp,x)",
        AddressingMode.IndirectY => "(zp),y",
        AddressingMode.Indirect => "(abs)",
        _ => mode.ToString().ToLower(),
    };
}

/// <summary>
/// One finding: Entry1 and Entry2 are the two listing entries in program order, while the saved
/// bytes and cycles refer to whichever of them the check proposes dropping.
/// </summary>
public sealed class OptSuggestion
{
    /// <summary>
    /// Each suggestion the analyzer builds sets both entries.
    /// </summary>
    public ListingEntry Entry1 { get; init; } = default!;
    public ListingEntry Entry2 { get; init; } = default!;
    public string Description { get; init; } = "";
    public int BytesSaved { get; init; }
    public int CyclesSaved { get; init; }
    public OptCategory Category { get; init; }
}
