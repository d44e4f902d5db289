/*
 * Builds the Commodore 64 platform description once, lazily, as a singleton. The private
 * constructor runs each Define step in turn, and each step registers named addresses or values
 * through the base class's AddConstant, plus memory regions through AddMemoryRegion. The constants
 * cover zero-page variables, VIC-II, SID and CIA registers, Kernal entry points, BASIC and screen
 * addresses, color indices and a few opcode bytes. The base dictionary ignores case and overwrites
 * on a repeated key, so a later AddConstant with the same name replaces an earlier one. Call order
 * therefore matters only for repeated names.
 */
using System;
using System.Collections.Generic;

namespace SixAsm.Platforms;

/// <summary>Commodore 64 platform with MOS 6510 CPU.</summary>
public sealed class C64Platform : PlatformBase
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the factory at most once, even when threads race on
    /// the first access to Instance.
    /// </summary>
    private static readonly Lazy<C64Platform> _instance = new(() => new C64Platform());
    public static C64Platform Instance => _instance.Value;

    /// <summary>
    /// Overrides the base default of $0800.
    /// </summary>
    public override int DefaultOrigin => 0x0801; // $0801 — BASIC start

    private C64Platform()
    {
        DefineMemoryMap();
        DefineZeroPage();
        DefineVIC();
        DefineSID();
        DefineCIA();
        DefineKernal();
        DefineBasic();
        DefineColors();
    }

    /// <summary>
    /// Bounds are inclusive, so Zero Page ends at $00FF and Stack starts at $0100. Ranges such as
    /// $0200–$07FF and $A000–$CFFF are not covered by any region.
    /// </summary>
    private void DefineMemoryMap()
    {
        AddMemoryRegion(new MemoryRegion { Name = "Zero Page", StartAddress = 0x0000, EndAddress = 0x00FF, Type = MemoryType.ZeroPage, Description = "Zero page RAM with system variables" });
        AddMemoryRegion(new MemoryRegion { Name = "Stack", StartAddress = 0x0100, EndAddress = 0x01FF, Type = MemoryType.RAM, Description = "CPU stack" });
        AddMemoryRegion(new MemoryRegion { Name = "BASIC Area", StartAddress = 0x0800, EndAddress = 0x9FFF, Type = MemoryType.RAM, Description = "BASIC program area" });
        AddMemoryRegion(new MemoryRegion { Name = "VIC-II", StartAddress = 0xD000, EndAddress = 0xD3FF, Type = MemoryType.IO, Description = "Video Interface Controller II" });
        AddMemoryRegion(new MemoryRegion { Name = "SID", StartAddress = 0xD400, EndAddress = 0xD7FF, Type = MemoryType.SoundRegisters, Description = "Sound Interface Device" });
        AddMemoryRegion(new MemoryRegion { Name = "Color RAM", StartAddress = 0xD800, EndAddress = 0xDBFF, Type = MemoryType.VideoRAM, Description = "Color memory (4-bit nybbles)" });
        AddMemoryRegion(new MemoryRegion { Name = "CIA1", StartAddress = 0xDC00, EndAddress = 0xDCFF, Type = MemoryType.IO, Description = "Complex Interface Adapter 1 (keyboard/joystick)" });
        AddMemoryRegion(new MemoryRegion { Name = "CIA2", StartAddress = 0xDD00, EndAddress = 0xDDFF, Type = MemoryType.IO, Description = "Complex Interface Adapter 2 (serial/VIC bank)" });
        AddMemoryRegion(new MemoryRegion { Name = "Kernal ROM", StartAddress = 0xE000, EndAddress = 0xFFFF, Type = MemoryType.ROM, Description = "Kernal ROM" });
    }

    /// <summary>
    /// Every value here is below $100, so these names resolve to zero-page addresses.
    /// </summary>
    private void DefineZeroPage()
    {
        // 6510 CPU ports
        AddConstant("D6510", 0x00);
        AddConstant("R6510", 0x01);

        // System variables (aliased to allow access by name)
        AddConstant("TXTTAB", 0x2B);
        AddConstant("VARTAB", 0x2D);
        AddConstant("ARYTAB", 0x2F);
        AddConstant("STREND", 0x31);
        AddConstant("FRETOP", 0x33);
        AddConstant("MEMSIZ", 0x37);
        AddConstant("CURLIN", 0x39);
        AddConstant("TXTPTR", 0x7A);
        AddConstant("FAC", 0x61);
        AddConstant("FACSGN", 0x66);
        AddConstant("ARG", 0x69);
        AddConstant("PNTR", 0xD3);
        AddConstant("LNMX", 0xD5);
        AddConstant("TBLX", 0xD6);
        AddConstant("TIME", 0xA0);
        // TIME and TIMEH share $A0: TIME names the start of the three-byte field TIMEH, TIMEM,
        // TIMEL at $A0–$A2.
        AddConstant("TIMEH", 0xA0);
        AddConstant("TIMEM", 0xA1);
        AddConstant("TIMEL", 0xA2);
    }

    private void DefineVIC()
    {
        AddConstant("VIC", 0xD000);

        // Sprite positions: SPnX = $D000+n*2, SPnY = $D000+n*2+1
        for (int i = 0; i < 8; i++)
        {
            // Each sprite takes two consecutive bytes; for example, i = 3 gives SP3X = $D006 and
            // SP3Y = $D007. The loop fills $D000–$D00F, which is why MSIGX follows at $D010.
            AddConstant($"SP{i}X", 0xD000 + i * 2);
            AddConstant($"SP{i}Y", 0xD000 + i * 2 + 1);
        }

        AddConstant("MSIGX", 0xD010);
        AddConstant("SCROLY", 0xD011);
        // CR1 is a second name for SCROLY; both resolve to $D011.
        AddConstant("CR1", 0xD011);
        AddConstant("RASTER", 0xD012);
        AddConstant("LPENX", 0xD013);
        AddConstant("LPENY", 0xD014);
        AddConstant("SPENA", 0xD015);
        AddConstant("SCROLX", 0xD016);
        // CR2 aliases SCROLX at $D016 in the same way.
        AddConstant("CR2", 0xD016);
        AddConstant("YXPAND", 0xD017);
        AddConstant("VMCSB", 0xD018);
        AddConstant("VICIRQ", 0xD019);
        AddConstant("IRQMSK", 0xD01A);
        // Both spellings resolve to $D01A.
        AddConstant("IRQMASK", 0xD01A);
        AddConstant("SPBGPR", 0xD01B);
        AddConstant("SPMC", 0xD01C);
        AddConstant("XXPAND", 0xD01D);
        AddConstant("SPSPCL", 0xD01E);
        AddConstant("SPBGCL", 0xD01F);
        AddConstant("EXTCOL", 0xD020);
        AddConstant("BGCOL0", 0xD021);
        AddConstant("BGCOL1", 0xD022);
        AddConstant("BGCOL2", 0xD023);
        AddConstant("BGCOL3", 0xD024);
        AddConstant("SPMC0", 0xD025);
        AddConstant("SPMC1", 0xD026);
        // One color register per sprite: i = 0 gives SP0COL = $D027, and i = 7 gives SP7COL =
        // $D02E.
        for (int i = 0; i < 8; i++)
            AddConstant($"SP{i}COL", 0xD027 + i);

        // Short aliases
        AddConstant("BORDER", 0xD020);
        AddConstant("BGCOLOR", 0xD021);
    }

    private void DefineSID()
    {
        // SID and FRELO1 both equal $D400, so the chip base doubles as voice 1's first register.
        AddConstant("SID", 0xD400);
        // Voice, filter and volume registers
        AddConstant("FRELO1", 0xD400);
        AddConstant("FREHI1", 0xD401);
        AddConstant("PWLO1", 0xD402);
        AddConstant("PWHI1", 0xD403);
        AddConstant("VCREG1", 0xD404);
        AddConstant("ATDCY1", 0xD405);
        AddConstant("SUREL1", 0xD406);
        // Each voice takes seven registers, so voice n starts at $D400 + (n−1)×7: voice 2 at $D407
        // and voice 3 at $D40E.
        AddConstant("FRELO2", 0xD407);
        AddConstant("FREHI2", 0xD408);
        AddConstant("PWLO2", 0xD409);
        AddConstant("PWHI2", 0xD40A);
        AddConstant("VCREG2", 0xD40B);
        AddConstant("ATDCY2", 0xD40C);
        AddConstant("SUREL2", 0xD40D);
        AddConstant("FRELO3", 0xD40E);
        AddConstant("FREHI3", 0xD40F);
        AddConstant("PWLO3", 0xD410);
        AddConstant("PWHI3", 0xD411);
        AddConstant("VCREG3", 0xD412);
        AddConstant("ATDCY3", 0xD413);
        AddConstant("SUREL3", 0xD414);
        // After the three voices, the filter, volume and read-back registers run from $D415 to
        // $D41C.
        AddConstant("CUTLO", 0xD415);
        AddConstant("CUTHI", 0xD416);
        AddConstant("RESON", 0xD417);
        AddConstant("SIGVOL", 0xD418);
        AddConstant("POTX", 0xD419);
        AddConstant("POTY", 0xD41A);
        AddConstant("RANDOM", 0xD41B);
        AddConstant("ENV3", 0xD41C);
    }

    private void DefineCIA()
    {
        AddConstant("CIA1", 0xDC00);
        AddConstant("CIAPRA", 0xDC00);
        AddConstant("CIAPRB", 0xDC01);
        AddConstant("CIDDRA", 0xDC02);
        AddConstant("CIDDRB", 0xDC03);
        AddConstant("TIMALO", 0xDC04);
        AddConstant("TIMAHI", 0xDC05);
        AddConstant("TIMBLO", 0xDC06);
        AddConstant("TIMBHI", 0xDC07);
        AddConstant("TODTEN", 0xDC08);
        AddConstant("TODSEC", 0xDC09);
        AddConstant("TODMIN", 0xDC0A);
        AddConstant("TODHRS", 0xDC0B);
        AddConstant("CIASDR", 0xDC0C);
        AddConstant("CIAICR", 0xDC0D);
        // An alias for CIAICR at $DC0D.
        AddConstant("CIA1ICR", 0xDC0D);
        AddConstant("CIACRA", 0xDC0E);
        AddConstant("CIACRB", 0xDC0F);

        // CIA2 repeats CIA1's register layout $100 higher; for example, TIMALO $DC04 pairs with
        // TI2ALO $DD04.
        AddConstant("CIA2", 0xDD00);
        AddConstant("CI2PRA", 0xDD00);
        AddConstant("CI2PRB", 0xDD01);
        AddConstant("C2DDRA", 0xDD02);
        AddConstant("C2DDRB", 0xDD03);
        AddConstant("TI2ALO", 0xDD04);
        AddConstant("TI2AHI", 0xDD05);
        AddConstant("TI2BLO", 0xDD06);
        AddConstant("TI2BHI", 0xDD07);
        AddConstant("TO2TEN", 0xDD08);
        AddConstant("TO2SEC", 0xDD09);
        AddConstant("TO2MIN", 0xDD0A);
        AddConstant("TO2HRS", 0xDD0B);
        AddConstant("CI2SDR", 0xDD0C);
        AddConstant("CI2ICR", 0xDD0D);
        AddConstant("CI2CRA", 0xDD0E);
        AddConstant("CI2CRB", 0xDD0F);
    }

    /// <summary>
    /// The Kernal entries are spaced three bytes apart, running from $FF81 to $FFF3.
    /// </summary>
    private void DefineKernal()
    {
        AddConstant("CINT", 0xFF81);
        AddConstant("IOINIT", 0xFF84);
        AddConstant("RAMTAS", 0xFF87);
        AddConstant("RESTOR", 0xFF8A);
        AddConstant("VECTOR", 0xFF8D);
        AddConstant("SETMSG", 0xFF90);
        AddConstant("SECOND", 0xFF93);
        AddConstant("TKSA", 0xFF96);
        AddConstant("MEMTOP", 0xFF99);
        AddConstant("MEMBOT", 0xFF9C);
        AddConstant("SCNKEY", 0xFF9F);
        AddConstant("SETTMO", 0xFFA2);
        AddConstant("ACPTR", 0xFFA5);
        AddConstant("CIOUT", 0xFFA8);
        AddConstant("UNTLK", 0xFFAB);
        AddConstant("UNLSN", 0xFFAE);
        AddConstant("LISTEN", 0xFFB1);
        AddConstant("TALK", 0xFFB4);
        AddConstant("READST", 0xFFB7);
        AddConstant("SETLFS", 0xFFBA);
        AddConstant("SETNAM", 0xFFBD);
        AddConstant("OPEN", 0xFFC0);
        AddConstant("CLOSE", 0xFFC3);
        AddConstant("CHKIN", 0xFFC6);
        AddConstant("CHKOUT", 0xFFC9);
        AddConstant("CLRCHN", 0xFFCC);
        AddConstant("CHRIN", 0xFFCF);
        AddConstant("CHROUT", 0xFFD2);
        AddConstant("LOAD", 0xFFD5);
        AddConstant("SAVE", 0xFFD8);
        AddConstant("SETTIM", 0xFFDB);
        AddConstant("RDTIM", 0xFFDE);
        AddConstant("STOP", 0xFFE1);
        AddConstant("GETIN", 0xFFE4);
        AddConstant("CLALL", 0xFFE7);
        AddConstant("UDTIM", 0xFFEA);
        AddConstant("SCRNSZ", 0xFFED);
        AddConstant("PLOT", 0xFFF0);
        AddConstant("IOBASE", 0xFFF3);

        // RAM vectors
        AddConstant("CINV", 0x0314);
        // IRQVEC aliases CINV. These vectors are two bytes each, hence the step of 2 from $0314 to
        // $0318.
        AddConstant("IRQVEC", 0x0314);
        AddConstant("CBINV", 0x0316);
        AddConstant("NMINV", 0x0318);
    }

    /// <summary>
    /// COLRAM matches the start of the Color RAM region ($D800), and CHARSET shares $D000 with the
    /// VIC constant.
    /// </summary>
    private void DefineBasic()
    {
        AddConstant("BASIC", 0xA000);
        AddConstant("COLDSTART", 0xA000);
        AddConstant("BASIC_WARMSTART", 0xA002);
        AddConstant("SCREEN", 0x0400);
        AddConstant("COLRAM", 0xD800);
        AddConstant("CHARSET", 0xD000);
    }

    /// <summary>
    /// Indices run 0–15, so each fits the 4-bit nybbles of Color RAM.
    /// </summary>
    private void DefineColors()
    {
        AddConstant("BLACK", 0);
        AddConstant("WHITE", 1);
        AddConstant("RED", 2);
        AddConstant("CYAN", 3);
        AddConstant("PURPLE", 4);
        AddConstant("GREEN", 5);
        AddConstant("BLUE", 6);
        AddConstant("YELLOW", 7);
        AddConstant("ORANGE", 8);
        AddConstant("BROWN", 9);
        AddConstant("LIGHTRED", 10);
        AddConstant("DARKGREY", 11);
        AddConstant("GREY", 12);
        AddConstant("LIGHTGREEN", 13);
        AddConstant("LIGHTBLUE", 14);
        AddConstant("LIGHTGREY", 15);

        // 6510 opcode constants
        AddConstant("BRK", 0x00);
        // These are raw opcode byte values, so some repeat color values; for example, BRK and
        // BLACK are both 0.
        AddConstant("JSR", 0x20);
        AddConstant("RTI", 0x40);
        AddConstant("RTS", 0x60);
        AddConstant("JMP_ABS", 0x4C);
        AddConstant("JMP_IND", 0x6C);
        AddConstant("BIT_ZP", 0x24);
        AddConstant("BIT_ABS", 0x2C);
        AddConstant("NOP", 0xEA);

        // Color aliases
        AddConstant("LIGHT_RED", 10);
        AddConstant("DARK_GREY", 11);
        AddConstant("DARK_GRAY", 11);
        AddConstant("DARKGRAY", 11);
        AddConstant("GRAY", 12);
        AddConstant("LIGHT_GREEN", 13);
        AddConstant("LIGHT_BLUE", 14);
        AddConstant("LIGHT_GREY", 15);
        AddConstant("LIGHT_GRAY", 15);
        AddConstant("LIGHTGRAY", 15);
    }
}
