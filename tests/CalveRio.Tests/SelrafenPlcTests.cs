using CalveRio.Helpers;
using CalveRio.Helpers.Plc;

namespace CalveRio.Tests;

public class SelrafenPlcTests : PlcTest
{
    [Fact]
    public async Task Initialize_ReadsThePlant()
    {
        // Bit 1 reads as MW1 three-quarter and bit 6 as press 1 without clearance.
        StandIn["RW014"] = 0b0100_0010;     // MW1 above "half", MW2 empty, press 1 without clearance
        StandIn["RW016"] = 0b10;            // T1 full

        var state = (await Connect()).State;

        Assert.Equal(FillState.ThreeQuarter, state.MW1_FillLevel);
        Assert.Equal(FillState.Empty, state.MW2_FillLevel);
        Assert.False(state.Press1_HasClearance);
        Assert.True(state.Press2_HasClearance);
        Assert.Equal(FillState.Full, state.T1_FillLevel);
        Assert.Equal(FillState.Unknown, state.T2_FillLevel);
        Assert.All(Enumerable.Range(1, 57), n => Assert.True(state.Valve_IsClosed(n)));
        Assert.True(state.MW2_IsSelected);
        Assert.False(state.MW1_IsSelected);
    }

    [Fact]
    public async Task State_InvalidLevelReading_ShowsInvalidLevel()
    {
        var plc = await Connect(sensorDelayMwMs: 125);     // 2 readings
        var half = plc.LastSensors[0] with { FillLevelMW1 = FillState.Half, FillLevelMW2 = FillState.Invalid };

        // The state is built straight from two readings: MW1 is invalid in one of them and MW2 in
        // both, and both levels come out Invalid.
        var state = new SelrafenState([half with { FillLevelMW1 = FillState.Invalid }, half], plc);

        Assert.Equal(FillState.Invalid, state.MW1_FillLevel);     // one of two readings invalid
        Assert.Equal(FillState.Invalid, state.MW2_FillLevel);     // all readings invalid
    }

    [Fact]
    public async Task StartRebler_WritesReblerAndAugers_AndHoldsAuger1()
    {
        var plc = await Connect();

        plc.StartRebler();
        await plc.Update();

        // Bit 1 is the rebler and bits 5–7 are augers 2, 3 and 1; while the rebler runs, auger 1
        // may not be stopped.
        Assert.Equal(0b1110_0010, StandIn["RW005"]);   // rebler, augers 2, 3, 1
        Assert.Throws<NoClearanceException>(plc.StopAuger1);
    }

    [Fact]
    public async Task ManualControlMode_DropsTheCouplings()
    {
        var plc = await Connect();
        plc.ManualControlMode = true;

        plc.StartRebler();
        await plc.Update();
        // Without the couplings only the rebler bit is written, and auger 1 can be stopped again.
        Assert.Equal(0b0000_0010, StandIn["RW005"]);

        plc.StartAuger1();
        plc.StopAuger1();
        Assert.False(plc.State.Auger1_IsActive);
    }

    [Fact]
    public async Task SelectMW1_SelectsMW1AfterUpdate()
    {
        var plc = await Connect();

        plc.SelectMW1();
        await plc.Update();

        Assert.True(plc.State.MW1_IsSelected);
        Assert.False(plc.State.MW2_IsSelected);
    }

    [Fact]
    public async Task Shutdown_HaltsEveryMotor_KeepsTheValves()
    {
        StandIn["RW014"] = 0b010;
        var plc = await Connect();
        plc.OpenV(3);
        plc.SelectMW1();
        plc.StartRebler();
        plc.StartStirrerMW1();
        plc.OverridePathClearances = true;
        plc.EnableP6();
        await plc.Update();

        await plc.Shutdown();

        // The valve V3 (RW000 bit 2) and V58 from SelectMW1 (RW005 bit 2) stay set, while every
        // motor bit is cleared.
        Assert.Equal(0b100, StandIn["RW000"]);
        Assert.Equal(0, StandIn["RW004"]);
        Assert.Equal(0b100, StandIn["RW005"]);   // V58 only
    }

    [Fact]
    public async Task OpenV_ShowsOpenAfterUpdate_AndOnlyValves1To57()
    {
        var plc = await Connect();

        plc.OpenV(57);
        await plc.Update();

        Assert.True(plc.State.Valve_IsOpen(57));
        // Valve numbers outside 1–57 are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => plc.OpenV(58));
        Assert.Throws<ArgumentException>(() => plc.CloseV(0));
    }

    [Fact]
    public async Task SensorDelay_ShowsValveMovingUntilEnoughReadingsAgree()
    {
        var plc = await Connect(sensorDelayOpenMs: 250);   // 3 readings

        plc.OpenV(5);
        await plc.Update();
        // With three readings needed, V5 reads as moving after the first and second Update and as
        // open after the third.
        Assert.True(plc.State.Valve_IsTransitioning(5));
        await plc.Update();
        Assert.True(plc.State.Valve_IsTransitioning(5));
        await plc.Update();
        Assert.True(plc.State.Valve_IsOpen(5));
    }

    [Fact]
    public async Task PlcNotRunning_UpdateThrows()
    {
        var plc = await Connect();

        // In ERROR mode the message carries the error text; in HALT mode it names the error code
        // instead.
        StandIn.Mode = (int)T1.Mode.ERROR;
        StandIn.ErrorCode = (int)T1Error.IO_NO_ANSWER;
        var error = await Assert.ThrowsAsync<T1Exception>(plc.Update);
        Assert.Contains("I/O no answer", error.Message);

        StandIn.Mode = (int)T1.Mode.HALT;
        error = await Assert.ThrowsAsync<T1Exception>(plc.Update);
        Assert.Contains("IO_NO_ANSWER", error.Message);
    }
}
