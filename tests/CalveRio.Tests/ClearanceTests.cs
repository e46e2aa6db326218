using CalveRio.Helpers;
using CalveRio.Helpers.Plc;

namespace CalveRio.Tests;

public class ClearanceTests : PlcTest
{
    // RW014 bits 0–2 (MW1 level sensors) and the level that SelrafenState makes of them
    private const ushort MW1ThreeQuarter = 0b010, MW1Quarter = 0b100, MW1Full = 0b001;

    /// <summary>MP1 from MW1 to press 1: V1, V6, V51 open, the rest of that mask closed.</summary>
    private void OpenPathMP1ToPress1()
    {
        // Uses the Plc field that Connect sets, so this may only be called after Connect.
        Plc.OpenV(1);
        Plc.OpenV(6);
        Plc.OpenV(51);
    }

    [Fact]
    public async Task StartMP1Forward_WithPathAndMW1Filled_StartsPumpAndStirrer()
    {
        StandIn["RW014"] = MW1ThreeQuarter;
        var plc = await Connect();
        OpenPathMP1ToPress1();
        await plc.Update();

        plc.StartMP1Forward();
        await plc.Update();

        // Whole-word equality also proves that no other output in RW004 or RW005 was set, V58
        // included.
        Assert.Equal(0b0010, StandIn["RW004"]);   // MP1 forward
        Assert.Equal(0b1000, StandIn["RW005"]);   // stirrer MW1
    }

    [Fact]
    public async Task StartMP1Forward_BelowAutoStirrer_LeavesStirrerOff()
    {
        // A quarter level still passes the dry-run check, because the pump starts, but it is below
        // the level at which the stirrer comes on with MP1.
        StandIn["RW014"] = MW1Quarter;
        var plc = await Connect();
        OpenPathMP1ToPress1();
        await plc.Update();

        // No Update here: the assertions below read the state straight after the command.
        plc.StartMP1Forward();

        Assert.True(plc.State.MP1_IsActive);
        Assert.False(plc.State.MW1_Stirrer_IsActive);
    }

    [Fact]
    public async Task StartMP1Forward_WithoutDryRunOrPathClearance_Throws()
    {
        // RW014 is 0, so MW1 reads empty and the dry-run check fails even though the path is open.
        var plc = await Connect();                  // MW1 empty
        OpenPathMP1ToPress1();
        await plc.Update();
        var error = Assert.Throws<NoClearanceException>(plc.StartMP1Forward);
        Assert.Equal("MP1 hat keine Freigabe", error.Message);

        // MW1 is filled now, so this refusal comes from the press 1 clearance alone; a refused
        // start also leaves MP1_WantActive false.
        StandIn["RW014"] = MW1ThreeQuarter | 0b0100_0000;   // press 1 without clearance
        await plc.Update();
        Assert.Throws<NoClearanceException>(plc.StartMP1Forward);
        Assert.False(plc.MP1_WantActive);
    }

    [Fact]
    public async Task StartMP1Forward_PathWantedNotYetOpen_WaitsThenStartsOnUpdate()
    {
        StandIn["RW014"] = MW1ThreeQuarter;
        // The valves are opened after this, so the first Update gives one open reading of three;
        // the pump waits as wanted until the next two agree.
        var plc = await Connect(sensorDelayOpenMs: 250);   // 3 readings
        OpenPathMP1ToPress1();
        await plc.Update();

        plc.StartMP1Forward();
        Assert.True(plc.MP1_WantActive);
        Assert.False(plc.State.MP1_IsActive);

        await plc.Update();
        await plc.Update();
        Assert.False(plc.MP1_WantActive);
        Assert.Equal(MotorState.Forward, plc.State.MP1_State);
        await plc.Update();
        Assert.Equal(0b0010, StandIn["RW004"]);
    }

    [Fact]
    public async Task Overrides_LiftDryRunAndPathClearances()
    {
        var plc = await Connect();
        OpenPathMP1ToPress1();
        await plc.Update();
        plc.OverrideDryRunClearances = true;
        plc.StartMP1Forward();                  // MW1 empty
        Assert.Equal(MotorState.Forward, plc.State.MP1_State);

        // Filling MW1, dropping the dry-run override and closing V1 leaves the path as the only
        // missing clearance, which the path override then lifts.
        StandIn["RW014"] = MW1ThreeQuarter;
        plc.OverrideDryRunClearances = false;
        plc.StopMP1();
        plc.CloseV(1);
        await plc.Update();
        plc.OverridePathClearances = true;
        plc.StartMP1Forward();                  // no path
        Assert.Equal(MotorState.Forward, plc.State.MP1_State);
    }

    [Fact]
    public async Task EnableP4_ToTank1_NeedsTank1NotFull()
    {
        // RW016 bit 1 is the T1 full sensor.
        StandIn["RW016"] = 0b10;   // T1 full
        var plc = await Connect();
        foreach (int n in new[] { 47, 46, 10, 23 })   // P4 to T1
            plc.OpenV(n);
        await plc.Update();
        // The path to T1 is open, so the refusal comes from T1 being full.
        Assert.Throws<NoClearanceException>(plc.EnableP4);

        StandIn["RW016"] = 0;
        await plc.Update();
        plc.EnableP4();
        await plc.Update();
        Assert.Equal(0b100_0000, StandIn["RW004"]);
    }

    [Fact]
    public async Task Update_StopsStirrer_WhenLevelFallsBelowAutoStirrer()
    {
        StandIn["RW014"] = MW1ThreeQuarter;
        var plc = await Connect();
        plc.StartStirrerMW1();
        await plc.Update();

        StandIn["RW014"] = MW1Quarter;
        // This Update reads the low level and stops the stirrer in the state; RW005 goes to 0 only
        // after the next Update writes it.
        await plc.Update();
        Assert.False(plc.State.MW1_Stirrer_IsActive);
        await plc.Update();
        Assert.Equal(0, StandIn["RW005"]);
    }

    [Fact]
    public async Task Update_StopsTroughAuger_WhenSelectedMWIsFull()
    {
        StandIn["RW014"] = MW1ThreeQuarter;
        var plc = await Connect();
        plc.SelectMW1();
        plc.StartRebler();
        await plc.Update();
        plc.StartTroughAuger();
        await plc.Update();
        Assert.True(plc.State.TroughAuger_IsActive);

        StandIn["RW014"] = MW1Full;
        await plc.Update();
        Assert.False(plc.State.TroughAuger_IsActive);
    }
}
