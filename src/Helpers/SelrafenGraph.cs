/*
 * Builds the plant's flow network: troughs, pumps, tanks, heat exchangers, presses and numbered
 * valves, joined by pipes and placed at hand-tuned drawing coordinates. It also turns each "PATH_"
 * shortcut key into a source, pump, optional waypoint and sink. Routing goes through GetFreePath,
 * which uses PathCost to rank candidates and skips sinks and locked valves. AddPath and RemovePath
 * keep the selected-path list and the plant's valve commands in step. The pump and valve lambdas
 * read that same list to decide what they report. The two colouring methods walk the graph with
 * TraverseSubgraph and set pipe highlights and flow arrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CalveRio.Helpers.Pipeline;

namespace CalveRio.Helpers;

/// <summary>
/// Only the nodes other code needs to reach later are kept in the readonly fields. Every other
/// joint and valve stays a local variable of the constructor and exists only inside the graph.
/// </summary>
public class SelrafenGraph : Graph
{
    public readonly Trough MW1;
    public readonly Trough MW2;
    public readonly Pump MP1;
    public readonly Pump MP2;
    public readonly Pump P12;
    public readonly Pump P3;
    public readonly Pump P4;
    public readonly Pump P5;
    public readonly Pump P6;
    public readonly EncasedAuger Auger1;
    public readonly EncasedAuger Auger3;
    public readonly Press Press1;
    public readonly Press Press2;
    public readonly Tank Tank1;
    public readonly Tank Tank2;
    public readonly Tank Tank3;
    public readonly Tank Tank4;
    public readonly Tank Tank5;
    public readonly Tank Tank6;
    public readonly Tank Tank7;
    public readonly Tank Tank8;
    public readonly Tank Tank9;
    /// <summary>
    /// V5, V7, V6 and V8 are the first valves of Ltg. 1, 2, 3 and 4. The shortcut builder below
    /// uses them as waypoints.
    /// </summary>
    public readonly Valve V5, V6, V7, V8;
    /// <summary>
    /// Maps a shortcut key to its source, the pump that drives it, an optional waypoint (null when
    /// the key names no line) and its sink. Only keys whose names the constructor could fully
    /// decode get an entry.
    /// </summary>
    public readonly Dictionary<SelrafenPlant.ShortcutKey, (ISource Src, Pump Pump, INode? Wp, ISink Dst)> PathShortcuts;

    /// <summary>
    /// Shared state. The pump and valve lambdas built in the constructor and in CreateValve read it
    /// each time they are called, so AddPath and RemovePath change what those nodes report without
    /// touching the nodes.
    /// </summary>
    readonly List<Path> _selectedPaths = new();
    public IEnumerable<Path> SelectedPaths => _selectedPaths;

    public SelrafenGraph()
    {
        // Layout coordinates in drawing units. Most are offsets from a few anchors, so moving an
        // anchor shifts every dependent row or column with it.
        double p_mw2_x = -118;
        double p_mw1_x = -94;
        // Midpoint of the two trough columns: (-94 + -118) / 2 = -106. The rebler, switcher and
        // augers are placed relative to it.
        double p_mw_center_x = (p_mw1_x + p_mw2_x) / 2;
        double p_mw_y = -46;
        double p_mw_row_y = -10;
        double tank_y = -30;
        double p_mw_row2_y = 16;
        double p_mw_row3_y = p_mw_row2_y + 6;
        double p_mw_pipes_down_x_l = -34;
        double p_mw_pipes_down_x = p_mw_pipes_down_x_l + 6;
        double p_press_row1_y = 30;
        double p_press_row2_y = p_press_row1_y + 6;
        double p_mw_pipes_down_y = tank_y + 36;
        double p_ltg6_y = -54;
        double p_ltg7_y = p_ltg6_y - 6;
        double p_press_row3_y = p_press_row1_y - 6;
        double p_press_row4_y = p_press_row2_y + 6;
        // Inlet valves sit halfway between the tank tops and Ltg. 6: (-30 - 10 + -54) / 2 + 1 =
        // -46.
        double p_tank_in_y = (tank_y - 10 + p_ltg6_y) / 2 + 1;
        // The heat-exchanger column lies 36 units left of the down pipes: -34 - 36 = -70.
        double p_wt_x = p_mw_pipes_down_x_l - 36;
        double WW_Y = -41;
        // The must exchanger row is 27 units below the warm-water row: -41 + 27 = -14.
        double MW_Y = WW_Y + 27;
        double p_mp2_joint_x = p_wt_x + 8;
        double p_u_start_x = -7;
        double p_t2_x = p_u_start_x + 16;
        double p_t3_x = p_t2_x + 16;
        // Tanks are 16 apart, with 6 extra before tank 4 and tank 6. The columns are -7, 9, 25,
        // 47, 63, 85, 101, 117 and 133. The extra gaps hold the splitting valves 28/29 at x 36 and
        // 34/35 at x 74.
        double p_t4_x = p_t3_x + 16 + 6;
        double p_t5_x = p_t4_x + 16;
        double p_t6_x = p_t5_x + 16 + 6;
        double p_t7_x = p_t6_x + 16;
        double p_t8_x = p_t7_x + 16;
        double p_t9_x = p_t8_x + 16;
        // These are ints, so the press midpoint uses integer division: (-15 + 23) / 2 = 4. That
        // puts the two press joint columns at 1 and 7.
        int p_pres_y = 58;
        int p_pres1_x = -15;
        int p_pres2_x = 23;

        // Every state lambda here reads App.Plant when it is called, not at construction. When no
        // plant is loaded the lambda falls back to false, Halt or Unknown.
        Nodes.Add(new EntryTrough("Auffangwanne", p_mw1_x + 14, p_mw_y-20, () => App.Plant?.State.TroughAuger_IsActive ?? false));

        Auger1 = new EncasedAuger("", p_mw_center_x-19, p_mw_y, () => App.Plant?.State.Auger1_IsActive ?? false, 0, true);
        EncasedAuger crossAuger = new EncasedAuger("Pressen-\nQuerschnecke", p_mw_center_x-39, p_mw_y, () => App.Plant?.State.PressCrossAuger_IsActive ?? false, 180, false);
        Auger3 = new EncasedAuger("", p_mw_center_x-23, p_mw_y-24, () => App.Plant?.State.Auger3_IsActive ?? false, 135, true);
        ConveyorBelt belt = new ConveyorBelt("", p_mw_center_x-29, p_mw_y-8, () => App.Plant?.State.Auger2_IsActive ?? false);
        Nodes.Add(belt);
        Nodes.Add(Auger1);
        Nodes.Add(crossAuger);
        Nodes.Add(Auger3);

        Rebler rebler = new Rebler("Rebler", p_mw_center_x, p_mw_y, () => App.Plant?.State.Rebler_IsActive ?? false);
        Nodes.Add(rebler);
        // The selection lambdas return 1 for MW1, 2 for MW2 and 0 otherwise, including when there
        // is no plant. MW1 wins if both flags are set.
        Switcher MWSwitch = new Switcher("", p_mw_center_x, p_mw_y+12, ()=> App.Plant?.State.MW1_IsSelected==true ? 1 : App.Plant?.State.MW2_IsSelected==true ? 2 : 0, () => App.Plant?.State.MW1_WantSelected==true ? 1 : App.Plant?.State.MW2_WantSelected==true ? 2 : 0);
        Nodes.Add(MWSwitch);

        MW1 = new Trough("MW1", p_mw1_x, p_mw_row_y - 14, true, () => App.Plant?.State.MW1_FillLevel ?? FillState.Unknown, () => App.Plant?.State.MW1_Stirrer_IsActive ?? false);
        MW2 = new Trough("MW2", p_mw2_x, p_mw_row_y - 14, false, () => App.Plant?.State.MW2_FillLevel ?? FillState.Unknown, () => App.Plant?.State.MW2_Stirrer_IsActive ?? false);

        // The last lambda tells whether the node passed in lies on any selected path. It is
        // evaluated live against _selectedPaths.
        MP1 = new Pump("MP1", p_mw1_x, p_mw_row_y, () => App.Plant?.State.MP1_State ?? MotorState.Halt,() => App.Plant?.State.MP1_HasClearance ?? false,
            x=>SelectedPaths.Any(p=>p.Contains(x)));
        MP2 = new Pump("MP2", p_mw2_x, p_mw_row_y, () => App.Plant?.State.MP2_State ?? MotorState.Halt,() => App.Plant?.State.MP2_HasClearance ?? false,
            x=>SelectedPaths.Any(p=>p.Contains(x)));
        // Each mixer pump ends in a joint 8 units below it. From there two valves branch off, so
        // either pump can reach either distribution row.
        PipeJoin p_mp1_joint0 = new(p_mw1_x,p_mw_row_y + 8); PipeJoin p_mp2_joint0 = new(p_mw2_x,p_mw_row_y + 8);
        CreateOutlet(MW1, MP1);
        CreateOutlet(MW2, MP2);
        CreatePipe(MP1, p_mp1_joint0);
        CreatePipe(MP2, p_mp2_joint0);

        // Valves 1–4 cross the pumps over. MP1 reaches valves 1 and 4 and MP2 reaches valves 2 and
        // 3. Valves 1 and 3 meet on row 2 and valves 2 and 4 meet on row 3, so each pump can use
        // either row.
        ControlledValve p_mw1_ltg1 = CreateValve(1, p_mw1_x, p_mw_row_y + 16, 2);
        ControlledValve p_mw2_ltg1 = CreateValve(2, p_mw2_x, p_mw_row_y + 16, 0);
        ControlledValve p_mw2_ltg3 = CreateValve(3, p_mw2_x + 6, p_mw_row_y + 16, 2);
        ControlledValve p_mw1_ltg3 = CreateValve(4, p_mw1_x - 6, p_mw_row_y + 16, 0);
        CreatePipe(p_mp1_joint0, p_mw1_ltg1); CreatePipe(p_mp1_joint0, p_mw1_ltg3);
        CreatePipe(p_mp2_joint0, p_mw2_ltg1); CreatePipe(p_mp2_joint0, p_mw2_ltg3);

        // Row 2 ends at p_mp2_joint1, which leads to V5 (Ltg. 1) and V6 (Ltg. 3). Row 3 ends at
        // p_mp2_joint2, which leads to V7 (Ltg. 2) and V8 (Ltg. 4).
        PipeJoin p_mp1_joint1 = new(p_mw1_x,p_mw_row2_y); PipeJoin p_mp2_joint1 = new(p_mp2_joint_x,p_mw_row2_y);
        PipeJoin p_mp1_joint2 = new(p_mw1_x-6,p_mw_row3_y); PipeJoin p_mp2_joint2 = new(p_mp2_joint_x-6,p_mw_row3_y);
        CreatePipe(p_mw1_ltg1, p_mp1_joint1, true); CreatePipe(p_mw2_ltg3, p_mp1_joint1, true);
        CreatePipe(p_mp1_joint1, p_mp2_joint1, true);
        CreatePipe(p_mw2_ltg1, p_mp1_joint2, true); CreatePipe(p_mw1_ltg3, p_mp1_joint2, true);
        CreatePipe(p_mp1_joint2, p_mp2_joint2, true);

        V5 = CreateValve(5, p_mp2_joint_x+6, p_mw_row2_y, 1);
        V6 = CreateValve(6, p_mp2_joint_x+6, p_mw_row3_y +8, 3);
        V7 = CreateValve(7, p_mp2_joint_x+6, p_mw_row3_y, 3);
        V8 = CreateValve(8, p_mp2_joint_x-6 , p_mw_row3_y +8, 0);
        // Valve 9 sits at the foot of Ltg. 2. Through p_mp_ltg1_joint0 it shares a joint with
        // valve 10, where Ltg. 5 from the tank pumps comes in.
        ControlledValve p_mw_ltg2 = CreateValve(9, p_mw_pipes_down_x, p_mw_pipes_down_y + 8, 2);
        CreatePipe(p_mp2_joint1, V5); CreatePipe(p_mp2_joint1, V6, true); CreatePipe(p_mp2_joint2, V7); CreatePipe(p_mp2_joint2, V8); CreatePipe(V7, p_mw_ltg2, label: "Ltg. 2", labelX: 6);

        // Ltg. 1 arrives at the west joint, which branches to valves 12 and 15. Ltg. 2 and Ltg. 5
        // arrive at the east joint, which branches to valves 11 and 13.
        PipeJoin p_mp_ltg1_joint1 = new(p_mw_pipes_down_x_l, MW_Y + 8);
        PipeJoin p_mp_ltg1_joint2 = new(p_mw_pipes_down_x, MW_Y + 14);
        PipeJoin p_mp_ltg1_joint0 = new(p_mw_pipes_down_x, p_mw_pipes_down_y);
        CreatePipe(V5, p_mp_ltg1_joint1, label: "Ltg. 1", labelX: 6);
        CreatePipe(p_mw_ltg2, p_mp_ltg1_joint0);
        CreatePipe(p_mp_ltg1_joint0, p_mp_ltg1_joint2);

        // Valves 12 and 13 bypass the heat exchangers, going straight to the Ltg. 7 and Ltg. 6
        // joints. Valves 15 and 11 go into the exchanger block, and 16 and 14 bring flow back from
        // it on the west and east side.
        ControlledValve p_mw1_ltg4 = CreateValve(10, p_mw_pipes_down_x + 8, p_mw_pipes_down_y, 3);
        ControlledValve p_mw1_ltg5 = CreateValve(11, p_mw_pipes_down_x_l - 6, MW_Y+14, 3);
        ControlledValve p_mw2_ltg4 = CreateValve(12, p_mw_pipes_down_x_l, MW_Y, 0);
        ControlledValve p_mw2_ltg5 = CreateValve(13, p_mw_pipes_down_x, MW_Y, 2);
        ControlledValve p_mw2_ltg7 = CreateValve(14, p_mw_pipes_down_x_l - 6, MW_Y-8, 3);
        ControlledValve p_mw1_ltg7 = CreateValve(15, p_mw_pipes_down_x_l - 6, MW_Y+8, 1);
        ControlledValve p_mw1_ltg6= CreateValve(16, p_mw_pipes_down_x_l - 6, MW_Y -14, 1);
        CreatePipe(p_mw1_ltg4, p_mp_ltg1_joint0);
        CreatePipe(p_mp_ltg1_joint2, p_mw1_ltg5);
        CreatePipe(p_mp_ltg1_joint1, p_mw1_ltg7);
        CreatePipe(p_mp_ltg1_joint1, p_mw2_ltg4);
        CreatePipe(p_mp_ltg1_joint2, p_mw2_ltg5);

        // Joint chain for the west side (toward Ltg. 7) and the east side (toward Ltg. 6). Valves
        // 20 and 21 add a second return from the warm-water exchanger one row further up.
        PipeJoin p_mp_ltg2_joint_w = new(p_mw_pipes_down_x_l, MW_Y - 14);
        PipeJoin p_mp_ltg2_joint_e = new(p_mw_pipes_down_x, MW_Y - 8);
        CreatePipe(p_mw2_ltg4, p_mp_ltg2_joint_w);
        CreatePipe(p_mw2_ltg5, p_mp_ltg2_joint_e);
        CreatePipe(p_mw1_ltg6, p_mp_ltg2_joint_w);
        CreatePipe(p_mw2_ltg7, p_mp_ltg2_joint_e);

        ControlledValve p_mw1_ltg8 = CreateValve(20, p_mw_pipes_down_x_l - 6, WW_Y -14, 1);
        ControlledValve p_mw1_ltg9= CreateValve(21, p_mw_pipes_down_x_l - 6, WW_Y -8, 3);
        PipeJoin p_mp_ltg3_joint_w = new(p_mw_pipes_down_x_l, WW_Y - 14);
        PipeJoin p_mp_ltg3_joint_e = new(p_mw_pipes_down_x, WW_Y - 8);
        CreatePipe(p_mp_ltg2_joint_w, p_mp_ltg3_joint_w);
        CreatePipe(p_mp_ltg2_joint_e, p_mp_ltg3_joint_e);
        CreatePipe(p_mw1_ltg8, p_mp_ltg3_joint_w);
        CreatePipe(p_mw1_ltg9, p_mp_ltg3_joint_e);

        // Valves 11 and 15 meet at p_wt_joint_most. From there valve 18 leads to WT Most and valve
        // 17 leads past it to WT Warmwasser. WT Most's outlet returns through valves 14/16 or goes
        // on through valve 19 to WT Warmwasser. WT Warmwasser returns through valves 20/21.
        HeatExchanger p_wt_most = new("WT Most", p_wt_x, MW_Y);
        HeatExchanger p_wt_ww = new("WT Warmwasser", p_wt_x, WW_Y);
        ControlledValve p_wtm_most = CreateValve(17, p_wt_x+14, MW_Y, 2);
        ControlledValve p_wtm_ww = CreateValve(18, p_wt_x+8, MW_Y+8, 3);
        ControlledValve p_wtww_mitte = CreateValve(19, p_wt_x+8, (MW_Y+WW_Y)/2, 0);
        PipeJoin p_wt_joint_most = new(p_wt_x+24, MW_Y + 8);
        PipeJoin p_wt_joint_most_n = new(p_wt_x+14, MW_Y + 8);
        PipeJoin p_wt_joint_ww = new(p_wt_x+8, MW_Y - 8);
        PipeJoin p_wt_joint_ww_n = new(p_wt_x+24, MW_Y - 8);
        PipeJoin p_wt_joint_mitte = new(p_wt_x+8, WW_Y + 8);
        PipeJoin p_wt_joint_mitte_n = new(p_wt_x+24, WW_Y - 8);
        CreatePipe(p_mw1_ltg5, p_wt_joint_most);
        CreatePipe(p_mw1_ltg7, p_wt_joint_most);
        CreatePipe(p_wt_joint_most, p_wt_joint_most_n);
        CreatePipe(p_wt_joint_ww_n, p_mw2_ltg7, true);
        CreatePipe(p_wt_joint_ww_n, p_mw1_ltg6, true);
        CreatePipe(p_wt_joint_mitte_n, p_mw1_ltg8, true);
        CreatePipe(p_wt_joint_mitte_n, p_mw1_ltg9, true);
        CreatePipe(p_wt_ww,p_wt_joint_mitte_n,true);
        CreatePipe(p_wt_most,p_wt_joint_ww, true);
        CreatePipe(p_wt_joint_ww, p_wt_joint_ww_n);
        CreatePipe(p_wt_joint_most_n, p_wtm_ww);
        CreatePipe(p_wtm_ww, p_wt_most);
        CreatePipe(p_wt_joint_most_n, p_wtm_most);
        CreatePipe(p_wt_joint_ww, p_wtww_mitte);
        CreatePipe(p_wtm_most, p_wt_joint_mitte, true);
        CreatePipe(p_wtww_mitte, p_wt_joint_mitte);
        CreatePipe(p_wt_joint_mitte, p_wt_ww);

        // Each tank gets two inlet valves. The left one taps Ltg. 7 at x - 3 and the right one
        // taps Ltg. 6 at x + 3. The header joints of one tank feed the next tank's joints.
        PipeJoin p_joint_t1_to_joint_l = new(p_u_start_x-3, p_ltg7_y);
        PipeJoin p_joint_t1_to_joint_r = new(p_u_start_x+3, p_ltg6_y);
        ControlledValve p_t1_in_to_joint_l = CreateValve(22, p_u_start_x-3, p_tank_in_y, 0);
        ControlledValve p_t1_in_to_joint_r = CreateValve(23, p_u_start_x+3, p_tank_in_y, 2);
        // Tank numbers are 1-based and are used by CreateTank to index the plant's fill-level
        // array. Inlet valve numbers run 22–43, with two per tank.
        Tank1 = CreateTank(1, p_u_start_x, tank_y, 35000);
        CreatePipe(p_mp_ltg3_joint_w, p_joint_t1_to_joint_l, true, "Ltg. 7", 10);
        CreatePipe(p_mp_ltg3_joint_e, p_joint_t1_to_joint_r, true, "Ltg. 6", 4);
        CreatePipe(p_joint_t1_to_joint_l, p_t1_in_to_joint_l);
        CreatePipe(p_joint_t1_to_joint_r, p_t1_in_to_joint_r);
        CreateInlet(p_t1_in_to_joint_l, Tank1, false);  CreateInlet(p_t1_in_to_joint_r, Tank1, false);

        PipeJoin p_joint_t2_to_joint_l = new(p_t2_x-3, p_ltg7_y);
        PipeJoin p_joint_t2_to_joint_r = new(p_t2_x+3, p_ltg6_y);
        ControlledValve p_t2_in_to_joint_l = CreateValve(24, p_t2_x-3, p_tank_in_y, 0);
        ControlledValve p_t2_in_to_joint_r = CreateValve(25, p_t2_x+3, p_tank_in_y, 2);
        Tank2 = CreateTank(2, p_t2_x, tank_y, 35000);
        CreatePipe(p_joint_t1_to_joint_l, p_joint_t2_to_joint_l);
        CreatePipe(p_joint_t1_to_joint_r, p_joint_t2_to_joint_r);
        CreatePipe(p_joint_t2_to_joint_l, p_t2_in_to_joint_l);
        CreatePipe(p_joint_t2_to_joint_r, p_t2_in_to_joint_r);
        CreateInlet(p_t2_in_to_joint_l, Tank2, false);  CreateInlet(p_t2_in_to_joint_r, Tank2, false);

        PipeJoin p_joint_t3_to_joint_l = new(p_t3_x-3, p_ltg7_y);
        PipeJoin p_joint_t3_to_joint_r = new(p_t3_x+3, p_ltg6_y);
        ControlledValve p_t3_in_to_joint_l = CreateValve(26, p_t3_x-3, p_tank_in_y, 0);
        ControlledValve p_t3_in_to_joint_r = CreateValve(27, p_t3_x+3, p_tank_in_y, 2);
        Tank3 = CreateTank(3, p_t3_x, tank_y, 35000);
        CreatePipe(p_joint_t2_to_joint_l, p_joint_t3_to_joint_l);
        CreatePipe(p_joint_t2_to_joint_r, p_joint_t3_to_joint_r);
        CreatePipe(p_joint_t3_to_joint_l, p_t3_in_to_joint_l);
        CreatePipe(p_joint_t3_to_joint_r, p_t3_in_to_joint_r);
        CreateInlet(p_t3_in_to_joint_l, Tank3, false);  CreateInlet(p_t3_in_to_joint_r, Tank3, false);
        // Valves 28 and 29 sit on Ltg. 7 and Ltg. 6 between tanks 3 and 4. Valves 34 and 35
        // further on do the same between tanks 5 and 6. The headers beyond these valves are
        // reached only through them.
        ControlledValve p_t3_in_to_rjoin = CreateValve(28, (p_t3_x+p_t4_x)/2, p_ltg7_y, 1);
        ControlledValve p_t3_out_to_rjoin = CreateValve(29, (p_t3_x+p_t4_x)/2, p_ltg6_y, 3);
        CreatePipe(p_joint_t3_to_joint_l, p_t3_in_to_rjoin);
        CreatePipe(p_joint_t3_to_joint_r, p_t3_out_to_rjoin);

        PipeJoin p_joint_t4_to_joint_l = new(p_t4_x-3, p_ltg7_y);
        PipeJoin p_joint_t4_to_joint_r = new(p_t4_x+3, p_ltg6_y);
        ControlledValve p_t4_in_to_joint_l = CreateValve(30, p_t4_x-3, p_tank_in_y, 0);
        ControlledValve p_t4_in_to_joint_r = CreateValve(31, p_t4_x+3, p_tank_in_y, 2);
        Tank4 = CreateTank(4, p_t4_x, tank_y, 35000);
        CreatePipe(p_t3_in_to_rjoin, p_joint_t4_to_joint_l);
        CreatePipe(p_t3_out_to_rjoin, p_joint_t4_to_joint_r);
        CreatePipe(p_joint_t4_to_joint_l, p_t4_in_to_joint_l);
        CreatePipe(p_joint_t4_to_joint_r, p_t4_in_to_joint_r);
        CreateInlet(p_t4_in_to_joint_l, Tank4, false);  CreateInlet(p_t4_in_to_joint_r, Tank4, false);

        PipeJoin p_joint_t5_to_joint_l = new(p_t5_x-3, p_ltg7_y);
        PipeJoin p_joint_t5_to_joint_r = new(p_t5_x+3, p_ltg6_y);
        ControlledValve p_t5_in_to_joint_l = CreateValve(32, p_t5_x-3, p_tank_in_y, 0);
        ControlledValve p_t5_in_to_joint_r = CreateValve(33, p_t5_x+3, p_tank_in_y, 2);
        Tank5 = CreateTank(5, p_t5_x, tank_y, 35000);
        CreatePipe(p_joint_t4_to_joint_l, p_joint_t5_to_joint_l, false, "Ltg. 7", 6);
        CreatePipe(p_joint_t4_to_joint_r, p_joint_t5_to_joint_r, false, "Ltg. 6", 0);
        CreatePipe(p_joint_t5_to_joint_l, p_t5_in_to_joint_l);
        CreatePipe(p_joint_t5_to_joint_r, p_t5_in_to_joint_r);
        CreateInlet(p_t5_in_to_joint_l, Tank5, false);  CreateInlet(p_t5_in_to_joint_r, Tank5, false);
        ControlledValve p_t5_in_to_rjoin = CreateValve(34, (p_t5_x+p_t6_x)/2, p_ltg7_y, 1);
        ControlledValve p_t5_out_to_rjoin = CreateValve(35, (p_t5_x+p_t6_x)/2, p_ltg6_y, 3);
        CreatePipe(p_joint_t5_to_joint_l, p_t5_in_to_rjoin);
        CreatePipe(p_joint_t5_to_joint_r, p_t5_out_to_rjoin);

        // From tank 6 onward the right-hand valve is created first, so it takes the lower number
        // (36 right, 37 left). This is the reverse of tanks 1–5.
        PipeJoin p_joint_t6_to_rjoin_r = new(p_t6_x+3, p_ltg6_y);
        PipeJoin p_joint_t6_to_rjoin_l = new(p_t6_x-3, p_ltg7_y);
        ControlledValve p_t6_in_to_joint_r = CreateValve(36, p_t6_x+3, p_tank_in_y, 2);
        ControlledValve p_t6_in_to_joint_l = CreateValve(37, p_t6_x-3, p_tank_in_y, 0);
        Tank6 = CreateTank(6, p_t6_x, tank_y, 35000);
        CreatePipe(p_t5_in_to_rjoin, p_joint_t6_to_rjoin_l);
        CreatePipe(p_t5_out_to_rjoin, p_joint_t6_to_rjoin_r);
        CreatePipe(p_joint_t6_to_rjoin_l, p_t6_in_to_joint_l);
        CreatePipe(p_joint_t6_to_rjoin_r, p_t6_in_to_joint_r);
        CreateInlet(p_t6_in_to_joint_r, Tank6, false);  CreateInlet(p_t6_in_to_joint_l, Tank6, false);

        PipeJoin p_joint_t7_to_rjoin_r = new(p_t7_x+3, p_ltg6_y);
        PipeJoin p_joint_t7_to_rjoin_l = new(p_t7_x-3, p_ltg7_y);
        ControlledValve p_t7_in_to_joint_r = CreateValve(38, p_t7_x+3, p_tank_in_y, 2);
        ControlledValve p_t7_in_to_joint_l = CreateValve(39, p_t7_x-3, p_tank_in_y, 0);
        Tank7 = CreateTank(7, p_t7_x, tank_y, 35000);
        CreatePipe(p_joint_t6_to_rjoin_l, p_joint_t7_to_rjoin_l);
        CreatePipe(p_joint_t6_to_rjoin_r, p_joint_t7_to_rjoin_r);
        CreatePipe(p_joint_t7_to_rjoin_r, p_t7_in_to_joint_r);
        CreatePipe(p_joint_t7_to_rjoin_l, p_t7_in_to_joint_l);
        CreateInlet(p_t7_in_to_joint_r, Tank7, false);  CreateInlet(p_t7_in_to_joint_l, Tank7, false);

        PipeJoin p_joint_t8_to_rjoin_r = new(p_t8_x+3, p_ltg6_y);
        PipeJoin p_joint_t8_to_rjoin_l = new(p_t8_x-3, p_ltg7_y);
        ControlledValve p_t8_in_to_rjoint_r = CreateValve(40, p_t8_x+3, p_tank_in_y, 2);
        ControlledValve p_t8_in_to_rjoint_l = CreateValve(41, p_t8_x-3, p_tank_in_y, 0);
        Tank8 = CreateTank(8, p_t8_x, tank_y, 35000);
        CreatePipe(p_joint_t7_to_rjoin_r, p_joint_t8_to_rjoin_r, false, "Ltg. 6", 0);
        CreatePipe(p_joint_t7_to_rjoin_l, p_joint_t8_to_rjoin_l, false, "Ltg. 7", 6);
        CreatePipe(p_joint_t8_to_rjoin_r, p_t8_in_to_rjoint_r);
        CreatePipe(p_joint_t8_to_rjoin_l, p_t8_in_to_rjoint_l);
        CreateInlet(p_t8_in_to_rjoint_r, Tank8, false);  CreateInlet(p_t8_in_to_rjoint_l, Tank8, false);

        // Tank 9 ends the headers. Its inlet valves hang directly off tank 8's joints, with no
        // further joints beyond.
        ControlledValve p_t9_in_to_rjoint_r = CreateValve(42, p_t9_x+3, p_tank_in_y, 2);
        ControlledValve p_t9_in_to_rjoint_l = CreateValve(43, p_t9_x-3, p_tank_in_y, 0);
        Tank9 = CreateTank(9, p_t9_x, tank_y, 35000);
        CreatePipe(p_joint_t8_to_rjoin_r, p_t9_in_to_rjoint_r);
        CreatePipe(p_joint_t8_to_rjoin_l, p_t9_in_to_rjoint_l);
        CreateInlet(p_t9_in_to_rjoint_r, Tank9, false);  CreateInlet(p_t9_in_to_rjoint_l, Tank9, false);

        // Tanks 1 and 2 share one outlet joint and the single pump P1/2. This is why the shortcut
        // decoder maps "PATH_T12_" to Tank1 with P12.
        PipeJoin p_joint_pump12_a = new((p_u_start_x+p_t2_x)/2, tank_y + 16);
        P12 = new Pump("P1/2", (p_u_start_x+p_t2_x)/2, tank_y+22, () => App.Plant?.State.P12_State ?? MotorState.Halt,() => App.Plant?.State.P12_HasClearance ?? false,
            x=>SelectedPaths.Any(p=>p.Contains(x)));
        CreateOutlet(Tank1, p_joint_pump12_a);
        CreateOutlet(Tank2, p_joint_pump12_a);
        CreatePipe(p_joint_pump12_a, P12);

        P3 = new Pump("P3", p_t3_x, tank_y+22, () => App.Plant?.State.P3_State ?? MotorState.Halt,() => App.Plant?.State.P3_HasClearance ?? false,
            x => SelectedPaths.Any(p => p.Contains(x)));
        P4 = new Pump("P4", p_t4_x, tank_y+22, () => App.Plant?.State.P4_State ?? MotorState.Halt, () => App.Plant?.State.P4_HasClearance ?? false,
            x => SelectedPaths.Any(p => p.Contains(x)));
        P5 = new Pump("P5", p_t5_x, tank_y + 22, () => App.Plant?.State.P5_State ?? MotorState.Halt, () => App.Plant?.State.P5_HasClearance ?? false,
            x => SelectedPaths.Any(p => p.Contains(x)));
        CreateOutlet(Tank3, P3);
        CreateOutlet(Tank4, P4);
        CreateOutlet(Tank5, P5);

        // Each tank pump's discharge valve (44, 45, 47, 48) ends at a joint. Valve 46 sits between
        // the P3 and P4 joints on the two-way collector.
        ControlledValve PMost_P12 = CreateValve(44, (p_u_start_x+p_t2_x)/2, tank_y+30, 2);
        ControlledValve PMost_P3 = CreateValve(45, p_t3_x, tank_y+30, 2);
        ControlledValve PMost_P34 = CreateValve(46, (p_t3_x+p_t4_x)/2, p_mw_pipes_down_y, 3);
        ControlledValve PMost_P4 = CreateValve(47, p_t4_x, tank_y+30, 2);
        ControlledValve PMost_P5 = CreateValve(48, p_t5_x, tank_y+30, 2);
        PipeJoin PMost_P12_j = new((p_u_start_x+p_t2_x)/2, tank_y+36); PipeJoin PMost_P3_j = new(p_t3_x, tank_y+36); PipeJoin PMost_P4_j = new(p_t4_x, tank_y+36);
        CreatePipe(P12, PMost_P12);
        CreatePipe(P3, PMost_P3);
        CreatePipe(P4, PMost_P4);
        CreatePipe(P5, PMost_P5);
        CreatePipe(PMost_P12, PMost_P12_j);
        CreatePipe(PMost_P3, PMost_P3_j);
        CreatePipe(PMost_P4, PMost_P4_j);
        // The P1/2 joint feeds valve 10, the Ltg. 5 return into the mixer down pipes.
        CreatePipe(PMost_P12_j, p_mw1_ltg4, label: "Ltg. 5");
        // P5 joins the P4 joint. The two-way chain P4 → valve 46 → P3 → P1/2 lets these pumps
        // reach either Ltg. 5 or valve 49 (Ltg. 8).
        CreatePipe(PMost_P5, PMost_P4_j, isTwoWay: true);
        CreateTwoWayPipe(PMost_P4_j, PMost_P34, false);
        CreateTwoWayPipe(PMost_P34, PMost_P3_j, false);
        CreateTwoWayPipe(PMost_P3_j, PMost_P12_j, false);

        // Tanks 6–9 drain into one collector to P6, with tanks 8 and 9 sharing a joint. P6's
        // outlet runs straight to Ltg. 9 with no valve of its own.
        PipeJoin p_joint_p6_t6 = new(p_t6_x, tank_y+22);
        PipeJoin p_joint_p6_t7 = new(p_t7_x, tank_y+22);
        PipeJoin p_joint_p6_t89 = new(p_t8_x, tank_y+22);
        P6 = new Pump("P6", p_t6_x, tank_y + 30, () => App.Plant?.State.P6_State ?? MotorState.Halt, () => App.Plant?.State.P6_HasClearance ?? false,
            x => SelectedPaths.Any(p => p.Contains(x)));
        CreateOutlet(Tank6, p_joint_p6_t6);
        CreateOutlet(Tank7, p_joint_p6_t7);
        CreateOutlet(Tank8, p_joint_p6_t89);
        CreateOutlet(Tank9, p_joint_p6_t89);
        CreatePipe(p_joint_p6_t89, p_joint_p6_t7);
        CreatePipe(p_joint_p6_t7, p_joint_p6_t6);
        CreatePipe(p_joint_p6_t6, P6);
        ControlledValve p_ltg8 = CreateValve(49, p_t4_x, tank_y+44, 2);
        CreatePipe(PMost_P4_j, p_ltg8);

        int p_pres_mid_x = (p_pres1_x + p_pres2_x) / 2;
        int p_joint_press1_x = p_pres_mid_x - 3, p_joint_press2_x = p_pres_mid_x + 3;

        // The presses' fill-level lambda always returns Unknown. Their clearance also drives the
        // ZV1/ZV2 external valves below.
        Press1 = new Press("Presse 1", p_pres1_x, p_pres_y, 20000, () => FillState.Unknown, () => App.Plant?.State.Press1_HasClearance ?? false);
        Press2 = new Press("Presse 2", p_pres2_x, p_pres_y, 15000, () => FillState.Unknown, () => App.Plant?.State.Press2_HasClearance ?? false);
        // Each of the four lines can reach either press through one valve. Ltg. 3 uses 51 for
        // press 1 and 55 for press 2; Ltg. 4 uses 52 and 56; Ltg. 8 uses 50 and 54; Ltg. 9 uses 53
        // and 57.
        ControlledValve p_press_in1_r = CreateValve(50, p_joint_press2_x + 6, p_press_row1_y, 1);
        ControlledValve p_press_in1_l = CreateValve(51, p_joint_press1_x - 6, p_press_row1_y, 1);
        ControlledValve p_press_in2_l = CreateValve(52, p_joint_press1_x - 6, p_press_row2_y, 3);
        ControlledValve p_press_in2_r = CreateValve(53, p_joint_press2_x + 6, p_press_row2_y, 3);
        ControlledValve p_press_in3_r = CreateValve(54, p_joint_press2_x + 6, p_press_row3_y, 1);
        ControlledValve p_press_in3_l = CreateValve(55, p_joint_press1_x - 6, p_press_row3_y, 1);
        ControlledValve p_press_in4_l = CreateValve(56, p_joint_press1_x - 6, p_press_row4_y, 3);
        ControlledValve p_press_in4_r = CreateValve(57, p_joint_press2_x + 6, p_press_row4_y, 3);
        // Ltg. 3 and Ltg. 4 come in on junctions 14 units left of the press joints. Ltg. 8 and
        // Ltg. 9 come in 14 units right of them.
        PipeJoin p_junction_ltg3 = new(p_joint_press1_x - 14, p_press_row1_y);
        PipeJoin p_junction_ltg4 = new(p_joint_press1_x - 14, p_press_row2_y);
        PipeJoin p_junction_ltg8 = new(p_joint_press2_x + 14, p_press_row3_y);
        PipeJoin p_junction_ltg9 = new(p_joint_press2_x + 14, p_press_row4_y);
        PipeJoin p_junction_pres11_i = new(p_joint_press1_x, p_press_row1_y);
        PipeJoin p_junction_pres12_i = new(p_joint_press1_x, p_press_row2_y);
        PipeJoin p_junction_pres21_i = new(p_joint_press2_x, p_press_row3_y);
        PipeJoin p_junction_pres22_i = new(p_joint_press2_x, p_press_row4_y);
        CreatePipe(V6, p_junction_ltg3, true, "Ltg. 3", 6);
        CreatePipe(V8, p_junction_ltg4, true, "Ltg. 4", 18);
        CreatePipe(p_ltg8, p_junction_ltg8, true, "Ltg. 8");
        CreatePipe(P6, p_junction_ltg9, true, "Ltg. 9");
        CreatePipe(p_junction_ltg3, p_press_in1_l, isTwoWay: true);
        CreatePipe(p_junction_ltg3, p_press_in3_l, isTwoWay: true);
        CreatePipe(p_junction_ltg4, p_press_in2_l, isTwoWay: true);
        CreatePipe(p_junction_ltg4, p_press_in4_l, isTwoWay: true);
        CreatePipe(p_junction_ltg8, p_press_in1_r, isTwoWay: true);
        CreatePipe(p_junction_ltg8, p_press_in3_r, isTwoWay: true);
        CreatePipe(p_junction_ltg9, p_press_in2_r, isTwoWay: true);
        CreatePipe(p_junction_ltg9, p_press_in4_r, isTwoWay: true);
        CreatePipe(p_press_in1_r, p_junction_pres11_i);
        CreatePipe(p_press_in1_l, p_junction_pres11_i);
        CreatePipe(p_press_in2_l, p_junction_pres12_i);
        CreatePipe(p_press_in2_r, p_junction_pres12_i);
        CreatePipe(p_press_in3_r, p_junction_pres21_i);
        CreatePipe(p_press_in3_l, p_junction_pres21_i);
        CreatePipe(p_press_in4_l, p_junction_pres22_i);
        CreatePipe(p_press_in4_r, p_junction_pres22_i);
        // Both inner joints of a press are linked, and the lower one feeds the press's external
        // valve. So rows 1 and 2 serve press 1 and rows 3 and 4 serve press 2.
        CreatePipe(p_junction_pres11_i, p_junction_pres12_i);
        CreatePipe(p_junction_pres21_i, p_junction_pres22_i);
        ExternalValve p_press1_zv1 = new ExternalValve("ZV1", p_joint_press1_x, p_pres_y-8, 0, () => App.Plant?.State.Press1_HasClearance ?? false);
        ExternalValve p_press2_zv2 = new ExternalValve("ZV2", p_joint_press2_x, p_pres_y-8, 2, () => App.Plant?.State.Press2_HasClearance ?? false);
        CreatePipe(p_junction_pres12_i, p_press1_zv1, true);
        CreatePipe(p_junction_pres22_i, p_press2_zv2, true);
        CreateInlet(p_press1_zv1, Press1, true);
        CreateInlet(p_press2_zv2, Press2, true);

        // The table is built from the shortcut names themselves. Each name must start with
        // "PATH_", carry a source prefix, may carry "_LTGn_" and must end in a destination suffix.
        PathShortcuts = [];
        foreach(SelrafenPlant.ShortcutKey key in Enum.GetValues<SelrafenPlant.ShortcutKey>())
        {
            var name = Enum.GetName(key);
            // Enum.GetName may return null. The "!= true" test skips null as well as names without
            // the prefix.
            if (name?.StartsWith("PATH_") != true)
                continue;
            ISource src;
            Pump pump;
            INode? middle = null;
            // The prefix picks the source and the pump that drives it. Any other prefix skips the
            // key.
            if (name.StartsWith("PATH_MW1_"))
            {
                src = MW1;
                pump = MP1;
            } else if (name.StartsWith("PATH_MW2_"))
            {
                src = MW2;
                pump = MP2;
            } else if (name.StartsWith("PATH_T12_"))
            {
                src = Tank1;
                pump = P12;
            } else if (name.StartsWith("PATH_T3_"))
            {
                src = Tank3;
                pump = P3;
            } else if (name.StartsWith("PATH_T4_"))
            {
                src = Tank4;
                pump = P4;
            } else if (name.StartsWith("PATH_T5_"))
            {
                src = Tank5;
                pump = P5;
            } else if (name.StartsWith("PATH_P6_"))
            {
                src = Tank6;
                pump = P6;
            }
            else continue;
            // A name with no line marker leaves middle null, so the path has no waypoint. A name
            // such as "PATH_MW1_LTG3_PRESS2" gives (MW1, MP1, V6, Press2).
            if (name.Contains("_LTG1_"))
                middle = V5;
            else if (name.Contains("_LTG2_"))
                middle = V7;
            else if (name.Contains("_LTG3_"))
                middle = V6;
            else if (name.Contains("_LTG4_"))
                middle = V8;
            // "_T1" is tested by EndsWith, so a name ending in "_T12" would not match it. Keys
            // with no known suffix get no entry.
            ISink dst;
            if (name.EndsWith("_PRESS1"))
                dst = Press1;
            else if (name.EndsWith("_PRESS2"))
                dst = Press2;
            else if (name.EndsWith("_T1"))
                dst = Tank1;
            else if (name.EndsWith("_T2"))
                dst = Tank2;
            else if (name.EndsWith("_T3"))
                dst = Tank3;
            else if (name.EndsWith("_T4"))
                dst = Tank4;
            else if (name.EndsWith("_T5"))
                dst = Tank5;
            else if (name.EndsWith("_T6"))
                dst = Tank6;
            else if (name.EndsWith("_T7"))
                dst = Tank7;
            else if (name.EndsWith("_T8"))
                dst = Tank8;
            else if (name.EndsWith("_T9"))
                dst = Tank9;
            else continue;
            // Assignment through the indexer overwrites, so a key seen twice keeps its last
            // decoding.
            PathShortcuts[key] = (src, pump, middle, dst);
        }
    }

    /// <summary>
    /// Valve number n is captured in both lambdas, so each valve reads its own plant entry when it
    /// is called. In manual mode, the commanded state is what the plant wants for valve n.
    /// Otherwise a valve counts as wanted open when any selected path contains it.
    /// </summary>
    protected ControlledValve CreateValve(int n, double x, double y, int o)
    {
        return new(n,x, y, o,()=> App.Plant?.State.Valve_OpenState(n),
            v=>App.Plant?.ManualControlMode==true ? App.Plant.State.Valve_WantOpen(n) :
                SelectedPaths.Any(p => p.Contains(v)));
    }

    /// <summary>
    /// n is 1-based: Tank 1 reads Tanks_FillLevel[0]. The second lambda always returns true, so
    /// tanks need no clearance.
    /// </summary>
    protected static Tank CreateTank(int n, double x, double y, int capacity)
    {
        return new($"Tank {n}", x, y, capacity, () => App.Plant?.State.Tanks_FillLevel[n - 1] ?? FillState.Unknown, () => true);
    }

    /// <summary>
    /// Each valve on the path costs 1000, so fewer valves outweighs bends and penalties unless
    /// those reach 1000. Valve 15 enters the exchangers from the west and 16/20 leave to the west,
    /// and valve 11 and 14/21 do the same on the east. Entering without leaving on the same side
    /// adds 10. Using valve 6 (Ltg. 3) adds 10. Example: 4 valves, inner valves {15}, 3 bends gives
    /// 4000 + 10 + 3 = 4013; adding 16 gives 4003.
    /// </summary>
    private int PathCost(Path p)
    {
        return 1000*p.Valves.Count()
               + (!p.InnerValves.Any(v => v.Nr == 15) || p.InnerValves.Any(v => v.Nr is 16 or 20) ? 0 : 10)
               + (!p.InnerValves.Any(v => v.Nr == 11) || p.InnerValves.Any(v => v.Nr is 14 or 21) ? 0 : 10)
               + (p.InnerValves.Any(v => v.Nr == 6) ? 10 : 0)
               + p.Bends;
    }

    /// <summary>
    /// The node filter passed to GetPath rejects every ISink and any ControlledValve that is
    /// locked. With overrideStart, a valve is rejected only if a path with a different start locks
    /// it. That lets a new path share valves with paths from the same source. points.First() is
    /// evaluated for each such locking path, and it throws on an empty sequence.
    /// </summary>
    public Path? GetFreePath(IEnumerable<INode> points, bool overrideStart=false)
    {
        if (overrideStart)
            return GetPath(points, n => n is not ISink && (n is not ControlledValve a || !a.LockedForPaths.Any(p => p.Start != points.First())), PathCost);
        return GetPath(points, n => n is not ISink && (n is not ControlledValve a || !a.IsLocked), PathCost);
    }

    /// <summary>
    /// Depth-first walk over edges that yields each edge once, as (node it left from, edge,
    /// direction flag, node it reached). Border nodes are yielded as a connection but never
    /// expanded. The _visited set is shared by all recursive calls and also mutated when a caller
    /// passes one in.
    /// </summary>
    public static IEnumerable<(INode Node, IEdge Edge, bool Flow, INode Connection)> TraverseSubgraph(INode start,
        Func<INode, bool> isBorder, HashSet<IEdge>? _visited = null,
        bool reverse=false)
    {
        // A border start yields nothing, so when the walk reaches a border node that branch ends
        // there.
        if (isBorder(start))
            yield break;

        // Only the top-level call without a caller-supplied set creates one. Whether _visited was
        // null also tells the code below that it is at the top level.
        var visited = _visited ?? new HashSet<IEdge>();

        foreach (IEdge edge in start.Inputs)
        {   if (visited.Contains(edge))
                continue;
            // Input edges are walked backwards to their Start. A two-way edge whose Start is this
            // node is walked to its End instead.
            var target = edge.IsTwoWay && edge.Start == start ? edge.End : edge.Start;
            // At a top-level call without a caller set, everything reached through the start's
            // inputs is flagged true, and that flag is passed down the recursion. Nested calls
            // just pass reverse on. When the caller supplies a set, even the start's inputs get
            // the plain reverse value.
            yield return (start, edge, reverse || _visited == null, target);
            visited.Add(edge);
            foreach (var next in TraverseSubgraph(target, isBorder, visited, reverse||_visited == null))
            {
                yield return next;
            }
        }

        foreach (IEdge edge in start.Outputs)
        {
            if (visited.Contains(edge))
                continue;
            // Output edges lead to their End, except a two-way edge entered from its End, which
            // leads back to its Start.
            var target = edge.IsTwoWay && edge.End == start ? edge.Start : edge.End;
            yield return (start, edge, reverse, target);
            // The edge is marked after it is yielded, before recursing, so cycles end once every
            // edge has been seen.
            visited.Add(edge);
            foreach (var next in TraverseSubgraph(target, isBorder, visited, reverse))
            {
                yield return next;
            }
        }
    }

    /// <summary>
    /// The path is added before its valves are locked. Pumps and valves report it as selected right
    /// away, even without a plant.
    /// </summary>
    public void AddPath(Path path)
    {
        _selectedPaths.Add(path);
        path.LockValves();
        if (App.Plant is not { } plant)
            return;
        // Inner valves are commanded open and border valves closed, so flow is kept inside the
        // path's stretch of pipe.
        foreach (ControlledValve v in path.InnerValves)
            plant.OpenV(v.Nr);
        foreach (ControlledValve v in path.BorderValves)
            plant.CloseV(v.Nr);
    }

    /// <summary>
    /// Only the inner valves are commanded closed. Border valves keep whatever state they had.
    /// </summary>
    public void RemovePath(Path path)
    {
        _selectedPaths.Remove(path);
        path.UnlockValves();
        if (App.Plant is not { } plant)
            return;
        foreach (ControlledValve v in path.InnerValves)
            plant.CloseV(v.Nr);
    }


    /// <summary>
    /// Path edges are painted color1 in hop order. At each hop, side branches are painted up to the
    /// next valve, sink or pump. Branches reached at or after the first pump use color2 when given.
    /// </summary>
    public static void ColorPipesAdjacentToPath(Path path, Brush color1, MotorState flowArrows = MotorState.Halt, Brush? color2 = null)
    {
        Brush current = color1;
        double flowOffset = 0;
        HashSet<IEdge> visited = new HashSet<IEdge>();
        foreach ((IEdge edge, INode node) in path.Hops)
        {
            edge.Highlight = color1;
            // This relies on the enum order and only runs for states above Halt. A hop edge points
            // along the path when its End is the hop node. Backward flips it.
            if (flowArrows > MotorState.Halt)
            {
                bool dir = edge.End == node;
                if (flowArrows == MotorState.Backward)
                    dir = !dir;
                edge.Flow = (dir, flowOffset);
                // Offsets add up along the path so the arrows line up across edges. With
                // FlowLengths 5 and 8, the first two edges start at 0 and 5.
                flowOffset += edge.FlowLength;
            }
            visited.Add(edge);
            // The colour switch happens before this hop's side branches are walked, so branches at
            // the pump itself already get color2.
            if (node is Pump)
                current = color2 ?? color1;
            // Hop edges not yet reached are not in visited, so a branch walk may paint one with
            // current. Its own hop repaints it color1 afterwards.
            foreach ((INode _, IEdge nextEdge, bool _, INode _) in TraverseSubgraph(node,
                         n => n is Valve || n is ISink || n is Pump, visited))
                nextEdge.Highlight = current;
        }
    }
    
    /// <summary>
    /// Floods outward from start through open valves, stopping at sinks, outlets and closed valves.
    /// Edges touching a Valve that reports closed are painted color2. Every other edge gets color1,
    /// plus arrows when a motor direction is given.
    /// </summary>
    public static void ColorPipesByValves(INode start, Brush color1, MotorState flowArrows, Brush color2)
    {
        double flowOffset = 0;
        foreach ((INode node, IEdge edge, bool dir, INode _) in TraverseSubgraph(start, n => n is ISink or Outlet || n is Valve { IsOpen: false } || n is ExternalValve { IsOpen: false}))
        {
            // "!= false" counts an end that is not a Valve, or whose IsOpen is null, as open.
            // Closed valves are borders, so only edges leading up to them get here.
            if ((edge.Start as Valve)?.IsOpen != false && (edge.End as Valve)?.IsOpen != false)
            {
                edge.Highlight = color1;
                // Without a Forward or Backward direction, only the highlight is set and the flow
                // is left unchanged.
                if (flowArrows is not (MotorState.Forward or MotorState.Backward))
                    continue;
                // An edge points away from the node it was left from. Edges reached through the
                // start's inputs come with dir set and are flipped, and Backward flips once more.
                bool flow = edge.Start == node;
                if (dir) flow=!flow;
                if (flowArrows == MotorState.Backward) flow=!flow;
                edge.Flow = (flow, flowOffset);
                flowOffset += edge.FlowLength;
            }
            else
                edge.Highlight = color2;
        }
    }
}
