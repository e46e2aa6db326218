using System.IO.Ports;

namespace CalveRio.Helpers.Plc;

/// <summary>
/// PLC interface for all input and output, with interlocked switching and sensor state evaluation.
/// </summary>
public class SelrafenPlc : IDisposable
{
    /// <summary>
    /// Each of the three mode setters re-runs UpdateInterlocks at once, so Actuators reflect the
    /// new mode before the next Update writes them.
    /// </summary>
    public bool ManualControlMode
    {
        get => _manualControlMode;
        set
        {
            _manualControlMode = value;
            UpdateInterlocks();
        }
    }
    private bool _manualControlMode = false;

    public bool OverridePathClearances
    {
        get => _overridePathClearances;
        set
        {
            _overridePathClearances = value;
            UpdateInterlocks();
        }
    }
    private bool _overridePathClearances = false;

    public bool OverrideDryRunClearances
    {
        get => _overrideDryRunClearances;
        set
        {
            _overrideDryRunClearances = value;
            UpdateInterlocks();
        }
    }
    private bool _overrideDryRunClearances = false;

    /// <summary>
    /// Remembers MP1, forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool MP1_WantActive { get; private set; }

    /// <summary>
    /// Remembers MP2, forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool MP2_WantActive { get; private set; }

    /// <summary>
    /// Remembers P12 (big gradation pump), forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool P12_WantActive { get; private set; }

    /// <summary>
    /// Remembers P3, forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool P3_WantActive { get; private set; }

    /// <summary>
    /// Remembers P4, forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool P4_WantActive { get; private set; }

    /// <summary>
    /// Remembers P5, forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool P5_WantActive { get; private set; }

    /// <summary>
    /// Remembers P6, forward pending, until the clearance is given (for asynchronous starting).
    /// </summary>
    internal bool P6_WantActive { get; private set; }

    /// <summary>
    /// State is built from the newest sensor history. LastState holds the one from the previous
    /// Update and is what the stirrer falling-edge checks compare against.
    /// </summary>
    public SelrafenState State { get; private set; }

    public SelrafenState LastState { get; private set; }


    /// <summary>
    /// Gets the current COM port used for serial communication, if connected.
    /// </summary>
    public string? ComPort => Plc?.ComPort;

    /// <summary>
    /// Last received status (contains input states and 'busy' flag).
    /// </summary>
    public T1.Status? LastStatus => Plc?.LastStatus;

    /// <summary>
    /// Last received error code and text.
    /// </summary>
    public T1Error? LastError => Plc?.LastError;

    protected LegacySelrafenPlc Plc;

    internal LegacySelrafenPlc.ActuatorStates Actuators, LastActuators;
    internal LegacySelrafenPlc.SensorStates[] LastSensors = Array.Empty<LegacySelrafenPlc.SensorStates>();

    internal readonly int ConsiderLastSensorsOpen;
    internal readonly int ConsiderLastSensorsClose;
    internal readonly int ConsiderLastSensorsMW;
    internal readonly FillState AutoStirrer;


    /// <summary>
    /// PLC interface for all input and output, with interlocked switching and sensor state evaluation.
    /// </summary>
    /// <param name="comPort">The PLC COM port.</param>
    /// <param name="sensorDelayOpenMs">Torque sensor turn-off delay time (for open state) in milliseconds.</param>
    /// <param name="sensorDelayCloseMs">Torque sensor turn-off delay time (for closed state) in milliseconds.</param>
    /// <param name="sensorDelayMwMs">Level sensor turn-off delay time (for level indicator above sensor) [since removal from medium] in milliseconds</param>
    /// <param name="autoStirrer">Level at which the medium container stirrer is automatically turned on (when level exceeds). GreaterThan: FillState.Empty is always included.</param>
    /// <param name="parity">The PLC COM port's parity.</param>
    public SelrafenPlc(string comPort, int sensorDelayOpenMs, int sensorDelayCloseMs, int sensorDelayMwMs, FillState autoStirrer = FillState.Half, Parity parity = Parity.Odd)
    {
        Plc = new LegacySelrafenPlc(comPort, parity);
        // Each delay becomes a count of 125 ms samples plus one for the current reading: 500 ms
        // gives 5, 130 ms gives 2 and 0 ms gives 1.
        ConsiderLastSensorsOpen = sensorDelayOpenMs / 125 + 1;
        ConsiderLastSensorsClose = sensorDelayCloseMs / 125 + 1;
        ConsiderLastSensorsMW = sensorDelayMwMs / 125 + 1;
        AutoStirrer = autoStirrer;
        // The history is as long as the longest of the three windows. Initialize and Update write
        // index 0, so it needs at least one entry, which non-negative delays guarantee.
        LastSensors = new LegacySelrafenPlc.SensorStates[Math.Max(Math.Max(ConsiderLastSensorsOpen, ConsiderLastSensorsClose), ConsiderLastSensorsMW)];
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Plc.Dispose();
    }


    /// <summary>
    /// Call once after all infrastructure using this SelrafenPlc is loaded and running (e.g. Window contents are loaded.
    /// Config could be read beforehand).
    /// </summary>
    public async Task Initialize()
    {
        // Ping PLC for availability:
        await Plc.TestConnection();

        // Read initial actuator states:
        Actuators = await Plc.ReadOutputs();
        // Starting equal to the read-back outputs means the first Update writes nothing unless
        // something was switched in between.
        LastActuators = Actuators;

        // Read peristent initial sensor states and propagate:
        var sensors = await Plc.ReadInputs();
        // Only slot 0 holds a real reading here. Older slots keep default values until enough
        // Update calls have shifted readings in.
        LastSensors[0] = sensors;
        State = new SelrafenState(LastSensors, this);
        // State and LastState start out equal, so no stirrer falling edge is seen on the first
        // Update.
        LastState = State;
    }


    /// <summary>
    /// Call once before exit. Sets all outputs to a secure and defined state (all actuators in halt mode, valves kept as they are).
    /// </summary>
    public async Task Shutdown()
    {
        // Only Valves is copied, so every motor, auger, stirrer and pump encodes as off, while
        // V58-V60 follow Valves through WriteOutputs. Actuators and LastActuators are left
        // unchanged.
        await Plc.WriteOutputs(new LegacySelrafenPlc.ActuatorStates()
        {
            Valves = Actuators.Valves
        });
    }


    /// <summary>
    /// Has to be called periodically for the PLC communication and function to work (at least every 300ms to ensure JSC communication).
    /// </summary>
    public async Task Update()
    {
        // Set states interlocked outputs, when further input is required first:
        UpdateInterlocks();

        // If any actuators changed since last write, write them:
        if (Actuators != LastActuators)
        {
            // Record-struct equality compares every field, Valves included. Later edits to
            // Actuators differ from this copy again and are sent on the next Update.
            LastActuators = Actuators;
            await Plc.WriteOutputs(LastActuators);
        }

        // Read sensors:
        var sensors = await Plc.ReadInputs();
        // Array.Copy handles the overlapping ranges, and the oldest reading drops off the end.
        Array.Copy(LastSensors, 0, LastSensors, 1, LastSensors.Length - 1);  // Inches everything down one place: Last[n-1] <- Last[n-2] <- ... <- Last[1] <- Last[0]
        LastSensors[0] = sensors;

        // Update sensor-based state representation:
        var state = new SelrafenState(LastSensors, this);
        // LastState must be taken before State is replaced; otherwise both would hold the new
        // reading and the stirrer edge checks could never fire.
        LastState = State;
        // Outputs changed by the following UpdateInterlocks call are only written on the next
        // Update, after a fresh sensor read.
        State = state;

        // Set states interlocked outputs once more, should sensor states have changed:
        UpdateInterlocks();
    }


    /// <summary>
    /// Set states interlocked outputs, when further input is required first.
    /// </summary>
    protected void UpdateInterlocks()
    {
        // Auger 2 (press cross auger coupling):
        if (!ManualControlMode)
        {
            // Couplings only start downstream augers: Rebler -> Auger1 -> Auger2 -> Auger3, and
            // press cross auger -> Auger2.
            if (State.PressCrossAuger_IsActive)     // happens upon external interference
            {
                if (!State.Auger2_IsActive)
                    StartAuger2();
            }
        }

        // Auger 1 (Rebler coupling):
        if (!ManualControlMode)
        {
            if (State.Rebler_IsActive)
            {
                if (!State.Auger1_IsActive)
                    StartAuger1();
            }
        }

        // Auger 2 (Auger1 coupling):
        if (!ManualControlMode)
        {
            if (State.Auger1_IsActive)
            {
                if (!State.Auger2_IsActive)
                    StartAuger2();
            }
        }

        // Auger 3 (Auger2 coupling):
        if (!ManualControlMode)
        {
            if (State.Auger2_IsActive)
            {
                if (!State.Auger3_IsActive)
                    StartAuger3();
            }
        }

        // Auffangwannenschnecke:
        if (!ManualControlMode)
        {
            if (State.TroughAuger_IsActive)
            {
                if (!State.TroughAuger_HasClearance)
                    StopTroughAuger();
            }
        }

        // Auger 2 & 3:
        if (!ManualControlMode)
        {
            // Auger 2 and 3 are stopped only when neither the press cross auger nor Auger1 reports
            // active, which are exactly the cases StopAuger2 refuses.
            if (!State.PressCrossAuger_IsActive)
            {
                if (!State.Auger1_IsActive)
                {
                    StopAuger2();
                    StopAuger3();
                }
            }
        }

        // Medium pump 1:
        if (State.MP1_IsActive)
        {
            // These clearance stops also run in manual mode. Stopping clears the matching
            // WantActive flag, so a pump that loses clearance while running stays off instead of
            // restarting when clearance returns.
            if (!State.MP1_HasClearance)
                StopMP1();
        }

        // Medium pump 2:
        if (State.MP2_IsActive)
        {
            if (!State.MP2_HasClearance)
                StopMP2();
        }

        // Gradation pump P1/2:
        if (State.P12_IsActive)
        {
            if (!State.P12_HasClearance)
                DisableP12();
        }

        // Recirculation pump P3:
        if (State.P3_IsActive)
        {
            if (!State.P3_HasClearance)
                DisableP3();
        }

        // Water pump P4:
        if (State.P4_IsActive)
        {
            if (!State.P4_HasClearance)
                DisableP4();
        }

        // Filter washing spray nozzle pump P5:
        if (State.P5_IsActive)
        {
            if (!State.P5_HasClearance)
                DisableP5();
        }

        // Sonstige Pumpe P6:
        if (State.P6_IsActive)
        {
            if (!State.P6_HasClearance)
                DisableP6();
        }


        // Medium pump 1 retry on state change of dependednt input:
        if (MP1_WantActive)
        {
            // Pending starts are retried after the stop checks. A retried start clears its
            // WantActive flag, and any exception it throws propagates out of Update or the mode
            // setter that triggered it.
            if (State.MP1_HasClearance)
                StartMP1Forward();
        }

        // Medium pump 2 retry on state change of dependednt input:
        if (MP2_WantActive)
        {
            if (State.MP2_HasClearance)
                StartMP2Forward();
        }

        // Gradation pump P1/2 retry on state change of dependednt input:
        if (P12_WantActive)
        {
            if (State.P12_HasClearance)
                EnableP12();
        }

        // Recirculation pump P3 retry on state change of dependednt input:
        if (P3_WantActive)
        {
            if (State.P3_HasClearance)
                EnableP3();
        }

        // Water pump P4 retry on state change of dependednt input:
        if (P4_WantActive)
        {
            if (State.P4_HasClearance)
                EnableP4();
        }

        // Filter washing spray nozzle pump P5 retry on state change of dependednt input:
        if (P5_WantActive)
        {
            if (State.P5_HasClearance)
                EnableP5();
        }

        // Sonstige Pumpe P6 retry on state change of dependednt input:
        if (P6_WantActive)
        {
            if (State.P6_HasClearance)
                EnableP6();
        }


        // Stirrer MW1:
        if (!ManualControlMode)
        {
            if (State.MW1_Stirrer_IsActive)
            {
                // Stops on an empty container, or when the level falls from at or above
                // AutoStirrer to below it; && binds tighter than ||. This relies on FillState
                // ordering, and a stirrer started below AutoStirrer keeps running until empty.
                if (State.MW1_FillLevel == FillState.Empty ||
                    LastState.MW1_FillLevel >= AutoStirrer &&
                     State.MW1_FillLevel < AutoStirrer)
                {
                    StopStirrerMW1();
                }
            }
        }

        // Stirrer MW2:
        if (!ManualControlMode)
        {
            if (State.MW2_Stirrer_IsActive)
            {
                if (State.MW2_FillLevel == FillState.Empty ||
                    LastState.MW2_FillLevel >= AutoStirrer &&
                     State.MW2_FillLevel < AutoStirrer)
                {
                    StopStirrerMW2();
                }
            }
        }
    }


    public void OpenV(int n) => SetV(n, true);
    public void CloseV(int n) => SetV(n, false);

    protected void SetV(int n, bool val)
    {
        // V58 and above are not reachable here; V58 is switched by SelectMW1 and SelectMW2.
        if (n < 1 || n > 57)
            throw new ArgumentException("Invalid value for n: 1 <= #V <= 57");
        Actuators.SetV(n, val);
    }


    /// <summary>
    /// V58 set selects MW1, and cleared selects MW2.
    /// </summary>
    public void SelectMW1() => Actuators.SetV(58, true);
    public void SelectMW2() => Actuators.SetV(58, false);


    public void StartTroughAuger()
    {
        if (!ManualControlMode)
        {
            if (!State.TroughAuger_HasClearance)
                throw new NoClearanceException("Schnecke Auffangwanne hat keine Freigabe");
        }
        Actuators.TroughAuger = true;
    }
    public void StopTroughAuger() => Actuators.TroughAuger = false;


    public void StartRebler()
    {
        Actuators.Rebler = true;
        // Auger1 follows the Rebler, and Auger1 cascades on to Auger2 and Auger3.
        if (!ManualControlMode)
        {
            StartAuger1();
        }
    }
    public void StopRebler()
    {
        if (!ManualControlMode)
        {
            StopTroughAuger();
        }
        Actuators.Rebler = false;

        if (!ManualControlMode)
        {
            StopAuger1();   // Runs down, if needed anyways
        }
    }


    public void StartStirrerMW1()
    {
        if (!ManualControlMode)
        {
            if (State.MW1_FillLevel == FillState.Empty)
                throw new NoClearanceException("MW1 ist leer");
        }
        Actuators.StirrerMW1 = true;
    }
    public void StopStirrerMW1() => Actuators.StirrerMW1 = false;

    public void StartStirrerMW2()
    {
        if (!ManualControlMode)
        {
            if (State.MW2_FillLevel == FillState.Empty)
                throw new NoClearanceException("MW2 ist leer");
        }
        Actuators.StirrerMW2 = true;
    }
    public void StopStirrerMW2() => Actuators.StirrerMW2 = false;


    public void StartAuger1()
    {
        Actuators.Auger1 = true;
        if (!ManualControlMode)
        {
            StartAuger2();  // Also start Auger2
        }
    }
    public void StopAuger1()
    {
        if (!ManualControlMode)
        {
            // Refused while the Rebler reports active, since the coupling in UpdateInterlocks
            // would start Auger1 again.
            if (State.Rebler_IsActive)
                throw new NoClearanceException("Rebler aktiv");
        }
        Actuators.Auger1 = false;
        if (!ManualControlMode)
        {
            if (!State.PressCrossAuger_IsActive)    // Else, maintain Auger 2 until upon return to manual filling...
                StopAuger2();   // ... Runs down, if needed anyways
        }
    }

    public void StartAuger2()
    {
        Actuators.Auger2 = true;
        if (!ManualControlMode)
        {
            StartAuger3();  // Also start Auger3
        }
    }
    public void StopAuger2()
    {
        if (!ManualControlMode)
        {
            // Either of these would start Auger2 again through the couplings in UpdateInterlocks.
            if (State.PressCrossAuger_IsActive)
                throw new NoClearanceException("Presse-Querschnecke aktiv");

            if (State.Auger1_IsActive)
                throw new NoClearanceException("Förderschnecke 1 aktiv");
        }
        Actuators.Auger2 = false;
        if (!ManualControlMode)
        {
            StopAuger3();   // ... Runs down, if needed anyways
        }
    }

    public void StartAuger3() => Actuators.Auger3 = true;
    public void StopAuger3()
    {
        if (!ManualControlMode)
        {
            // An active Auger2 would start Auger3 again through its coupling.
            if (State.Auger2_IsActive)
                throw new NoClearanceException("Förderschnecke 2 aktiv");
        }
        Actuators.Auger3 = false;
    }


    public void StartWasteDisposal()
    {
        // In manual mode there is no cascade, so all three starts are needed; otherwise the first
        // call already starts the other two.
        StartAuger1();
        StartAuger2();
        StartAuger3();
    }
    public void StopWasteDisposal()
    {
        // Stopped upstream first, since outside manual mode each stop is refused while the auger
        // feeding it reports active.
        StopAuger1();
        StopAuger2();
        StopAuger3();
    }


    public void StartGradationPump() => Actuators.GradationPump = true;  // Does not require PLC retries or interlocking
    public void StopGradationPump() => Actuators.GradationPump = false;


    public void StartMP1Forward()
    {
        // Without full clearance, the start is queued only when both HasDryRunClearance and
        // WantsPathClearance hold, and UpdateInterlocks then retries it on every pass. Anything
        // else is refused outright.
        if (!State.MP1_HasClearance)
        {
            if (!State.MP1_HasDryRunClearance || !State.MP1_WantsPathClearance)
                throw new NoClearanceException("MP1 hat keine Freigabe");
            else
            {
                MP1_WantActive = true;
                return;
            }
        }
        else MP1_WantActive = false;

        // A direction change needs a stop first. This checks the commanded state in Actuators, not
        // the sensed one.
        if (Actuators.MP1 == MotorState.Backward)
            throw new NoClearanceException("MP1 läuft bereits (zurück)");
        Actuators.MP1 = MotorState.Forward;

        if (!ManualControlMode)
        {
            // Relies on FillState ordering: any level at or above AutoStirrer also starts the
            // stirrer.
            if (State.MW1_FillLevel >= AutoStirrer)
                StartStirrerMW1();  // Also start Stirrer
        }
    }
    public void StartMP1Backward()
    {
        // A backward start is never queued; it drops any pending forward request and needs full
        // clearance now.
        MP1_WantActive = false;

        if (!State.MP1_HasClearance)
            throw new NoClearanceException("MP1 hat keine Freigabe");

        if (Actuators.MP1 == MotorState.Forward)
            throw new NoClearanceException("MP1 läuft bereits (vor)");
        Actuators.MP1 = MotorState.Backward;
    }
    public void StopMP1()
    {
        MP1_WantActive = false;
        Actuators.MP1 = MotorState.Halt;
        if (!ManualControlMode)
        {
            StopStirrerMW1();  // Also stop Stirrer
        }
    }


    public void StartMP2Forward()
    {
        if (!State.MP2_HasClearance)
        {
            if (!State.MP2_HasDryRunClearance || !State.MP2_WantsPathClearance)
                throw new NoClearanceException("MP2 hat keine Freigabe");
            else
            {
                MP2_WantActive = true;
                return;
            }
        }
        else MP2_WantActive = false;

        if (Actuators.MP2 == MotorState.Backward)
            throw new NoClearanceException("MP2 läuft bereits (zurück)");
        Actuators.MP2 = MotorState.Forward;

        if (!ManualControlMode)
        {
            if (State.MW2_FillLevel >= AutoStirrer)
                StartStirrerMW2();  // Also start Stirrer
        }
    }
    public void StartMP2Backward()
    {
        MP2_WantActive = false;

        if (!State.MP2_HasClearance)
            throw new NoClearanceException("MP2 hat keine Freigabe");

        if (Actuators.MP2 == MotorState.Forward)
            throw new NoClearanceException("MP2 läuft bereits (vor)");
        Actuators.MP2 = MotorState.Backward;
    }
    public void StopMP2()
    {
        MP2_WantActive = false;
        Actuators.MP2 = MotorState.Halt;
        if (!ManualControlMode)
        {
            StopStirrerMW2();  // Also stop Stirrer
        }
    }


    /// <summary>
    /// P12 to P6 only run forward, so there is no direction check; queueing works as for MP1.
    /// </summary>
    public void EnableP12()
    {
        if (!State.P12_HasClearance)
        {
            if (!State.P12_HasDryRunClearance || !State.P12_WantsPathClearance)
                throw new NoClearanceException("P1/2 hat keine Freigabe");
            else
            {
                P12_WantActive = true;
                return;
            }
        }
        else P12_WantActive = false;

        if (!State.P12_HasClearance)
            throw new NoClearanceException("P1/2 hat keine Freigabe");
        Actuators.P12 = MotorState.Forward;
    }
    public void DisableP12()
    {
        P12_WantActive = false;
        Actuators.P12 = MotorState.Halt;
    }



    public void EnableP3()
    {
        if (!State.P3_HasClearance)
        {
            if (!State.P3_HasDryRunClearance || !State.P3_WantsPathClearance)
                throw new NoClearanceException("P3 hat keine Freigabe");
            else
            {
                P3_WantActive = true;
                return;
            }
        }
        else P3_WantActive = false;

        Actuators.P3 = MotorState.Forward;
    }
    public void DisableP3()
    {
        P3_WantActive = false;
        Actuators.P3 = MotorState.Halt;
    }


    public void EnableP4()
    {
        if (!State.P4_HasClearance)
        {
            if (!State.P4_HasDryRunClearance || !State.P4_WantsPathClearance)
                throw new NoClearanceException("P4 hat keine Freigabe");
            else
            {
                P4_WantActive = true;
                return;
            }
        }
        else P4_WantActive = false;

        Actuators.P4 = MotorState.Forward;
    }
    public void DisableP4()
    {
        P4_WantActive = false;
        Actuators.P4 = MotorState.Halt;
    }


    public void EnableP5()
    {
        if (!State.P5_HasClearance)
        {
            if (!State.P5_HasDryRunClearance || !State.P5_WantsPathClearance)
                throw new NoClearanceException("P5 hat keine Freigabe");
            else
            {
                P5_WantActive = true;
                return;
            }
        }
        else P5_WantActive = false;

        Actuators.P5 = MotorState.Forward;
    }
    public void DisableP5()
    {
        P5_WantActive = false;
        Actuators.P5 = MotorState.Halt;
    }


    public void EnableP6()
    {
        if (!State.P6_HasClearance)
        {
            if (!State.P6_HasDryRunClearance || !State.P6_WantsPathClearance)
                throw new NoClearanceException("P6 hat keine Freigabe");
            else
            {
                P6_WantActive = true;
                return;
            }
        }
        else P6_WantActive = false;

        Actuators.P6 = MotorState.Forward;
    }
    public void DisableP6()
    {
        P6_WantActive = false;
        Actuators.P6 = MotorState.Halt;
    }
}
