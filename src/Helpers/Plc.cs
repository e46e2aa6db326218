/*
 * Translates between a PLC's word registers and two .NET record structs, SensorStates and
 * ActuatorStates. Each read or write first calls EnsureRunning, which throws with the PLC's error
 * code unless the PLC is in RUN or RUN_F mode. ReadInputs then fetches seven words from RW010 and
 * ReadOutputs seven from RW000, and both unpack the bit fields with the small Int*To* decoders.
 * WriteOutputs packs an ActuatorStates back into the same output layout and overwrites all seven
 * words at once, so ReadOutputs and WriteOutputs must keep matching bit positions.
 */
using System.IO.Ports;

namespace CalveRio.Helpers;

public class SelrafenPlc : IDisposable {
    /// <summary>
    /// Owned by this object: built in the constructor from the port name and parity, and released
    /// in Dispose.
    /// </summary>
    protected readonly T1 Plc;
    public SelrafenPlc(string portName, Parity parity = Parity.Odd) {
        Plc = new(portName, parity);
    }
    public void Dispose() {
        Plc.Dispose();
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Bits are tested in priority order, so the highest-ranked set bit wins. With bigEndian, 0x4
    /// means Full, 0x2 Half and 0x1 Filled; otherwise 0x1 and 0x4 swap roles. Example: n = 0b011
    /// with bigEndian false has 0x1 set and gives Full, although 0x2 is also set. Empty comes only
    /// from n == 0, and Invalid only from a nonzero value with none of the low three bits set, such
    /// as 8.
    /// </summary>
    protected static FillState Int3ToFillState(int n, bool bigEndian = true) {
        if (bigEndian && (n & 0x4) != 0 ||
            !bigEndian && (n & 0x1) != 0) return FillState.Full;
        if (bigEndian && (n & 0x2) != 0 ||
            !bigEndian && (n & 0x2) != 0) return FillState.Half;
        if (bigEndian && (n & 0x1) != 0 ||
            !bigEndian && (n & 0x4) != 0) return FillState.Filled;
        if (n == 0) return FillState.Empty;
        return FillState.Invalid;
    }
    /// <summary>
    /// Same priority scheme over two bits. With bigEndian, 0x2 means Full and 0x1 Filled; otherwise
    /// the two swap. Example: n = 3 gives Full in both orders. A nonzero value with neither bit
    /// set, such as 4, gives Invalid.
    /// </summary>
    protected static FillState Int2ToFillState(int n, bool bigEndian = true) {
        if (bigEndian && (n & 0x2) != 0 ||
            !bigEndian && (n & 0x1) != 0) return FillState.Full;
        if (bigEndian && (n & 0x1) != 0 ||
            !bigEndian && (n & 0x2) != 0) return FillState.Filled;
        if (n == 0) return FillState.Empty;
        return FillState.Invalid;
    }
    /// <summary>
    /// A single bit cannot tell empty from unknown, so 0 maps to Unknown rather than Empty.
    /// </summary>
    protected static FillState Int1ToFillState(int n) {
        return n switch {
            1 => FillState.Full,
            0 => FillState.Unknown,
            _ => FillState.Invalid,
        };
    }
    /// <summary>
    /// inverse swaps the meaning of codes 1 and 2. Code 3 (both bits set) gives Invalid.
    /// </summary>
    protected static MotorState Int2ToPumpState(int n, bool inverse) {
        return n switch {
            0 => MotorState.Halt,
            1 => inverse ? MotorState.Backward : MotorState.Forward,
            2 => inverse ? MotorState.Forward : MotorState.Backward,
            _ => MotorState.Invalid,
        };
    }
    /// <summary>
    /// Has no Invalid case: every value other than 1 reads as Halt.
    /// </summary>
    protected static MotorState Int1ToPumpState(int n) {
        return n switch {
            1 => MotorState.Forward,
            _ => MotorState.Halt,
        };
    }
    /// <summary>
    /// Only RUN and RUN_F pass. In any other mode the PLC's error status is read and thrown,
    /// formatted to four digits, so error 7 appears as "(0007)".
    /// </summary>
    public async Task EnsureRunning() {
        T1.Status st = await Plc.StatusRead();
        if (st.Mode is not (T1.Mode.RUN or T1.Mode.RUN_F)) {
            T1Error err = await Plc.ErrorStatusRead();
            throw new T1Exception($"Interner Fehler: {err} ({(int)err:0000})");
        }
    }
    protected async Task<(ushort, ushort, ushort, ushort, ushort, ushort, ushort)> ReadInputRegisters() {
        // Reads seven consecutive words, RW010 through RW016, which ReadInputs unpacks in this
        // order.
        ushort[]? regs = await Plc.DataRead("RW010", 7);
        return (regs[0], regs[1], regs[2], regs[3], regs[4], regs[5], regs[6]);
    }
    /// <summary> Liest Sensorwerte (Druck, Füllstand etc) aus und konvertiert sie in .NET-Objekte. Somit können sie 1:1 mit den Quellen in der PLC-Software nachvollzogen werden. Läuft die PLC nicht/ist das Pharmasys noch am Hochfahren, wird eine <see cref="T1Exception"/> erzeugt. </summary>
    public async Task<SensorStates> ReadInputs() {
        await EnsureRunning();
        (ushort RW010, ushort RW011, ushort RW012, ushort RW013, ushort RW014, ushort RW015, ushort RW016) = await ReadInputRegisters();
        // Joins RW010 to RW013 into one 64-bit value, with RW010 in bits 0–15 and RW013 in bits
        // 48–63.
        long pressureSensors = RW010 | ((long)RW011) << 16 | ((long)RW012) << 32 | ((long)RW013) << 48;
        // Keeps bits 0–56 and moves bits 57–58 up to 58–59. Bit 57 is therefore always clear and
        // bits 60–63 are dropped. Example: RW013 = 0x0200 sets bit 57, which becomes bit 58, so
        // GetDS(59) is true and GetDS(58) is false.
        pressureSensors = (pressureSensors & 0x1ffffffffffffff) | ((pressureSensors & 0x600000000000000) << 1);
        // RW014 holds two three-bit levels, bits 0–2 and bits 3–5, both decoded with the
        // little-endian bit order.
        FillState fillingLevel1 = Int3ToFillState(RW014 & 0x7, false);
        FillState fillingLevel2 = Int3ToFillState((RW014 >> 3) & 0x7, false);
        // Inverted bit: clearance is reported when the bit is 0.
        bool clearancePress1 = ((RW014 >> 6) & 0x1) == 0;
        bool clearancePress2 = ((RW014 >> 7) & 0x1) == 0;
        // Two-bit code from bits 8–9. At construction it is remapped to 3 → -1, 1 → 2, 2 → 1 and 0
        // → 0.
        int troughSelector = (RW014 >> 8) & 0x3;
        // Scales by 1/32 and adds 25: raw 0 gives 25.0, raw 320 gives 35.0, and raw 65535 gives
        // about 2072.97.
        double gradationOe = RW015 * 0.03125 + 25.0;
        // Each tank has a two-bit slot, but only its upper bit (bits 1, 3, 5, 7, 9) is used.
        // Example: slot 0b10 gives Full, and slot 0b01 gives Unknown.
        FillState fillingLevelTank1 = Int1ToFillState((RW016 & 0x3) >> 1);
        FillState fillingLevelTank2 = Int1ToFillState(((RW016 >> 2) & 0x3) >> 1);
        FillState fillingLevelTank3 = Int1ToFillState(((RW016 >> 4) & 0x3) >> 1);
        FillState fillingLevelTank4 = Int1ToFillState(((RW016 >> 6) & 0x3) >> 1);
        FillState fillingLevelTank5 = Int1ToFillState(((RW016 >> 8) & 0x3) >> 1);
        // Pt3 to Pt6 are single bits 10–13. Bit 14 is not read.
        FillState fillingLevelPt3 = Int1ToFillState((RW016 >> 10) & 0x1);
        FillState fillingLevelPt4 = Int1ToFillState((RW016 >> 11) & 0x1);
        FillState fillingLevelPt5 = Int1ToFillState((RW016 >> 12) & 0x1);
        FillState fillingLevelPt6 = Int1ToFillState((RW016 >> 13) & 0x1);
        // Bit 15 gives Forward when set and Halt otherwise.
        MotorState pressePresseQuerSchnecke = Int1ToPumpState((RW016 >> 15) & 0x1);
        // FillingLevelTanks holds nine entries: tanks 1–5 in indices 0–4, then Pt3–Pt6 in indices
        // 5–8.
        return new(
            pressureSensors,
            fillingLevel1,
            fillingLevel2,
            clearancePress1,
            clearancePress2,
            troughSelector==3 ? -1 : troughSelector==1 ? 2 : troughSelector==2 ? 1 : 0,
            gradationOe,
            [
                fillingLevelTank1,
                fillingLevelTank2,
                fillingLevelTank3,
                fillingLevelTank4,
                fillingLevelTank5,
                fillingLevelPt3,
                fillingLevelPt4,
                fillingLevelPt5,
                fillingLevelPt6,
            ],
            pressePresseQuerSchnecke
        );
    }
    protected async Task<(ushort, ushort, ushort, ushort, ushort, ushort, ushort)> ReadOutputRegisters() {
        ushort[]? regs = await Plc.DataRead("RW000", 7);
        return (regs[0], regs[1], regs[2], regs[3], regs[4], regs[5], regs[6]);
    }
    protected async Task WriteOutputRegisters(ushort rw000, ushort rw001, ushort rw002, ushort rw003, ushort rw004, ushort rw005, ushort rw006) {
        // A single write covers RW000–RW006, so any bit not rebuilt by WriteOutputs is cleared on
        // the PLC.
        await Plc.DataWrite("RW000", [rw000, rw001, rw002, rw003, rw004, rw005, rw006]);
    }
    /// <summary> Auslesen des Zustands der PLC, sodass er von .NET-Code verstanden wird. Intern werden alle Register (DMs) der PLC gelesen und dann interpretiert. </summary>
    public async Task<ActuatorStates> ReadOutputs() {
        await EnsureRunning();
        (ushort RW000, ushort RW001, ushort RW002, ushort RW003, ushort RW004, ushort RW005, ushort RW006) = await ReadOutputRegisters();
        // Puts all 16 bits of RW003 into the valve value. The SetV calls below then overwrite bits
        // 57–59.
        long valves = RW000 | ((long)RW001) << 16 | ((long)RW002) << 32 | ((long)RW003) << 48;//16*4=64
        // MP1 is decoded inverted, so code 1 reads as Backward. This matches WriteOutputs, which
        // writes 0x1 for MP1 Backward.
        MotorState MP1 = Int2ToPumpState(RW004 & 0x3, true);
        MotorState MP2 = Int2ToPumpState((RW004 >> 2) & 0x3, false);
        MotorState P12 = Int1ToPumpState((RW004 >> 4) & 0x1);
        MotorState P3 = Int1ToPumpState((RW004 >> 5) & 0x1);
        MotorState P4 = Int1ToPumpState((RW004 >> 6) & 0x1);
        MotorState P5 = Int1ToPumpState((RW004 >> 7) & 0x1);
        MotorState P6 = Int1ToPumpState((RW004 >> 8) & 0x1);
        bool troughAuger = (RW005 & 0x1) != 0;
        bool rebler = (RW005 & 0x2) != 0;
        bool stirrerMW1 = (RW005 & 0x8) != 0;
        bool stirrerMW2 = (RW005 & 0x10) != 0;
        bool auger2 = (RW005 & 0x20) != 0;
        bool auger3 = (RW005 & 0x40) != 0;
        bool auger1 = (RW005 & 0x80) != 0;
        bool gradationPump = (RW006 & 0x4) != 0;
        ActuatorStates states = new(valves, MP1, MP2, P12, P3, P4, P5, P6,
                   troughAuger, rebler, stirrerMW1, stirrerMW2, auger2, auger3, auger1, gradationPump);
        // Valves 58–60 do not live in RW003. They come from RW005 bit 2 and RW006 bits 0–1, and
        // replace whatever RW003 bits 9–11 put in valve bits 57–59.
        states.SetV(58, (RW005 & 0x4) != 0);
        states.SetV(59, (RW006 & 0x1) != 0);
        states.SetV(60, (RW006 & 0x2) != 0);
        return states;
    }
    /// <summary> Ändern des PLC-Zustands, indem .NET-Code zur PLC kompatiblem Code konvertiert wird. Intern werden alle Register (DMs) der PLC gesetzt resp. überschrieben. </summary>
    public async Task WriteOutputs(ActuatorStates state) {
        // Rebuilds every output word from state, so a caller usually reads with ReadOutputs,
        // changes fields, and passes the result back.
        await EnsureRunning();
        ushort RW000 = (ushort)(state.Valves & 0xffff);
        ushort RW001 = (ushort)((state.Valves >> 16) & 0xffff);
        ushort RW002 = (ushort)((state.Valves >> 32) & 0xffff);
        // Only valve bits 48–56 (valves 49–57) go to RW003. Valves 58–60 are written into RW005
        // and RW006 below.
        ushort RW003 = (ushort)((state.Valves >> 48) & 0x1ff);
        // Bit layout mirrors ReadOutputs. A motor in any other state, such as Halt or Invalid,
        // writes no bits.
        int RW004 =
            (state.MP1 == MotorState.Backward ? 0x1 : 0x0) |
            (state.MP1 == MotorState.Forward ? 0x2 : 0x0) |
            (state.MP2 == MotorState.Forward ? 0x4 : 0x0) |
            (state.MP2 == MotorState.Backward ? 0x8 : 0x0) |
            (state.P12 == MotorState.Forward ? 0x10 : 0x0) |
            (state.P3 == MotorState.Forward ? 0x20 : 0x0) |
            (state.P4 == MotorState.Forward ? 0x40 : 0x0) |
            (state.P5 == MotorState.Forward ? 0x80 : 0x0) |
            (state.P6 == MotorState.Forward ? 0x100 : 0x0);
        int RW005 =
            (state.TroughAuger ? 0x1 : 0x0) |
            (state.Rebler ? 0x2 : 0x0) |
            (state.GetV(58) ? 0x4 : 0x0) |
            (state.StirrerMW1 ? 0x8 : 0x0) |
            (state.StirrerMW2 ? 0x10 : 0x0) |
            (state.Auger2 ? 0x20 : 0x0) |
            (state.Auger3 ? 0x40 : 0x0) |
            (state.Auger1 ? 0x80 : 0x0);
        int RW006 =
                (state.GetV(59) ? 0x1 : 0x0) |
                (state.GetV(60) ? 0x2 : 0x0) |
                (state.GradationPump ? 0x4 : 0x0);
        // All three values fit in 16 bits (at most 0x1ff), so the casts lose nothing.
        await WriteOutputRegisters(RW000, RW001, RW002, RW003, (ushort)RW004, (ushort)RW005, (ushort)RW006);
    }
    /// <summary> Schickt ein statisches Paket zur PLC, welches erwaretungsgemäss 1:1 retourniert wird. Schreibt zugleich in die Status-Textanzeige der PLC. </summary>
    public async Task TestConnection() {
         // Unlike the other public methods, this does not call EnsureRunning, so it runs whatever
         // the PLC's mode.
         await Plc.Test("_Ping_Pong_0123456789_abcdefghijklmnopqrstuvwxyz_ABCDEFGHIJKLMNOPQRSTUVWXYZ_");
    }
    /// <summary>
    /// Each property is redeclared with a readonly getter so that readonly members such as GetDS
    /// can read them. Copying the struct copies the FillingLevelTanks array reference, not the
    /// array.
    /// </summary>
    public record struct SensorStates(long PressureSensors, FillState FillingLevelMW1, FillState FillingLevelMW2, bool ClearancePress1, bool ClearancePress2, int TroughSelector, double GradationOe, FillState[] FillingLevelTanks, MotorState PresseQuerSchnecke) {
        public long PressureSensors { readonly get; set; } = PressureSensors;
        public FillState FillingLevelMW1 { readonly get; set; } = FillingLevelMW1;
        public FillState FillingLevelMW2 { readonly get; set; } = FillingLevelMW2;
        public bool ClearancePress1 { readonly get; set; } = ClearancePress1;
        public bool ClearancePress2 { readonly get; set; } = ClearancePress2;
        public int TroughSelector { readonly get; set; } = TroughSelector;
        public double GradationOe { readonly get; set; } = GradationOe;
        public FillState[] FillingLevelTanks { readonly get; set; } = FillingLevelTanks;
        public MotorState PresseQuerSchnecke { readonly get; set; } = PresseQuerSchnecke;
        //Pins are 1-based, Bits are 0-based!
        public readonly bool GetDS(int n) {
            // n = 1 tests bit 0. C# masks a long shift count to six bits, so n = 65 tests bit 0
            // again and n = 0 tests bit 63.
            return (PressureSensors & (1L << (n-1)))!=0;
        }
    }
    public record struct ActuatorStates(long Valves, MotorState MP1, MotorState MP2, MotorState P12, MotorState P3, MotorState P4, MotorState P5, MotorState P6, bool TroughAuger, bool Rebler, bool StirrerMW1, bool StirrerMW2, bool Auger2, bool Auger3, bool Auger1, bool GradationPump) {
        public long Valves { readonly get; set; } = Valves;
        public MotorState MP1 { readonly get; set; } = MP1;
        public MotorState MP2 { readonly get; set; } = MP2;
        public MotorState P12 { readonly get; set; } = P12;
        public MotorState P3 { readonly get; set; } = P3;
        public MotorState P4 { readonly get; set; } = P4;
        public MotorState P5 { readonly get; set; } = P5;
        public MotorState P6 { readonly get; set; } = P6;
        public bool TroughAuger { readonly get; set; } = TroughAuger;
        public bool Rebler { readonly get; set; } = Rebler;
        public bool StirrerMW1 { readonly get; set; } = StirrerMW1;
        public bool StirrerMW2 { readonly get; set; } = StirrerMW2;
        public bool Auger2 { readonly get; set; } = Auger2;
        public bool Auger3 { readonly get; set; } = Auger3;
        public bool Auger1 { readonly get; set; } = Auger1;
        public bool GradationPump { readonly get; set; } = GradationPump;
        //Pins are 1-based, Bits are 0-based!
        public readonly bool GetV(int n) {
            // Same 1-based mapping and shift masking as GetDS.
            return (Valves & (1L << (n - 1))) != 0;
        }
        /// <summary>
        /// Mutates this struct in place, so calling it on a copy leaves the original unchanged.
        /// ReadOutputs calls it on its local variable before returning.
        /// </summary>
        public void SetV(int n, bool val) {
            if (val) {
                Valves |= 1L << (n - 1);
            } else {
                Valves &= ~(1L << (n - 1));
            }
        }
    }
}
