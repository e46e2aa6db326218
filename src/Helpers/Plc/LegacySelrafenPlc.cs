/*
 * Converts between seven-word register blocks, read and written through the Plc field, and typed
 * sensor and actuator records. ReadInputs and ReadOutputs each check the run mode with
 * EnsureRunning, read seven words, and unpack their bit fields into SensorStates or ActuatorStates
 * using the static decoders. WriteOutputs does the reverse, packing an ActuatorStates into seven
 * words with the bit layout that ReadOutputs reads. Inputs start at "RW010" and outputs at
 * "RW000".
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

namespace CalveRio.Helpers.Plc
{
    /// <summary>
    ///  A safe wrapper around the PLC interface
    /// </summary>
    public class LegacySelrafenPlc : IDisposable
    {
        /// <summary>
        /// Every register access and status value goes through this one instance, created in the
        /// constructor and released by Dispose.
        /// </summary>
        protected readonly T1 Plc;
        public string ComPort => Plc.PortName;
        public T1.Status LastStatus => Plc.LastStatus;
        public T1Error LastError => Plc.LastError;

        /// <summary>
        /// Parity defaults to odd when not given.
        /// </summary>
        public LegacySelrafenPlc(string comPort, Parity parity = Parity.Odd)
        {
            Plc = new T1(comPort, parity);
        }

        public void Dispose()
        {
            Plc.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Bits are tested in priority order, so the first set level wins. With bigEndian false,
        /// 0b011 gives AlmostFull because 0b001 is tested first, and 0b100 gives Filled. Invalid
        /// appears only for a nonzero n with none of the low three bits set, e.g. 8.
        /// </summary>
        protected static FillState Int3ToFillState(int n, bool bigEndian = true)
        {
            return (n & (bigEndian ? 0b100 : 0b001)) != 0 ? FillState.AlmostFull
                : (n & 0b010) != 0 ? FillState.Half
                : (n & (bigEndian ? 0b001 : 0b100)) != 0 ? FillState.Filled
                : n == 0 ? FillState.Empty
                : FillState.Invalid;
        }

        /// <summary>
        /// Works like the three-bit version: with bigEndian true, 0b11 and 0b10 give Full, 0b01
        /// gives Filled and 0 gives Empty.
        /// </summary>
        protected static FillState Int2ToFillState(int n, bool bigEndian = true)
        {
            return (n & (bigEndian ? 0b10 : 0b01)) != 0 ? FillState.Full
                : (n & (bigEndian ? 0b01 : 0b10)) != 0 ? FillState.Filled
                : n == 0 ? FillState.Empty
                : FillState.Invalid;
        }

        /// <summary>
        /// A clear bit maps to Unknown rather than Empty; 1 is Full and anything else is Invalid.
        /// </summary>
        protected static FillState Int1ToFillState(int n)
        {
            return n == 0 ? FillState.Unknown
                : n == 1 ? FillState.Full
                : FillState.Invalid;
        }

        /// <summary>
        /// 3 or more gives Invalid. The inverse flag swaps which of 1 and 2 means Forward, so
        /// WriteOutputs must pack each motor with the matching order.
        /// </summary>
        protected static MotorState Int2ToPumpState(int n, bool inverse)
        {
            return n == 0 ? MotorState.Halt
                : n == 1 ? (inverse ? MotorState.Backward : MotorState.Forward)
                : n == 2 ? (inverse ? MotorState.Forward : MotorState.Backward)
                : MotorState.Invalid;
        }

        /// <summary>
        /// Every value other than 1 reads as Halt, so nothing here returns Invalid.
        /// </summary>
        protected static MotorState Int1ToPumpState(int n)
        {
            return n == 1 ? MotorState.Forward : MotorState.Halt;
        }

        /// <summary>
        ///  Ensures that the PLC is in run mode, otherwise throws with its error status
        /// </summary>
        public async Task EnsureRunning()
        {
            var status = await Plc.StatusRead();
            // Both RUN and RUN_F count as running; any other mode leads to a second query for the
            // error status before throwing.
            if (status.Mode != T1.Mode.RUN && status.Mode != T1.Mode.RUN_F)
            {
                var err = await Plc.ErrorStatusRead();
                // The code is shown with at least four digits, e.g. 42 becomes 0042.
                throw new T1Exception($"Interner Fehler: {err} ({(int)err:0000})");
            }
        }

        /// <summary>
        /// Unlike ReadInputs, this does not call EnsureRunning first.
        /// </summary>
        public async Task<(ushort, ushort, ushort, ushort, ushort, ushort, ushort)> ReadInputRegisters()
        {
            var data = await Plc.DataRead("RW010", 7);
            return (data[0], data[1], data[2], data[3], data[4], data[5], data[6]);
        }

        public async Task<SensorStates> ReadInputs()
        {
            await EnsureRunning();
            var (reg0, reg1, reg2, reg3, reg4, reg5, reg6) = await ReadInputRegisters();
            // Joins the first four words into one 64-bit mask, with reg0 lowest. The casts to long
            // come before the shifts, so the 32- and 48-bit shifts act on 64-bit values.
            long mask = reg0 | (long)reg1 << 16 | (long)reg2 << 32 | (long)reg3 << 48;
            // Keeps bits 0–56, moves bits 57–58 up by one and leaves bit 57 clear. With one-based
            // GetDS, DS58 therefore always reads false and the next two register bits appear as
            // DS59 and DS60.
            mask = (mask & 0b_0000_0001_1111_1111__1111_1111_1111_1111__1111_1111_1111_1111__1111_1111_1111_1111) | 
                ((mask & 0b_0000_0110_0000_0000__0000_0000_0000_0000__0000_0000_0000_0000__0000_0000_0000_0000) << 1);
            // reg4 bits 0–5 hold two three-bit levels, decoded with bigEndian false, so bit 0 of
            // each group takes priority.
            var fillLevelMW1 = Int3ToFillState(reg4 & 0b111, false);
            var fillLevelMW2 = Int3ToFillState(reg4 >> 3 & 0b111, false);
            // These bits are active-low: a cleared bit yields true.
            bool clearancePress1 = (reg4 >> 6 & 1) == 0;
            bool clearancePress2 = (reg4 >> 7 & 1) == 0;
            // Bits 8–9 are remapped in the return below: 0 stays 0, 1 becomes 2, 2 becomes 1 and 3
            // becomes -1.
            int troughSelector = reg4 >> 8 & 0b11;
            // Scales by 1/32 plus 25, e.g. 160 gives 30.0; the range is 25 to about 2072.97.
            double extraGradationM = reg5 * 0.03125 + 25;
            // Tanks 1–5 each own a two-bit group, but only its upper bit is read; tank 2, for
            // example, uses bit 3 and ignores bit 2.
            var fillLevelTank1 = Int1ToFillState((reg6 & 0b0011) >> 1);
            var fillLevelTank2 = Int1ToFillState((reg6 >> 2 & 0b0011) >> 1);
            var fillLevelTank3 = Int1ToFillState((reg6 >> 4 & 0b0011) >> 1);
            var fillLevelTank4 = Int1ToFillState((reg6 >> 6 & 0b0011) >> 1);
            var fillLevelTank5 = Int1ToFillState((reg6 >> 8 & 0b0011) >> 1);
            // Tanks 6–9 use single bits 10–13; bit 14 is not read.
            var fillLevelTank6 = Int1ToFillState(reg6 >> 10 & 1);
            var fillLevelTank7 = Int1ToFillState(reg6 >> 11 & 1);
            var fillLevelTank8 = Int1ToFillState(reg6 >> 12 & 1);
            var fillLevelTank9 = Int1ToFillState(reg6 >> 13 & 1);
            var fillLevelTanks = new FillState[] { fillLevelTank1, fillLevelTank2, fillLevelTank3, fillLevelTank4, fillLevelTank5, 
                fillLevelTank6, fillLevelTank7, fillLevelTank8, fillLevelTank9 };
            var pressCrossAuger = Int1ToPumpState(reg6 >> 15 & 1);

            return new SensorStates(mask, fillLevelMW1, fillLevelMW2, clearancePress1, clearancePress2, troughSelector == 3 ? -1 : troughSelector == 1 ? 2 : troughSelector == 2 ? 1 : 0, extraGradationM, fillLevelTanks, pressCrossAuger);
        }

        protected async Task<(ushort, ushort, ushort, ushort, ushort, ushort, ushort)> ReadOutputRegisters()
        {
            var data = await Plc.DataRead("RW000", 7);
            return (data[0], data[1], data[2], data[3], data[4], data[5], data[6]);
        }

        protected async Task WriteOutputRegisters(ushort rw000, ushort rw001, ushort rw002, ushort rw003, ushort rw004, ushort rw005, ushort rw006)
        {
            await Plc.DataWrite("RW000", new ushort[] { rw000, rw001, rw002, rw003, rw004, rw005, rw006 });
        }

        public async Task<ActuatorStates> ReadOutputs()
        {
            await EnsureRunning();
            var (reg0, reg1, reg2, reg3, reg4, reg5, reg6) = await ReadOutputRegisters();
            // Unlike ReadInputs, all 64 bits go into the valve mask unshifted.
            long mask = reg0 | (long)reg1 << 16 | (long)reg2 << 32 | (long)reg3 << 48;
            // The bit pairs at 0–1 and 2–3 use opposite orderings, mirrored in WriteOutputs.
            var mp1 = Int2ToPumpState(reg4 & 0b_0011, inverse: true);
            var mp2 = Int2ToPumpState(reg4 >> 2 & 0b_0011, inverse: false);
            var p12 = Int1ToPumpState(reg4 >> 4 & 1);
            var p3 = Int1ToPumpState(reg4 >> 5 & 1);
            var p4 = Int1ToPumpState(reg4 >> 6 & 1);
            var p5 = Int1ToPumpState(reg4 >> 7 & 1);
            var p6 = Int1ToPumpState(reg4 >> 8 & 1);
            bool troughAuger = (reg5 & 0b0001) != 0;
            bool rebler = (reg5 & 0b0010) != 0;
            bool stirrerMW1 = (reg5 & 0b1000) != 0;
            bool stirrerMW2 = (reg5 & 0b1_0000) != 0;
            bool auger2 = (reg5 & 0b10_0000) != 0;
            bool auger3 = (reg5 & 0b100_0000) != 0;
            bool auger1 = (reg5 & 0b1000_0000) != 0;
            bool gradationPump = (reg6 & 0b0100) != 0;

            var state = new ActuatorStates(mask, mp1, mp2, p12, p3, p4, p5, p6, troughAuger, rebler, stirrerMW1, stirrerMW2,
                auger2, auger3, auger1, gradationPump);
            // Valves 58–60 come from reg5 bit 2 and reg6 bits 0–1 and overwrite mask bits 57–59.
            state.SetV(58, (reg5 & 0b0100) != 0);
            state.SetV(59, (reg6 & 0b0001) != 0);
            state.SetV(60, (reg6 & 0b0010) != 0);
            return state;
        }

        public async Task WriteOutputs(ActuatorStates state)
        {
            await EnsureRunning();
            // All seven words come from state alone, without reading the registers first, so any
            // bit that state does not represent is written as zero.
            var rw000 = (ushort)(state.Valves & 0xffff);
            var rw001 = (ushort)(state.Valves >> 16 & 0xffff);
            var rw002 = (ushort)(state.Valves >> 32 & 0xffff);
            // rw003 takes only nine bits, valves 49–57; valves 58–60 go into rw005 and rw006
            // below, where ReadOutputs looks for them.
            var rw003 = (ushort)(state.Valves >> 48 & 0b0001_1111_1111);
            // Halt, Invalid and any state not tested leave the bits clear. MP1 writes 0b01 for
            // Backward and MP2 writes 0b01 (shifted) for Forward, matching the inverse flags in
            // ReadOutputs.
            var rw004 = 
                (state.MP1 == MotorState.Backward ? 0b0001 : 0)
                | (state.MP1 == MotorState.Forward ? 0b0010 : 0)
                | (state.MP2 == MotorState.Forward ? 0b0100 : 0)
                | (state.MP2 == MotorState.Backward ? 0b1000 : 0)
                | (state.P12 == MotorState.Forward ? 0b1_0000 : 0)
                | (state.P3 == MotorState.Forward ? 0b10_0000 : 0)
                | (state.P4 == MotorState.Forward ? 0b100_0000 : 0)
                | (state.P5 == MotorState.Forward ? 0b1000_0000 : 0)
                | (state.P6 == MotorState.Forward ? 0b1_0000_0000 : 0);
            var rw005 = 
                (state.TroughAuger ? 0b0001 : 0)
                | (state.Rebler ? 0b0010 : 0)
                | (state.GetV(58) ? 0b0100 : 0)
                | (state.StirrerMW1 ? 0b1000 : 0)
                | (state.StirrerMW2 ? 0b1_0000 : 0)
                | (state.Auger2 ? 0b10_0000 : 0)
                | (state.Auger3 ? 0b100_0000 : 0)
                | (state.Auger1 ? 0b1000_0000 : 0);
            var rw006 =
                (state.GetV(59) ? 0b0001 : 0)
                | (state.GetV(60) ? 0b0010 : 0)
                | (state.GradationPump ? 0b0100 : 0);
            // The bitwise ORs produce int, so the three words are cast back to ushort.
            await WriteOutputRegisters(rw000, rw001, rw002, rw003, (ushort)rw004, (ushort)rw005, (ushort)rw006);
        }

        public async Task TestConnection()
        {
            await Plc.Test("_Ping_Pong_0123456789_abcdefghijklmnopqrstuvwxyz_ABCDEFGHIJKLMNOPQRSTUVWXYZ_");
        }

        public record struct SensorStates(long PressureSensors, FillState FillLevelMW1, FillState FillLevelMW2, 
            bool ClearancePress1, bool ClearancePress2, int TroughSelector, double GradationOe, FillState[] FillLevelTanks, MotorState PressCrossAuger)
        {
            /// <summary>
            /// One-based: n=1 tests bit 0. C# keeps only the low six bits of a long shift count, so
            /// n=65 also tests bit 0 and n=0 tests bit 63.
            /// </summary>
            public readonly bool GetDS(int n) => (PressureSensors & (1L << (n - 1))) != 0;
        }

        public record struct ActuatorStates(long Valves, 
            MotorState MP1, MotorState MP2, MotorState P12, MotorState P3, MotorState P4, MotorState P5, MotorState P6, 
            bool TroughAuger, bool Rebler, bool StirrerMW1, bool StirrerMW2,
            bool Auger2, bool Auger3, bool Auger1, bool GradationPump)
        {
            /// <summary>
            /// Uses the same one-based indexing as GetDS.
            /// </summary>
            public readonly bool GetV(int n) => (Valves & (1L << (n - 1))) != 0;
            /// <summary>
            /// Because this is a struct, setting or clearing the bit changes only the variable SetV
            /// is called on, not earlier copies.
            /// </summary>
            public void SetV(int n, bool val) { 
                if (val) { Valves |= 1L << (n - 1); }
                else { Valves &= ~(1L << (n - 1)); }
            }
        }
    }
}
