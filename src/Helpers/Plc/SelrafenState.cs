/*
 * Builds an immutable snapshot from a sequence of sensor readings plus the live SelrafenPlc
 * object, turning raw bitmasks into valve, tank, trough and pump status. The constructor uses the
 * first reading as the current one and filters valve pressure bits and trough fill levels over a
 * window of readings. It then tests the precomputed route tables in Paths against commanded and
 * sensed valve bits to decide path clearance for each pump. Dry-run clearance comes from fill
 * levels, PLC override flags can force either clearance to true, and a static constructor builds
 * the route tables once from valve-number segments.
 */
namespace CalveRio.Helpers.Plc;

/// <summary>
/// A default instance has a null Plc and default Sensors, so every Plc-dependent property below
/// guards against null and falls back to false or to default actuator values.
/// </summary>
public readonly record struct SelrafenState {

	/// <summary>
	/// Valve numbers are 1-based: valve n maps to bit n-1 of a long, so numbers 1 to 64 fit. Open
	/// lists valves a route needs open, and Closed lists valves it needs shut.
	/// </summary>
	private record struct ValveStates(int[] Open, int[] Closed) {
		/// <summary>
		/// States gets the bits of the Open valves and Mask gets the bits of all listed valves. For
		/// example, Open [12] and Closed [15, 16, 20] give States = 2048 and Mask = 2048 + 16384 +
		/// 32768 + 524288 = 575488. A valve that appears in both lists ends up required open,
		/// because its bit lands in both States and Mask.
		/// </summary>
		public readonly ValveStateMask ToMask() => new ValveStateMask(
			Open.Aggregate(0L, (m, n) => m | 1L << (n - 1)),
			Open.Concat(Closed).Aggregate(0L, (m, n) => m | 1L << (n - 1))
		);

		/// <summary>
		/// Joins two segments into a longer route by concatenating their Open lists and their
		/// Closed lists. Repeated numbers are harmless because ToMask ORs the bits together.
		/// </summary>
		public static ValveStates operator +(ValveStates a, ValveStates b) => new(
			[..a.Open, ..b.Open], [..a.Closed, ..b.Closed]
		);
	}
	/// <summary>
	/// Pairs a required-open bit pattern (States) with the set of bits that matter (Mask). The
	/// operators take a raw long on the left so that valve bitmasks can be tested against a route.
	/// </summary>
	private record struct ValveStateMask(long States, long Mask) {
		/// <summary>
		/// Converts each route alternative to its mask pair, keeping the input order.
		/// </summary>
		public static ValveStateMask[] From(IEnumerable<ValveStates> states) => states.Select(s => s.ToMask()).ToArray();

		/// <summary>
		/// Exact match: every listed open valve is set and every listed closed valve is clear, and
		/// unlisted bits are ignored. With the 575488/2048 example, a = 2048 | 16384 gives 18432
		/// after masking, which is not 2048, so the result is false because valve 15 is set.
		/// </summary>
		public static bool operator ==(long a, ValveStateMask b) => (a & b.Mask) == b.States;
		/// <summary>
		/// Partial match: only the required-open bits are checked and closed-list valves are
		/// ignored. The same a = 18432 gives 2048 == 2048, so the result is true.
		/// </summary>
		public static bool operator >=(long a, ValveStateMask b) => (a & b.States) == b.States;
		/// <summary>
		/// C# requires == with != and &gt;= with &lt;= to be declared in pairs. Here != and &lt;=
		/// are simply the negations of == and &gt;=.
		/// </summary>
		public static bool operator !=(long a, ValveStateMask b) => !(a == b);
		public static bool operator <=(long a, ValveStateMask b) => !(a >= b);
	}

	/// <summary>
	/// The first element of the constructor's sensor sequence, used for every single-reading
	/// property.
	/// </summary>
	private readonly LegacySelrafenPlc.SensorStates Sensors;
	private readonly SelrafenPlc Plc;

	/// <summary>
	/// Commanded outputs of the PLC, or a default ActuatorStates when Plc is null.
	/// </summary>
	private LegacySelrafenPlc.ActuatorStates Actuators => Plc?.Actuators ?? default;

	/// <summary>
	/// The override flags read false when there is no Plc.
	/// </summary>
	public bool ManualControlMode => Plc is not null && Plc.ManualControlMode;
	public bool OverridePathClearances => Plc is not null && Plc.OverridePathClearances;
	public bool OverrideDryRunClearances => Plc is not null && Plc.OverrideDryRunClearances;

	/// <summary>
	/// Commanded valve bitmask from the actuators, compared against route masks with the operators
	/// above.
	/// </summary>
	public long Valves => Actuators.Valves;
	/// <summary>
	/// A bit is set only if the matching pressure bit was clear in every reading of the open window
	/// (see constructor).
	/// </summary>
	public long OpenValves { get; }
	/// <summary>
	/// A bit is set only if the matching pressure bit was set in every reading of the closed
	/// window.
	/// </summary>
	public long ClosedValves { get; }

	public bool MW1_IsSelected => Sensors.TroughSelector == 1;
	public bool MW2_IsSelected => Sensors.TroughSelector == 2;

	/// <summary>
	/// Trough selection is commanded through actuator output 58: set means MW1, clear means MW2.
	/// The two properties are therefore always opposite.
	/// </summary>
	public bool MW1_WantSelected => Actuators.GetV(58);
	public bool MW2_WantSelected => !Actuators.GetV(58);

	/// <summary>
	/// Filtered over several readings in the constructor, not taken from the first reading alone.
	/// </summary>
	public FillState MW1_FillLevel { get; }
	public FillState MW2_FillLevel { get; }

	/// <summary>
	/// Without a tank array in the sensors, nine Invalid entries are returned so that the T1 to T9
	/// indexers below still work. Each access allocates a new fallback array.
	/// </summary>
	public FillState[] Tanks_FillLevel => Sensors.FillLevelTanks ?? [
		FillState.Invalid, FillState.Invalid, FillState.Invalid, FillState.Invalid,
		FillState.Invalid, FillState.Invalid, FillState.Invalid, FillState.Invalid,
		FillState.Invalid
	];
	public FillState T1_FillLevel => Tanks_FillLevel[0];
	public FillState T2_FillLevel => Tanks_FillLevel[1];
	public FillState T3_FillLevel => Tanks_FillLevel[2];
	public FillState T4_FillLevel => Tanks_FillLevel[3];
	public FillState T5_FillLevel => Tanks_FillLevel[4];
	public FillState T6_FillLevel => Tanks_FillLevel[5];
	public FillState T7_FillLevel => Tanks_FillLevel[6];
	public FillState T8_FillLevel => Tanks_FillLevel[7];
	public FillState T9_FillLevel => Tanks_FillLevel[8];

	public MotorState PressCrossAuger_State => Sensors.PressCrossAuger;
	/// <summary>
	/// Only Forward counts as active here, unlike MP1 and MP2 below.
	/// </summary>
	public bool PressCrossAuger_IsActive => PressCrossAuger_State == MotorState.Forward;
	public bool TroughAuger_IsActive => Actuators.TroughAuger;
	public bool Rebler_IsActive => Actuators.Rebler;
	public bool MW1_Stirrer_IsActive => Actuators.StirrerMW1;
	public bool MW2_Stirrer_IsActive => Actuators.StirrerMW2;

	public bool Auger1_IsActive => Actuators.Auger1;
	public bool Auger2_IsActive => Actuators.Auger2;
	public bool Auger3_IsActive => Actuators.Auger3;
	/// <summary>
	/// True if any of the three augers runs.
	/// </summary>
	public bool WasteDisposal_IsActive => Auger1_IsActive || Auger2_IsActive || Auger3_IsActive;
	/// <summary>
	/// True when the three augers are all on or all off, and false for any mixed state.
	/// </summary>
	public bool WasteDisposal_IsConsistent => (Auger1_IsActive && Auger2_IsActive && Auger3_IsActive) || (!Auger1_IsActive && !Auger2_IsActive && !Auger3_IsActive);

	public MotorState MP1_State => Actuators.MP1;
	public MotorState MP2_State => Actuators.MP2;
	public MotorState P12_State => Actuators.P12;
	public MotorState P3_State => Actuators.P3;
	public MotorState P4_State => Actuators.P4;
	public MotorState P5_State => Actuators.P5;
	public MotorState P6_State => Actuators.P6;

	/// <summary>
	/// The main pumps count as active in either direction, while P12 to P6 count as active only in
	/// Forward.
	/// </summary>
	public bool MP1_IsActive => Actuators.MP1 is MotorState.Forward or MotorState.Backward;
	public bool MP2_IsActive => Actuators.MP2 is MotorState.Forward or MotorState.Backward;
	public bool P12_IsActive => Actuators.P12 is MotorState.Forward;
	public bool P3_IsActive => Actuators.P3 is MotorState.Forward;
	public bool P4_IsActive => Actuators.P4 is MotorState.Forward;
	public bool P5_IsActive => Actuators.P5 is MotorState.Forward;
	public bool P6_IsActive => Actuators.P6 is MotorState.Forward;

	public bool Press1_HasClearance => Sensors.ClearancePress1;
	public bool Press2_HasClearance => Sensors.ClearancePress2;
	/// <summary>
	/// Requires the Rebler to run and the selected trough not to be Full. A trough that is not
	/// selected never blocks.
	/// </summary>
	public bool TroughAuger_HasClearance => Rebler_IsActive &&
		(!MW1_IsSelected || MW1_FillLevel != FillState.Full) &&
		(!MW2_IsSelected || MW2_FillLevel != FillState.Full);

	/// <summary>
	/// Computed once in the constructor: the commanded valves match a route exactly and its
	/// destination can accept flow. Confirmed valve positions are not needed for these.
	/// </summary>
	public bool MP1_WantsPathClearance { get; }
	public bool MP2_WantsPathClearance { get; }
	public bool P12_WantsPathClearance { get; }
	public bool P3_WantsPathClearance { get; }
	public bool P4_WantsPathClearance { get; }
	public bool P5_WantsPathClearance { get; }
	public bool P6_WantsPathClearance { get; }

	/// <summary>
	/// Pass-through of the PLC request flags, which read false without a Plc.
	/// </summary>
	public bool MP1_WantActive => Plc is not null && Plc.MP1_WantActive;
	public bool MP2_WantActive => Plc is not null && Plc.MP2_WantActive;
	public bool P12_WantActive => Plc is not null && Plc.P12_WantActive;
	public bool P3_WantActive => Plc is not null && Plc.P3_WantActive;
	public bool P4_WantActive => Plc is not null && Plc.P4_WantActive;
	public bool P5_WantActive => Plc is not null && Plc.P5_WantActive;
	public bool P6_WantActive => Plc is not null && Plc.P6_WantActive;

	/// <summary>
	/// Raw route results from the constructor, before the OverridePathClearances flag is applied.
	/// </summary>
	private readonly bool MP1_PathClearance;
	private readonly bool MP2_PathClearance;
	private readonly bool P12_PathClearance;
	private readonly bool P3_PathClearance;
	private readonly bool P4_PathClearance;
	private readonly bool P5_PathClearance;
	private readonly bool P6_PathClearance;

	/// <summary>
	/// The PLC override grants path clearance regardless of valve state.
	/// </summary>
	public bool MP1_HasPathClearance => OverridePathClearances || MP1_PathClearance;
	public bool MP2_HasPathClearance => OverridePathClearances || MP2_PathClearance;
	public bool P12_HasPathClearance => OverridePathClearances || P12_PathClearance;
	public bool P3_HasPathClearance => OverridePathClearances || P3_PathClearance;
	public bool P4_HasPathClearance => OverridePathClearances || P4_PathClearance;
	public bool P5_HasPathClearance => OverridePathClearances || P5_PathClearance;
	public bool P6_HasPathClearance => OverridePathClearances || P6_PathClearance;

	/// <summary>
	/// Raw fill-level results from the constructor, before OverrideDryRunClearances is applied.
	/// </summary>
	private readonly bool MP1_DryRunClearance;
	private readonly bool MP2_DryRunClearance;
	private readonly bool P12_DryRunClearance;
	private readonly bool P3_DryRunClearance;
	private readonly bool P4_DryRunClearance;
	private readonly bool P5_DryRunClearance;
	private readonly bool P6_DryRunClearance;

	public bool MP1_HasDryRunClearance => OverrideDryRunClearances || MP1_DryRunClearance;
	public bool MP2_HasDryRunClearance => OverrideDryRunClearances || MP2_DryRunClearance;
	public bool P12_HasDryRunClearance => OverrideDryRunClearances || P12_DryRunClearance;
	public bool P3_HasDryRunClearance => OverrideDryRunClearances || P3_DryRunClearance;
	public bool P4_HasDryRunClearance => OverrideDryRunClearances || P4_DryRunClearance;
	public bool P5_HasDryRunClearance => OverrideDryRunClearances || P5_DryRunClearance;
	public bool P6_HasDryRunClearance => OverrideDryRunClearances || P6_DryRunClearance;

	/// <summary>
	/// A pump is cleared only when both the dry-run and the path conditions hold, each possibly
	/// forced by its override.
	/// </summary>
	public bool MP1_HasClearance => MP1_HasDryRunClearance && MP1_HasPathClearance;
	public bool MP2_HasClearance => MP2_HasDryRunClearance && MP2_HasPathClearance;
	public bool P12_HasClearance => P12_HasDryRunClearance && P12_HasPathClearance;
	public bool P3_HasClearance => P3_HasDryRunClearance && P3_HasPathClearance;
	public bool P4_HasClearance => P4_HasDryRunClearance && P4_HasPathClearance;
	public bool P5_HasClearance => P5_HasDryRunClearance && P5_HasPathClearance;
	public bool P6_HasClearance => P6_HasDryRunClearance && P6_HasPathClearance;

	/// <summary>
	/// A new PumpState is built on every access from the individual properties above.
	/// </summary>
	public PumpState MP1 => new(MP1_State, MP1_IsActive, MP1_HasClearance, MP1_HasPathClearance, MP1_HasDryRunClearance, MP1_WantsPathClearance, MP1_WantActive);
	public PumpState MP2 => new(MP2_State, MP2_IsActive, MP2_HasClearance, MP2_HasPathClearance, MP2_HasDryRunClearance, MP2_WantsPathClearance, MP2_WantActive);
	public PumpState P12 => new(P12_State, P12_IsActive, P12_HasClearance, P12_HasPathClearance, P12_HasDryRunClearance, P12_WantsPathClearance, P12_WantActive);
	public PumpState P3 => new(P3_State, P3_IsActive, P3_HasClearance, P3_HasPathClearance, P3_HasDryRunClearance, P3_WantsPathClearance, P3_WantActive);
	public PumpState P4 => new(P4_State, P4_IsActive, P4_HasClearance, P4_HasPathClearance, P4_HasDryRunClearance, P4_WantsPathClearance, P4_WantActive);
	public PumpState P5 => new(P5_State, P5_IsActive, P5_HasClearance, P5_HasPathClearance, P5_HasDryRunClearance, P5_WantsPathClearance, P5_WantActive);
	public PumpState P6 => new(P6_State, P6_IsActive, P6_HasClearance, P6_HasPathClearance, P6_HasDryRunClearance, P6_WantsPathClearance, P6_WantActive);

	/// <summary>
	/// Enumerates sensors several times, and First throws InvalidOperationException on an empty
	/// sequence. Because Plc is dereferenced here, a null plc throws, so only default instances
	/// ever have a null Plc.
	/// </summary>
	public SelrafenState(IEnumerable<LegacySelrafenPlc.SensorStates> sensors, SelrafenPlc plc) {
		Sensors = sensors.First();
		Plc = plc;
		// Starts from -1 (all bits set) and ANDs in the inverted pressure bits. A valve stays open
		// only if its bit was 0 in every reading. A window of 0 leaves -1, so every valve then
		// reads as both open and closed.
		OpenValves = sensors.Take(Plc.ConsiderLastSensorsOpen).Aggregate(-1L, (m, s) => m & ~s.PressureSensors);
		// The mirror of OpenValves: a valve counts as closed only if its bit was 1 in every
		// reading. Readings 0, 0, 1 for one valve clear it in both masks, so Valve_IsTransitioning
		// reports true.
		ClosedValves = sensors.Take(Plc.ConsiderLastSensorsClose).Aggregate(-1L, (m, s) => m & s.PressureSensors);

		// Distinct keeps the order of first occurrence. Any Invalid wins. A single value of Empty
		// stays Empty. Any other single value becomes the next higher FillState. Two or more
		// distinct values give the larger of the first two, and a third is not compared. An empty
		// window gives Unknown. For example, readings [A, B, A] give [A, B] and then max(A, B).
		MW1_FillLevel = sensors.Take(Plc.ConsiderLastSensorsMW).Select(s => s.FillLevelMW1).Distinct().ToArray() switch {
			var a when a.Contains(FillState.Invalid) => FillState.Invalid,
			var a when a is [FillState.Empty] => a[0],
			var a when a is [_] => a[0] + 1,
			var a when a.Length >= 2 => a[0] > a[1] ? a[0] : a[1],
			_ => FillState.Unknown
		};
		// Same filtering as MW1_FillLevel, applied to the MW2 reading.
		MW2_FillLevel = sensors.Take(Plc.ConsiderLastSensorsMW).Select(s => s.FillLevelMW2).Distinct().ToArray() switch {
			var a when a.Contains(FillState.Invalid) => FillState.Invalid,
			var a when a is [FillState.Empty] => a[0],
			var a when a is [_] => a[0] + 1,
			var a when a.Length >= 2 => a[0] > a[1] ? a[0] : a[1],
			_ => FillState.Unknown
		};

		// Passing this hands the methods a copy of the struct as built so far. Sensors, Plc,
		// OpenValves, ClosedValves and the fill levels must therefore be assigned before these
		// lines. The clearance fields are still false in that copy, but the methods do not read
		// them.
		MP1_WantsPathClearance = WantsPathClearance(this, Paths.mp1);
		MP2_WantsPathClearance = WantsPathClearance(this, Paths.mp2);
		P12_WantsPathClearance = WantsPathClearance(this, Paths.p12);
		P3_WantsPathClearance = WantsPathClearance(this, Paths.p3);
		P4_WantsPathClearance = WantsPathClearance(this, Paths.p4);
		P5_WantsPathClearance = WantsPathClearance(this, Paths.p5);
		P6_WantsPathClearance = WantsPathClearance(this, Paths.p6);

		// Each pump gets its own entry in Paths. P6 has only press routes, so it resolves to the
		// two-element overloads.
		MP1_PathClearance = HasPathClearance(this, Paths.mp1);
		MP2_PathClearance = HasPathClearance(this, Paths.mp2);
		P12_PathClearance = HasPathClearance(this, Paths.p12);
		P3_PathClearance = HasPathClearance(this, Paths.p3);
		P4_PathClearance = HasPathClearance(this, Paths.p4);
		P5_PathClearance = HasPathClearance(this, Paths.p5);
		P6_PathClearance = HasPathClearance(this, Paths.p6);

		// Any level other than Empty, including Invalid and Unknown, grants dry-run clearance.
		MP1_DryRunClearance = MW1_FillLevel != FillState.Empty;
		MP2_DryRunClearance = MW2_FillLevel != FillState.Empty;
		// P12 needs only one of tanks 1 and 2 to be non-empty.
		P12_DryRunClearance = T1_FillLevel != FillState.Empty || T2_FillLevel != FillState.Empty;
		P3_DryRunClearance = T3_FillLevel != FillState.Empty;
		P4_DryRunClearance = T4_FillLevel != FillState.Empty;
		P5_DryRunClearance = T5_FillLevel != FillState.Empty;
		// P6 has no fill-level condition, so it only depends on its path clearance.
		P6_DryRunClearance = true;
	}

	/// <summary>
	/// Bit n-1 of the filtered mask, matching the numbering used by ValveStates.
	/// </summary>
	public bool Valve_IsClosed(int n) => (ClosedValves & (1L << (n - 1))) != 0;
	/// <summary>
	/// Neither confirmed open nor confirmed closed over the windows, meaning the readings
	/// disagreed.
	/// </summary>
	public bool Valve_IsTransitioning(int n) => !Valve_IsClosed(n) && !Valve_IsOpen(n);
	public bool Valve_IsOpen(int n) => (OpenValves & (1L << (n - 1))) != 0;
	/// <summary>
	/// Open is checked first, so a valve that is set in both masks (a window of 0) reports true.
	/// </summary>
	public bool? Valve_OpenState(int n) => Valve_IsOpen(n) ? true : Valve_IsClosed(n) ? false : null;
	/// <summary>
	/// Reads the commanded output through ActuatorStates.GetV, so it reflects the command, not the
	/// sensed position.
	/// </summary>
	public bool Valve_WantOpen(int n) => Actuators.GetV(n);
	public bool Valve_WantClosed(int n) => !Valve_WantOpen(n);

	/// <summary>
	/// Bundles one pump's motor state, activity, the three clearance results and the two request
	/// flags.
	/// </summary>
	public readonly record struct PumpState(MotorState State, bool IsActive, bool HasClearance,
		bool HasPathClearance, bool HasDryRunClearance, bool WantsPathClearance, bool WantActive);

	/// <summary>
	/// Runs once per type and fills Paths. Each ValveStates below is a route segment, and segments
	/// are chained with + into complete alternatives before being turned into bitmask pairs.
	/// </summary>
	static SelrafenState() {
		// mp1_a_*, mp1_b_*, mp1_c_* and mp1_d_* are middle segments. The mp1_tN_a and mp1_tN_b
		// pairs are the final segments for tank N and are joined to the a-side or b-side group of
		// alternatives.
		var mp1_a_a = new ValveStates([12], [15, 16, 20]);
		var mp1_a_b = new ValveStates([15, 18, 16], [11, 12, 14, 17, 19, 20]);
		var mp1_a_c = new ValveStates([15, 17, 20], [11, 12, 18, 19, 21]);
		var mp1_a_d = new ValveStates([15, 18, 19, 20], [11, 12, 14, 16, 17, 21]);
		var mp1_b_a = new ValveStates([15, 18, 14], [11, 12, 13, 16, 17, 19, 21]);
		var mp1_b_b = new ValveStates([15, 17, 21], [11, 12, 13, 18, 19, 20]);
		var mp1_b_c = new ValveStates([15, 18, 19, 21], [11, 12, 13, 14, 16, 17, 20]);
		var mp1_c_a = new ValveStates([11, 18, 16], [15, 12, 13, 14, 17, 19, 20]);
		var mp1_c_b = new ValveStates([11, 17, 20], [15, 12, 13, 18, 19, 21]);
		var mp1_c_c = new ValveStates([11, 18, 19, 20], [15, 12, 13, 14, 16, 17, 21]);
		var mp1_d_a = new ValveStates([13], [11, 14, 21]);
		var mp1_d_b = new ValveStates([11, 18, 14], [15, 13, 16, 17, 19, 21]);
		var mp1_d_c = new ValveStates([11, 17, 21], [15, 13, 18, 19, 20]);
		var mp1_d_d = new ValveStates([11, 18, 19, 21], [15, 13, 14, 16, 17, 20]);
		var mp1_t1_a = new ValveStates([22], [24, 26, 28]);
		var mp1_t1_b = new ValveStates([23], [25, 27, 29]);
		var mp1_t2_a = new ValveStates([24], [22, 26, 28]);
		var mp1_t2_b = new ValveStates([25], [23, 27, 29]);
		var mp1_t3_a = new ValveStates([26], [22, 24, 28]);
		var mp1_t3_b = new ValveStates([27], [23, 25, 29]);
		var mp1_t4_a = new ValveStates([28, 30], [22, 24, 26, 32, 34]);
		var mp1_t4_b = new ValveStates([29, 31], [23, 25, 27, 33, 35]);
		var mp1_t5_a = new ValveStates([28, 32], [22, 24, 26, 30, 34]);
		var mp1_t5_b = new ValveStates([29, 33], [23, 25, 27, 31, 35]);
		var mp1_t6_a = new ValveStates([28, 34, 37], [22, 24, 26, 30, 32, 39, 41, 43]);
		var mp1_t6_b = new ValveStates([29, 35, 36], [23, 25, 27, 31, 33, 38, 40, 42]);
		var mp1_t7_a = new ValveStates([28, 34, 39], [22, 24, 26, 30, 32, 37, 41, 43]);
		var mp1_t7_b = new ValveStates([29, 35, 38], [23, 25, 27, 31, 33, 36, 40, 42]);
		var mp1_t8_a = new ValveStates([28, 34, 41], [22, 24, 26, 30, 32, 37, 39, 43]);
		var mp1_t8_b = new ValveStates([29, 35, 40], [23, 25, 27, 31, 33, 36, 38, 42]);
		var mp1_t9_a = new ValveStates([28, 34, 43], [22, 24, 26, 30, 32, 37, 39, 41]);
		var mp1_t9_b = new ValveStates([29, 35, 42], [23, 25, 27, 31, 33, 36, 38, 40]);

		// These repeat the mp1 segment lists valve for valve. Only the leading mp2_wt_a and
		// mp2_wt_b segments differ from mp1.
		var mp2_a_a = new ValveStates([12], [15, 16, 20]);
		var mp2_a_b = new ValveStates([15, 18, 16], [11, 12, 14, 17, 19, 20]);
		var mp2_a_c = new ValveStates([15, 17, 20], [11, 12, 18, 19, 21]);
		var mp2_a_d = new ValveStates([15, 18, 19, 20], [11, 12, 14, 16, 17, 21]);
		var mp2_b_a = new ValveStates([15, 18, 14], [11, 12, 13, 16, 17, 19, 21]);
		var mp2_b_b = new ValveStates([15, 17, 21], [11, 12, 13, 18, 19, 20]);
		var mp2_b_c = new ValveStates([15, 18, 19, 21], [11, 12, 13, 14, 16, 17, 20]);
		var mp2_c_a = new ValveStates([11, 18, 16], [15, 12, 13, 14, 17, 19, 20]);
		var mp2_c_b = new ValveStates([11, 17, 20], [15, 12, 13, 18, 19, 21]);
		var mp2_c_c = new ValveStates([11, 18, 19, 20], [15, 12, 13, 14, 16, 17, 21]);
		var mp2_d_a = new ValveStates([13], [11, 14, 21]);
		var mp2_d_b = new ValveStates([11, 18, 14], [15, 13, 16, 17, 19, 21]);
		var mp2_d_c = new ValveStates([11, 17, 21], [15, 13, 18, 19, 20]);
		var mp2_d_d = new ValveStates([11, 18, 19, 21], [15, 13, 14, 16, 17, 20]);
		var mp2_t1_a = new ValveStates([22], [24, 26, 28]);
		var mp2_t1_b = new ValveStates([23], [25, 27, 29]);
		var mp2_t2_a = new ValveStates([24], [22, 26, 28]);
		var mp2_t2_b = new ValveStates([25], [23, 27, 29]);
		var mp2_t3_a = new ValveStates([26], [22, 24, 28]);
		var mp2_t3_b = new ValveStates([27], [23, 25, 29]);
		var mp2_t4_a = new ValveStates([28, 30], [22, 24, 26, 32, 34]);
		var mp2_t4_b = new ValveStates([29, 31], [23, 25, 27, 33, 35]);
		var mp2_t5_a = new ValveStates([28, 32], [22, 24, 26, 30, 34]);
		var mp2_t5_b = new ValveStates([29, 33], [23, 25, 27, 31, 35]);
		var mp2_t6_a = new ValveStates([28, 34, 37], [22, 24, 26, 30, 32, 39, 41, 43]);
		var mp2_t6_b = new ValveStates([29, 35, 36], [23, 25, 27, 31, 33, 38, 40, 42]);
		var mp2_t7_a = new ValveStates([28, 34, 39], [22, 24, 26, 30, 32, 37, 41, 43]);
		var mp2_t7_b = new ValveStates([29, 35, 38], [23, 25, 27, 31, 33, 36, 40, 42]);
		var mp2_t8_a = new ValveStates([28, 34, 41], [22, 24, 26, 30, 32, 37, 39, 43]);
		var mp2_t8_b = new ValveStates([29, 35, 40], [23, 25, 27, 31, 33, 36, 38, 42]);
		var mp2_t9_a = new ValveStates([28, 34, 43], [22, 24, 26, 30, 32, 37, 39, 41]);
		var mp2_t9_b = new ValveStates([29, 35, 42], [23, 25, 27, 31, 33, 36, 38, 40]);

		// Press routes are written out whole, with two alternatives per press, and are not
		// composed from segments.
		ValveStates[] mp1_press1 = [
			new ValveStates([1, 6, 51], [3, 4, 5, 50, 52, 53, 55]),
			new ValveStates([4, 8, 52], [1, 2, 7, 50, 51, 53, 56])
		];
		ValveStates[] mp1_press2 = [
			new ValveStates([1, 6, 55], [3, 4, 5, 51, 54, 56, 57]),
			new ValveStates([4, 8, 56], [1, 2, 7, 52, 54, 55, 57])
		];

		ValveStates[] mp2_press1 = [
			new ValveStates([2, 8, 52], [3, 4, 7, 50, 51, 53, 56]),
			new ValveStates([3, 6, 51], [1, 2, 5, 50, 52, 53, 55])
		];
		ValveStates[] mp2_press2 = [
			new ValveStates([2, 8, 56], [3, 4, 7, 52, 54, 55, 57]),
			new ValveStates([3, 6, 55], [2, 1, 5, 51, 54, 56, 57])
		];

		// Single press routes for P12: _b_a is used for press 1 and _b_b for press 2 in Paths.
		var p12_b_a = new ValveStates([44, 46, 49, 50], [10, 45, 47, 48, 54, 51, 52, 53]);
		var p12_b_b = new ValveStates([44, 46, 49, 54], [10, 45, 47, 48, 50, 55, 56, 57]);
		// Segment used only for tank routes, where it is joined to the b-side tank segment.
		var p12_b2 = new ValveStates([44, 10], [9, 45, 46]);

		var p3_b_a = new ValveStates([45, 46, 49, 50], [10, 44, 47, 48, 51, 52, 53, 54]);
		var p3_b_b = new ValveStates([45, 46, 49, 54], [10, 44, 47, 48, 50, 55, 56, 57]);
		var p3_b2 = new ValveStates([45, 10], [9, 44, 46]);

		var p4_b_a = new ValveStates([47, 49, 50], [46, 48, 51, 52, 53, 54]);
		var p4_b_b = new ValveStates([47, 49, 54], [46, 48, 50, 55, 56, 57]);
		var p4_b2 = new ValveStates([47, 46, 10], [9, 44, 45, 48, 49]);

		var p5_b_a = new ValveStates([48, 49, 50], [46, 47, 51, 52, 53, 54]);
		var p5_b_b = new ValveStates([48, 49, 54], [46, 47, 50, 55, 56, 57]);
		var p5_b2 = new ValveStates([48, 46, 10], [9, 44, 45, 47, 49]);

		// P6 has one route per press and no tank routes.
		var p6_a = new ValveStates([53], [50, 51, 52, 57]);
		var p6_b = new ValveStates([57], [53, 54, 55, 56]);

		// Leading segments: wt_a precedes the a_* and b_* middles, and wt_b precedes the c_* and
		// d_* middles.
		ValveStates mp1_wt_a = new([1, 5], [3, 4, 6]);
		ValveStates mp1_wt_b = new([4, 7, 9], [1, 2, 8, 10]);

		ValveStates mp2_wt_a = new([3, 5], [1, 2, 6]);
		ValveStates mp2_wt_b = new([2, 7, 9], [3, 4, 8, 10]);

		// Seven a-side alternatives: wt_a with each of a_a to a_d, and wt_b with each of c_a to
		// c_c.
		ValveStates[] mp1_a = [
			.. new ValveStates[] { mp1_a_a, mp1_a_b, mp1_a_c, mp1_a_d }.Select(m => mp1_wt_a + m),
			.. new ValveStates[] { mp1_c_a, mp1_c_b, mp1_c_c }.Select(m => mp1_wt_b + m)
		];
		// Seven b-side alternatives: wt_a with b_a to b_c, and wt_b with d_a to d_d.
		ValveStates[] mp1_b = [
			.. new ValveStates[] { mp1_b_a, mp1_b_b, mp1_b_c }.Select(m => mp1_wt_a + m),
			.. new ValveStates[] { mp1_d_a, mp1_d_b, mp1_d_c, mp1_d_d }.Select(m => mp1_wt_b + m)
		];

		ValveStates[] mp2_a = [
			.. new ValveStates[] { mp2_a_a, mp2_a_b, mp2_a_c, mp2_a_d }.Select(m => mp2_wt_a + m),
			.. new ValveStates[] { mp2_c_a, mp2_c_b, mp2_c_c }.Select(m => mp2_wt_b + m)
		];
		ValveStates[] mp2_b = [
			.. new ValveStates[] { mp2_b_a, mp2_b_b, mp2_b_c }.Select(m => mp2_wt_a + m),
			.. new ValveStates[] { mp2_d_a, mp2_d_b, mp2_d_c, mp2_d_d }.Select(m => mp2_wt_b + m)
		];

		// For each of the nine tanks, the seven a-side alternatives each get that tank's _a
		// segment and the seven b-side ones get its _b segment, giving 14 alternatives. Index 0 is
		// tank 1, matching the tanks[0] to tanks[8] order in HasPathClearance.
		ValveStates[][] mp1_paths = new ValveStates[][] {
			new ValveStates[] { mp1_t1_a, mp1_t1_b },
			new ValveStates[] { mp1_t2_a, mp1_t2_b },
			new ValveStates[] { mp1_t3_a, mp1_t3_b },
			new ValveStates[] { mp1_t4_a, mp1_t4_b },
			new ValveStates[] { mp1_t5_a, mp1_t5_b },
			new ValveStates[] { mp1_t6_a, mp1_t6_b },
			new ValveStates[] { mp1_t7_a, mp1_t7_b },
			new ValveStates[] { mp1_t8_a, mp1_t8_b },
			new ValveStates[] { mp1_t9_a, mp1_t9_b }
		}.Select(t => mp1_a.Select(m => m + t[0]).Concat(
					  mp1_b.Select(m => m + t[1])).ToArray()).ToArray();
		ValveStates[][] mp2_paths = new ValveStates[][] {
			new ValveStates[] { mp2_t1_a, mp2_t1_b },
			new ValveStates[] { mp2_t2_a, mp2_t2_b },
			new ValveStates[] { mp2_t3_a, mp2_t3_b },
			new ValveStates[] { mp2_t4_a, mp2_t4_b },
			new ValveStates[] { mp2_t5_a, mp2_t5_b },
			new ValveStates[] { mp2_t6_a, mp2_t6_b },
			new ValveStates[] { mp2_t7_a, mp2_t7_b },
			new ValveStates[] { mp2_t8_a, mp2_t8_b },
			new ValveStates[] { mp2_t9_a, mp2_t9_b }
		}.Select(t => mp2_a.Select(m => m + t[0]).Concat(
					  mp2_b.Select(m => m + t[1])).ToArray()).ToArray();

		// One alternative per tank: p12_b2 followed by the tank's b-side segment. The _a segments
		// are never used here.
		var p12_paths = new ValveStates[][] {
			new ValveStates[] { mp1_t1_a, mp1_t1_b },
			new ValveStates[] { mp1_t2_a, mp1_t2_b },
			new ValveStates[] { mp1_t3_a, mp1_t3_b },
			new ValveStates[] { mp1_t4_a, mp1_t4_b },
			new ValveStates[] { mp1_t5_a, mp1_t5_b },
			new ValveStates[] { mp1_t6_a, mp1_t6_b },
			new ValveStates[] { mp1_t7_a, mp1_t7_b },
			new ValveStates[] { mp1_t8_a, mp1_t8_b },
			new ValveStates[] { mp1_t9_a, mp1_t9_b }
		}.Select(t => new ValveStates[] { p12_b2 }.Select(m => m + t[1]).ToArray()).ToArray();

		// Built from the mp2 tank segments, which hold the same valve lists as the mp1 ones.
		var p3_paths = new ValveStates[][] {
			new ValveStates[] { mp2_t1_a, mp2_t1_b },
			new ValveStates[] { mp2_t2_a, mp2_t2_b },
			new ValveStates[] { mp2_t3_a, mp2_t3_b },
			new ValveStates[] { mp2_t4_a, mp2_t4_b },
			new ValveStates[] { mp2_t5_a, mp2_t5_b },
			new ValveStates[] { mp2_t6_a, mp2_t6_b },
			new ValveStates[] { mp2_t7_a, mp2_t7_b },
			new ValveStates[] { mp2_t8_a, mp2_t8_b },
			new ValveStates[] { mp2_t9_a, mp2_t9_b }
		}.Select(t => new ValveStates[] { p3_b2 }.Select(m => m + t[1]).ToArray()).ToArray();

		var p4_paths = new ValveStates[][] {
			new ValveStates[] { mp1_t1_a, mp1_t1_b },
			new ValveStates[] { mp1_t2_a, mp1_t2_b },
			new ValveStates[] { mp1_t3_a, mp1_t3_b },
			new ValveStates[] { mp1_t4_a, mp1_t4_b },
			new ValveStates[] { mp1_t5_a, mp1_t5_b },
			new ValveStates[] { mp1_t6_a, mp1_t6_b },
			new ValveStates[] { mp1_t7_a, mp1_t7_b },
			new ValveStates[] { mp1_t8_a, mp1_t8_b },
			new ValveStates[] { mp1_t9_a, mp1_t9_b }
		}.Select(t => new ValveStates[] { p4_b2 }.Select(m => m + t[1]).ToArray()).ToArray();

		var p5_paths = new ValveStates[][] {
			new ValveStates[] { mp1_t1_a, mp1_t1_b },
			new ValveStates[] { mp1_t2_a, mp1_t2_b },
			new ValveStates[] { mp1_t3_a, mp1_t3_b },
			new ValveStates[] { mp1_t4_a, mp1_t4_b },
			new ValveStates[] { mp1_t5_a, mp1_t5_b },
			new ValveStates[] { mp1_t6_a, mp1_t6_b },
			new ValveStates[] { mp1_t7_a, mp1_t7_b },
			new ValveStates[] { mp1_t8_a, mp1_t8_b },
			new ValveStates[] { mp1_t9_a, mp1_t9_b }
		}.Select(t => new ValveStates[] { p5_b2 }.Select(m => m + t[1]).ToArray()).ToArray();

		// Converts every alternative to a ValveStateMask. The p6 entry has only two elements,
		// which is what selects the press-only overloads in the constructor.
		Paths = (
			(ValveStateMask.From(mp1_press1), ValveStateMask.From(mp1_press2), mp1_paths.Select(t => ValveStateMask.From(t)).ToArray()),
			(ValveStateMask.From(mp2_press1), ValveStateMask.From(mp2_press2), mp2_paths.Select(t => ValveStateMask.From(t)).ToArray()),
			(ValveStateMask.From([p12_b_a]),  ValveStateMask.From([p12_b_b]),  p12_paths.Select(t => ValveStateMask.From(t)).ToArray()),
			(ValveStateMask.From([p3_b_a]),   ValveStateMask.From([p3_b_b]),   p3_paths.Select(t => ValveStateMask.From(t)).ToArray()),
			(ValveStateMask.From([p4_b_a]),   ValveStateMask.From([p4_b_b]),   p4_paths.Select(t => ValveStateMask.From(t)).ToArray()),
			(ValveStateMask.From([p5_b_a]),   ValveStateMask.From([p5_b_b]),   p5_paths.Select(t => ValveStateMask.From(t)).ToArray()),
			(ValveStateMask.From([p6_a]),     ValveStateMask.From([p6_b]))
		);
	}

	/// <summary>
	/// A route counts only if three things hold: the command matches it exactly, every
	/// required-open valve is confirmed open with no required-closed valve confirmed open, and
	/// every required-closed valve is confirmed closed. Inverting ClosedValves lets the same ==
	/// test check the closed side.
	/// </summary>
	static bool HasSinglePathClearance(SelrafenState state, IEnumerable<ValveStateMask> masks)
		=> masks.Any(m => state.Valves == m && state.OpenValves == m && ~state.ClosedValves == m);
	/// <summary>
	/// Looser variant using &gt;=, so only the required-open valves are checked in the command and
	/// both sensed masks.
	/// </summary>
	static bool HasAnyPathClearance(SelrafenState state, IEnumerable<ValveStateMask> masks)
		=> masks.Any(m => state.Valves >= m && state.OpenValves >= m && ~state.ClosedValves >= m);
	/// <summary>
	/// Looks only at the commanded bits, so it can be true while valves are still moving.
	/// </summary>
	static bool WantsSinglePathClearance(SelrafenState state, IEnumerable<ValveStateMask> masks)
		=> masks.Any(m => state.Valves == m);
	/// <summary>
	/// Command-only check of the required-open bits.
	/// </summary>
	static bool WantsAnyPathClearance(SelrafenState state, IEnumerable<ValveStateMask> masks)
		=> masks.Any(m => state.Valves >= m);

	/// <summary>
	/// Clear if any press route matches and that press grants clearance, or any tank route matches
	/// and that tank is not Full. The tanks array must hold at least nine entries, in tank order 1
	/// to 9.
	/// </summary>
	static bool HasPathClearance(
		SelrafenState state,
		(
			ValveStateMask[] press1,
			ValveStateMask[] press2,
			ValveStateMask[][] tanks
		) masks
	) =>
		(HasSinglePathClearance(state, masks.press1) && state.Press1_HasClearance) ||
		(HasSinglePathClearance(state, masks.press2) && state.Press2_HasClearance) ||
		(HasSinglePathClearance(state, masks.tanks[0]) && state.T1_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[1]) && state.T2_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[2]) && state.T3_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[3]) && state.T4_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[4]) && state.T5_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[5]) && state.T6_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[6]) && state.T7_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[7]) && state.T8_FillLevel != FillState.Full) ||
		(HasSinglePathClearance(state, masks.tanks[8]) && state.T9_FillLevel != FillState.Full);
	/// <summary>
	/// Same destination rules as HasPathClearance, but only the commanded valves are compared to
	/// the routes.
	/// </summary>
	static bool WantsPathClearance(
		SelrafenState state,
		(
			ValveStateMask[] press1,
			ValveStateMask[] press2,
			ValveStateMask[][] tanks
		) masks
	) =>
		(WantsSinglePathClearance(state, masks.press1) && state.Press1_HasClearance) ||
		(WantsSinglePathClearance(state, masks.press2) && state.Press2_HasClearance) ||
		(WantsSinglePathClearance(state, masks.tanks[0]) && state.T1_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[1]) && state.T2_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[2]) && state.T3_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[3]) && state.T4_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[4]) && state.T5_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[5]) && state.T6_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[6]) && state.T7_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[7]) && state.T8_FillLevel != FillState.Full) ||
		(WantsSinglePathClearance(state, masks.tanks[8]) && state.T9_FillLevel != FillState.Full);

	/// <summary>
	/// Press-only form used for P6, which has no tank routes.
	/// </summary>
	static bool HasPathClearance(
		SelrafenState state,
		(
			ValveStateMask[] press1,
			ValveStateMask[] press2
		) masks
	) => (HasSinglePathClearance(state, masks.press1) && state.Press1_HasClearance) ||
		 (HasSinglePathClearance(state, masks.press2) && state.Press2_HasClearance);
	/// <summary>
	/// Command-only press check for P6.
	/// </summary>
	static bool WantsPathClearance(
		SelrafenState state,
		(
			ValveStateMask[] press1,
			ValveStateMask[] press2
		) masks
	) => (WantsSinglePathClearance(state, masks.press1) && state.Press1_HasClearance) ||
		 (WantsSinglePathClearance(state, masks.press2) && state.Press2_HasClearance);

	/// <summary>
	/// Route tables per pump, filled only by the static constructor. Each array holds alternative
	/// routes, and matching any one of them is enough.
	/// </summary>
	private static readonly (
		(ValveStateMask[] press1, ValveStateMask[] press2, ValveStateMask[][] tanks) mp1,
		(ValveStateMask[] press1, ValveStateMask[] press2, ValveStateMask[][] tanks) mp2,
		(ValveStateMask[] press1, ValveStateMask[] press2, ValveStateMask[][] tanks) p12,
		(ValveStateMask[] press1, ValveStateMask[] press2, ValveStateMask[][] tanks) p3,
		(ValveStateMask[] press1, ValveStateMask[] press2, ValveStateMask[][] tanks) p4,
		(ValveStateMask[] press1, ValveStateMask[] press2, ValveStateMask[][] tanks) p5,
		(ValveStateMask[] press1, ValveStateMask[] press2) p6
	) Paths;
}
