/*
 * Keeps a controller connection on a serial port and a keyboard device open, and reconnects either
 * one whenever it is missing. A reconnect thread checks both every 100 ms and starts a second
 * thread that polls the controller until an I/O failure sets Plc back to null. Each poll raises
 * Update on the main dispatcher, where the keyboard backlights are recoloured from the polled
 * State and the graph's selected paths. Key presses map to ShortcutKey values that either select a
 * pipe path through the graph or send start, stop and toggle commands to the controller. Dispose
 * must be called to stop both threads.
 */
using CalveRio.Helpers.Pipeline;
using CalveRio.Helpers.Plc;
using static CalveRio.Helpers.Plc.T1;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CalveRio.Helpers
{
	/// <summary>
	/// Both worker threads are foreground threads, which is the default for Thread, so the process
	/// cannot exit until Dispose clears IsRunning and the loops end.
	/// </summary>
	public class SelrafenPlant : IDisposable
	{
		/// <summary>
		/// App.Config.MapKey converts between these values and physical key indexes. PATH_* values
		/// are looked up in Graph.PathShortcuts. The START, STOP, TOGGLE, ENABLE, DISABLE and
		/// SELECT values are dispatched in Keyboard_KeyDown. INDICATE_* values are only lit, and
		/// pressing them does nothing.
		/// </summary>
		public enum ShortcutKey
		{
			START_REBLER,
			STOP_REBLER,
			TOGGLE_REBLER,
			INDICATE_REBLER,
			START_WASTE_DISPOSAL,
			STOP_WASTE_DISPOSAL,
			TOGGLE_WASTE_DISPOSAL,
			INDICATE_WASTE_DISPOSAL,
			START_AUGER1,
			STOP_AUGER1,
			TOGGLE_AUGER1,
			INDICATE_AUGER1,
			START_AUGER2,
			STOP_AUGER2,
			TOGGLE_AUGER2,
			INDICATE_AUGER2,
			START_AUGER3,
			STOP_AUGER3,
			TOGGLE_AUGER3,
			INDICATE_AUGER3,
			INDICATE_PRESS_CROSS_AUGER,
			START_TROUGH_AUGER,
			STOP_TROUGH_AUGER,
			TOGGLE_TROUGH_AUGER,
			INDICATE_TROUGH_AUGER,
			SELECT_MW1,
			INDICATE_MW1_SELECTED,
			SELECT_MW2,
			INDICATE_MW2_SELECTED,
			START_STIRRER_MW1,
			STOP_STIRRER_MW1,
			TOGGLE_STIRRER_MW1,
			INDICATE_STIRRER_MW1,
			START_STIRRER_MW2,
			STOP_STIRRER_MW2,
			TOGGLE_STIRRER_MW2,
			INDICATE_STIRRER_MW2,
			START_MP1,
			STOP_MP1,
			TOGGLE_MP1,
			INDICATE_MP1,
			START_MP2,
			STOP_MP2,
			TOGGLE_MP2,
			INDICATE_MP2,
			ENABLE_P12,
			DISABLE_P12,
			TOGGLE_P12,
			INDICATE_P12,
			ENABLE_P3,
			DISABLE_P3,
			TOGGLE_P3,
			INDICATE_P3,
			ENABLE_P4,
			DISABLE_P4,
			TOGGLE_P4,
			INDICATE_P4,
			ENABLE_P5,
			DISABLE_P5,
			TOGGLE_P5,
			INDICATE_P5,
			ENABLE_P6,
			DISABLE_P6,
			TOGGLE_P6,
			INDICATE_P6,
			INDICATE_PRESS1_CLEARANCE,
			INDICATE_PRESS2_CLEARANCE,
			PATH_MW1_PRESS1,
			PATH_MW1_LTG3_PRESS1,
			PATH_MW1_LTG4_PRESS1,
			PATH_MW1_PRESS2,
			PATH_MW1_LTG3_PRESS2,
			PATH_MW1_LTG4_PRESS2,
			PATH_MW1_T1,
			PATH_MW1_LTG1_T1,
			PATH_MW1_LTG2_T1,
			PATH_MW1_T2,
			PATH_MW1_LTG1_T2,
			PATH_MW1_LTG2_T2,
			PATH_MW1_T3,
			PATH_MW1_LTG1_T3,
			PATH_MW1_LTG2_T3,
			PATH_MW1_T4,
			PATH_MW1_LTG1_T4,
			PATH_MW1_LTG2_T4,
			PATH_MW1_T5,
			PATH_MW1_LTG1_T5,
			PATH_MW1_LTG2_T5,
			PATH_MW1_T6,
			PATH_MW1_LTG1_T6,
			PATH_MW1_LTG2_T6,
			PATH_MW1_T7,
			PATH_MW1_LTG1_T7,
			PATH_MW1_LTG2_T7,
			PATH_MW1_T8,
			PATH_MW1_LTG1_T8,
			PATH_MW1_LTG2_T8,
			PATH_MW1_T9,
			PATH_MW1_LTG1_T9,
			PATH_MW1_LTG2_T9,
			PATH_MW2_PRESS1,
			PATH_MW2_LTG3_PRESS1,
			PATH_MW2_LTG4_PRESS1,
			PATH_MW2_PRESS2,
			PATH_MW2_LTG3_PRESS2,
			PATH_MW2_LTG4_PRESS2,
			PATH_MW2_T1,
			PATH_MW2_LTG1_T1,
			PATH_MW2_LTG2_T1,
			PATH_MW2_T2,
			PATH_MW2_LTG1_T2,
			PATH_MW2_LTG2_T2,
			PATH_MW2_T3,
			PATH_MW2_LTG1_T3,
			PATH_MW2_LTG2_T3,
			PATH_MW2_T4,
			PATH_MW2_LTG1_T4,
			PATH_MW2_LTG2_T4,
			PATH_MW2_T5,
			PATH_MW2_LTG1_T5,
			PATH_MW2_LTG2_T5,
			PATH_MW2_T6,
			PATH_MW2_LTG1_T6,
			PATH_MW2_LTG2_T6,
			PATH_MW2_T7,
			PATH_MW2_LTG1_T7,
			PATH_MW2_LTG2_T7,
			PATH_MW2_T8,
			PATH_MW2_LTG1_T8,
			PATH_MW2_LTG2_T8,
			PATH_MW2_T9,
			PATH_MW2_LTG1_T9,
			PATH_MW2_LTG2_T9,
			PATH_T12_PRESS1,
			PATH_T12_PRESS2,
			PATH_T12_T1,
			PATH_T12_T2,
			PATH_T12_T3,
			PATH_T12_T4,
			PATH_T12_T5,
			PATH_T12_T6,
			PATH_T12_T7,
			PATH_T12_T8,
			PATH_T12_T9,
			PATH_T3_PRESS1,
			PATH_T3_PRESS2,
			PATH_T3_T1,
			PATH_T3_T2,
			PATH_T3_T3,
			PATH_T3_T4,
			PATH_T3_T5,
			PATH_T3_T6,
			PATH_T3_T7,
			PATH_T3_T8,
			PATH_T3_T9,
			PATH_T4_PRESS1,
			PATH_T4_PRESS2,
			PATH_T4_T1,
			PATH_T4_T2,
			PATH_T4_T3,
			PATH_T4_T4,
			PATH_T4_T5,
			PATH_T4_T6,
			PATH_T4_T7,
			PATH_T4_T8,
			PATH_T4_T9,
			PATH_T5_PRESS1,
			PATH_T5_PRESS2,
			PATH_T5_T1,
			PATH_T5_T2,
			PATH_T5_T3,
			PATH_T5_T4,
			PATH_T5_T5,
			PATH_T5_T6,
			PATH_T5_T7,
			PATH_T5_T8,
			PATH_T5_T9,
			PATH_P6_PRESS1,
			PATH_P6_PRESS2
		}

		/// <summary>
		/// Null means disconnected. Only ReconnectLoop sets this, and only after Initialize
		/// succeeds. PlcLoop clears it on a timeout or I/O error, and the reconnect loop then
		/// builds a new controller.
		/// </summary>
		protected SelrafenPlc Plc;
		/// <summary>
		/// Null means no keyboard. The Error handler installed in ReconnectLoop resets it to null,
		/// so the next reconnect pass creates a fresh device object.
		/// </summary>
		protected Xbe24Keyboard Keyboard;

		public SelrafenGraph Graph;
		public bool IsPlcConnected => Plc != null;
		public bool IsKeyboardConnected => Keyboard != null;
		public string PlcConnectionError { get; private set; }
		public Status? LastPlcStatus => Plc?.LastStatus;
		public T1Error? LastPlcError => Plc?.LastError;
		/// <summary>
		/// Wall-clock duration of the last successful Plc.Update, measured with DateTime.Now. It is
		/// null after a failed update.
		/// </summary>
		public long? LastRttNs { get; private set; }

		protected Thread ReconnectThread;
		protected Thread PlcThread;
		/// <summary>
		/// Cleared only by Dispose. Both loops test it on each pass, so they end at most one
		/// iteration later.
		/// </summary>
		protected bool IsRunning = true;

		public readonly string PlcComPort;

		/// <summary>
		/// Without a controller this is the default struct, so every flag reads false and every
		/// enum reads its zero value.
		/// </summary>
		public SelrafenState State => Plc?.State ?? default;

		/// <summary>
		/// The setter does nothing while disconnected. A reconnect creates a new SelrafenPlc, so a
		/// value set here is not carried over by this class; the same holds for the two override
		/// flags below.
		/// </summary>
		public bool ManualControlMode
		{
			get => Plc?.ManualControlMode ?? false;
			set => Plc?.ManualControlMode = value;
		}

		public bool OverridePathClearances
		{
			get => Plc?.OverridePathClearances ?? false;
			set => Plc?.OverridePathClearances = value;
		}

		public bool OverrideDryRunClearances
		{
			get => Plc?.OverrideDryRunClearances ?? false;
			set => Plc?.OverrideDryRunClearances = value;
		}

		/// <summary>
		/// Always raised through the main dispatcher by RaiseUpdateEvent, so handlers run on the UI
		/// thread.
		/// </summary>
		public event EventHandler<PlantEventArgs> Update;

		public SelrafenPlant(string comPort)
		{
			PlcComPort = comPort;
			Graph = new SelrafenGraph();

			// Subscribed before the reconnect thread starts, so even the first connection
			// attempt's update recolours the keys.
			Update += UpdateKeyboardBacklights;

			ReconnectThread = new Thread(p => ReconnectLoop(p).Wait());
			ReconnectThread.Start();
		}

		/// <summary>
		/// Each pass handles the controller first and the keyboard second, then waits 100 ms. The
		/// loop ends when Dispose clears IsRunning.
		/// </summary>
		protected async Task ReconnectLoop(object parameters)
		{
			while (IsRunning)
			{
				if (Plc == null)
				{
					// PlcLoop ends once Plc is null. Joining here guarantees that the old poll
					// loop has finished, including its final update, before a second one can
					// start.
					PlcThread?.Join();
					PlcThread = null;

					SelrafenPlc plc = null;

					try
					{
						// The three delay settings are multiplied by 1000 before they are passed
						// on. For example, PlcSensorDelayOpen = 2 becomes 2000.
						plc = new SelrafenPlc(
							PlcComPort,
							App.Config.PlcSensorDelayOpen * 1000,
							App.Config.PlcSensorDelayClose * 1000,
							App.Config.PlcSensorDelayMW * 1000,
							App.Config.PlcAutoStirrer,
							Parity.Odd
						);

						await plc.Initialize();

						// Published only after Initialize succeeds, so other threads never see a
						// controller that is half set up.
						Plc = plc;
						PlcConnectionError = null;

						PlcThread = new Thread(p => PlcLoop(p).Wait());
						PlcThread.Start();
					}
					catch (Exception exc)
					{
						// The failed controller is released so that the port can be opened again
						// on the next attempt, 100 ms later.
						plc?.Dispose();

						PlcConnectionError = $"{exc.GetType().Name}: {exc.Message}";

						// The three expected failures only set a German status text. Any other
						// exception also opens a message box through a synchronous Invoke, which
						// holds this loop until the user closes the dialog.
						if (exc is System.IO.FileNotFoundException)
						{
							PlcConnectionError = "Port existiert nicht";
						}
						else if (exc is UnauthorizedAccessException)
						{
							PlcConnectionError = "Port wird bereits verwendet";
						}
						else if (exc is TimeoutException)
						{
							PlcConnectionError = "Keine Rückmeldung von SPS";
						}
						else
						{
							App.MainDispatcher?.Invoke(() =>
							{
								string message =
									"Beim Aufbauen einer Verbindung zur SPS ist ein Fehler aufgetreten:\n\n" +
									$"{exc.GetType().Name}: {exc.Message}";

								if (exc.InnerException != null)
								{
									message += $"\n\n{exc.InnerException.GetType().Name}: {exc.InnerException.Message}";
								}

								MessageBox.Show(
									message,
									"SPS-Fehler",
									MessageBoxButton.OK,
									MessageBoxImage.Error
								);
							});
						}
					}

					// Raised after every attempt, successful or not, so the UI picks up the new
					// PlcConnectionError.
					RaiseUpdateEvent(new PlantEventArgs());
				}

				if (Keyboard == null)
				{
					try
					{
						Keyboard = new Xbe24Keyboard(0x0555);
						// The handler disposes the device, swallows any exception from Dispose,
						// and clears the field. The next reconnect pass then retries.
						Keyboard.Error += (s, e) =>
						{
							try { Keyboard.Dispose(); }
							catch { }
							Keyboard = null;
						};
						Keyboard.KeyDown += Keyboard_KeyDown;
						Keyboard.KeysChanged += Keyboard_KeysChanged;
						Keyboard.SetFlashFrequency(250);
					}
					catch
					{
						// ignore
					}
				}

				await Task.Delay(100);
			}
		}

		/// <summary>
		/// BeginInvoke keeps the worker threads from blocking on the UI. If there is no main
		/// dispatcher, nothing is raised.
		/// </summary>
		protected virtual void RaiseUpdateEvent(PlantEventArgs evt)
		{
			App.MainDispatcher?.BeginInvoke(() =>
			{
				Update?.Invoke(this, evt);
			});
		}

		/// <summary>
		/// Colours the four keys of one pump. safeToStart means the pump has dry-run clearance and
		/// wants path clearance but does not have it yet. Each ternary chain takes its first
		/// matching branch. For example, a pump running backward gives (Lime, true) on start,
		/// toggle and indicate, whatever its clearances are.
		/// </summary>
		private static void UpdatePumpKeys(Xbe24Keyboard k, ShortcutKey start, ShortcutKey stop, ShortcutKey toggle, ShortcutKey indicate, SelrafenState.PumpState state, bool highlightOff, bool directControl)
		{
			bool safeToStart = !state.HasPathClearance && state.HasDryRunClearance && state.WantsPathClearance;

			k.SetBacklight(start,
				state.State == MotorState.Forward ? (Xbe24Keyboard.Green, false)
				: state.State == MotorState.Backward ? (Xbe24Keyboard.Lime, true)
				: safeToStart && state.WantActive ? (Xbe24Keyboard.Green, true)
				: safeToStart && !state.WantActive ? (Xbe24Keyboard.LightGreen, true)
				: state.HasClearance ? (Xbe24Keyboard.LightGreen, false)
				: k.IsKeyPressed(start) ? (Xbe24Keyboard.Orange, false)
				: (Xbe24Keyboard.LightRed, false));

			// highlightOff comes from the pumpsActive map in UpdateKeyboardBacklights. While it is
			// true, the stop and toggle keys show orange before any other state.
			k.SetBacklight(stop, highlightOff
				? (Xbe24Keyboard.Orange, false)
				: !state.IsActive ? (Xbe24Keyboard.Red, false)
				: (Xbe24Keyboard.LightRed, false));

			k.SetBacklight(toggle, highlightOff
				? (Xbe24Keyboard.Orange, false)
				: state.State == MotorState.Forward ? (Xbe24Keyboard.Green, false)
				: state.State == MotorState.Backward ? (Xbe24Keyboard.Lime, true)
				: safeToStart && state.WantActive ? (Xbe24Keyboard.Green, true)
				: safeToStart && !state.WantActive ? (Xbe24Keyboard.Yellow, true)
				: state.HasClearance ? (Xbe24Keyboard.Yellow, false)
				: k.IsKeyPressed(toggle) ? (Xbe24Keyboard.Orange, false)
				: (Xbe24Keyboard.Red, false));

			k.SetBacklight(indicate,
				state.State == MotorState.Forward ? (Xbe24Keyboard.Green, false)
				: state.State == MotorState.Backward ? (Xbe24Keyboard.Lime, true)
				: safeToStart && state.WantActive ? (Xbe24Keyboard.Green, true)
				: safeToStart && !state.WantActive ? (Xbe24Keyboard.Yellow, true)
				: state.HasClearance ? (Xbe24Keyboard.Yellow, false)
				: (Xbe24Keyboard.Red, false));
		}

		/// <summary>
		/// consistent defaults to true, and only waste disposal passes a real value. An active
		/// motor that is not consistent shows yellow instead of green, and its stop key stays light
		/// red.
		/// </summary>
		private static void UpdateMotorKeys(Xbe24Keyboard k, ShortcutKey start, ShortcutKey stop, ShortcutKey toggle, ShortcutKey indicate, bool active, bool clearance, bool consistent = true)
		{
			k.SetBacklight(start,
				active && consistent ? Xbe24Keyboard.Green
				: active ? Xbe24Keyboard.Yellow
				: clearance ? Xbe24Keyboard.LightGreen
				: k.IsKeyPressed(start) ? Xbe24Keyboard.Orange
				: Xbe24Keyboard.LightRed);

			k.SetBacklight(stop,
				!active && consistent ? Xbe24Keyboard.Red
				: Xbe24Keyboard.LightRed);

			k.SetBacklight(toggle,
				active && consistent ? Xbe24Keyboard.Green
				: active ? Xbe24Keyboard.Yellow
				: !clearance && k.IsKeyPressed(toggle) ? Xbe24Keyboard.Orange
				: Xbe24Keyboard.Red);

			k.SetBacklight(indicate,
				active && consistent ? Xbe24Keyboard.Green
				: active ? Xbe24Keyboard.Yellow
				: Xbe24Keyboard.Red);
		}

		/// <summary>
		/// The callers pass clearance as "fill level not Full". A selected tank that is full
		/// therefore shows red with the flag set, and an unselected full tank shows orange while
		/// its key is held.
		/// </summary>
		private static void UpdateMwSelectKeys(Xbe24Keyboard k, ShortcutKey select, ShortcutKey indicate, bool selected, bool wantSelected, bool clearance)
		{
			k.SetBacklight(select,
				selected && !clearance ? (Xbe24Keyboard.Red, true)
				: selected ? (Xbe24Keyboard.Blue, false)
				: !clearance && k.IsKeyPressed(select) ? (Xbe24Keyboard.Orange, false)
				: wantSelected && !clearance ? (Xbe24Keyboard.Red, true)
				: wantSelected ? (Xbe24Keyboard.Blue, true)
				: clearance ? (Xbe24Keyboard.LightBlue, false)
				: (Xbe24Keyboard.LightRed, false));

			k.SetBacklight(indicate,
				selected && !clearance ? (Xbe24Keyboard.Red, true)
				: selected ? (Xbe24Keyboard.Blue, false)
				: wantSelected && !clearance ? (Xbe24Keyboard.Red, true)
				: wantSelected ? (Xbe24Keyboard.Blue, true)
				: clearance ? (Xbe24Keyboard.LightBlue, false)
				: (Xbe24Keyboard.LightRed, false));
		}

		/// <summary>
		/// auto is a FillState threshold compared with &gt;=, so this relies on the enum's
		/// declaration order. pumping is true when the matching MP pump runs forward. Example:
		/// stirrer off, pump forward, fill at or above auto gives start (LightGreen, true) and stop
		/// (Red, true).
		/// </summary>
		private static void UpdateMwStirrerKeys(Xbe24Keyboard k, FillState auto, ShortcutKey start, ShortcutKey stop, ShortcutKey toggle, ShortcutKey indicate, bool active, bool pumping, FillState filling)
		{
			k.SetBacklight(start,
				active && pumping && filling >= auto ? (Xbe24Keyboard.Green, false)
				: active ? (Xbe24Keyboard.Green, true)
				: pumping && filling >= auto ? (Xbe24Keyboard.LightGreen, true)
				: filling >= auto ? (Xbe24Keyboard.LightGreen, false)
				: (Xbe24Keyboard.LightRed, false));

			k.SetBacklight(stop,
				active && pumping && filling >= auto ? (Xbe24Keyboard.LightRed, false)
				: active ? (Xbe24Keyboard.LightRed, true)
				: pumping && filling >= auto ? (Xbe24Keyboard.Red, true)
				: (Xbe24Keyboard.Red, false));

			k.SetBacklight(toggle,
				active && pumping && filling >= auto ? (Xbe24Keyboard.Green, false)
				: active ? (Xbe24Keyboard.Green, true)
				: pumping && filling >= auto ? (Xbe24Keyboard.Red, true)
				: filling >= auto ? (Xbe24Keyboard.Yellow, false)
				: (Xbe24Keyboard.Red, false));

			k.SetBacklight(indicate,
				active && pumping && filling >= auto ? (Xbe24Keyboard.Green, false)
				: active ? (Xbe24Keyboard.Green, true)
				: pumping && filling >= auto ? (Xbe24Keyboard.Red, true)
				: filling >= auto ? (Xbe24Keyboard.Yellow, false)
				: (Xbe24Keyboard.Red, false));
		}

		/// <summary>
		/// Runs as an Update handler on the dispatcher and also directly from Keyboard_KeysChanged.
		/// It needs a SelrafenPlant sender that has a keyboard and otherwise returns without
		/// changes.
		/// </summary>
		protected void UpdateKeyboardBacklights(object sender, PlantEventArgs evt)
		{
			if (sender is not SelrafenPlant plant)
			{
				return;
			}

			if (plant.Keyboard is not Xbe24Keyboard k)
			{
				return;
			}

			k.SetBacklight(ShortcutKey.INDICATE_PRESS_CROSS_AUGER, State.PressCrossAuger_IsActive ? Xbe24Keyboard.Green : Xbe24Keyboard.Red);
			k.SetBacklight(ShortcutKey.INDICATE_PRESS1_CLEARANCE, State.Press1_HasClearance ? Xbe24Keyboard.Green : Xbe24Keyboard.Red);
			k.SetBacklight(ShortcutKey.INDICATE_PRESS2_CLEARANCE, State.Press2_HasClearance ? Xbe24Keyboard.Green : Xbe24Keyboard.Red);

			// The augers and the Rebler always pass clearance true. Their start keys are therefore
			// light green when idle and never orange.
			UpdateMotorKeys(k,
				ShortcutKey.START_AUGER1, ShortcutKey.STOP_AUGER1, ShortcutKey.TOGGLE_AUGER1, ShortcutKey.INDICATE_AUGER1,
				State.Auger1_IsActive, true);

			UpdateMotorKeys(k,
				ShortcutKey.START_AUGER2, ShortcutKey.STOP_AUGER2, ShortcutKey.TOGGLE_AUGER2, ShortcutKey.INDICATE_AUGER2,
				State.Auger2_IsActive, true);

			UpdateMotorKeys(k,
				ShortcutKey.START_AUGER3, ShortcutKey.STOP_AUGER3, ShortcutKey.TOGGLE_AUGER3, ShortcutKey.INDICATE_AUGER3,
				State.Auger3_IsActive, true);

			UpdateMotorKeys(k,
				ShortcutKey.START_REBLER, ShortcutKey.STOP_REBLER, ShortcutKey.TOGGLE_REBLER, ShortcutKey.INDICATE_REBLER,
				State.Rebler_IsActive, true);

			UpdateMotorKeys(k,
				ShortcutKey.START_TROUGH_AUGER, ShortcutKey.STOP_TROUGH_AUGER, ShortcutKey.TOGGLE_TROUGH_AUGER, ShortcutKey.INDICATE_TROUGH_AUGER,
				State.TroughAuger_IsActive, State.TroughAuger_HasClearance);

			UpdateMotorKeys(k,
				ShortcutKey.START_WASTE_DISPOSAL, ShortcutKey.STOP_WASTE_DISPOSAL, ShortcutKey.TOGGLE_WASTE_DISPOSAL, ShortcutKey.INDICATE_WASTE_DISPOSAL,
				State.WasteDisposal_IsActive, true, State.WasteDisposal_IsConsistent);

			// A tank only counts as having clearance while its fill level is not Full.
			UpdateMwSelectKeys(k,
				ShortcutKey.SELECT_MW1, ShortcutKey.INDICATE_MW1_SELECTED,
				State.MW1_IsSelected, State.MW1_WantSelected,
				State.MW1_FillLevel != FillState.Full);

			UpdateMwSelectKeys(k,
				ShortcutKey.SELECT_MW2, ShortcutKey.INDICATE_MW2_SELECTED,
				State.MW2_IsSelected, State.MW2_WantSelected,
				State.MW2_FillLevel != FillState.Full);

			// The threshold comes from the connected controller, or from the configuration when
			// none is connected.
			UpdateMwStirrerKeys(k,
				Plc?.AutoStirrer ?? App.Config.PlcAutoStirrer,
				ShortcutKey.START_STIRRER_MW1, ShortcutKey.STOP_STIRRER_MW1, ShortcutKey.TOGGLE_STIRRER_MW1, ShortcutKey.INDICATE_STIRRER_MW1,
				State.MW1_Stirrer_IsActive, State.MP1_State == MotorState.Forward, State.MW1_FillLevel);

			UpdateMwStirrerKeys(k,
				Plc?.AutoStirrer ?? App.Config.PlcAutoStirrer,
				ShortcutKey.START_STIRRER_MW2, ShortcutKey.STOP_STIRRER_MW2, ShortcutKey.TOGGLE_STIRRER_MW2, ShortcutKey.INDICATE_STIRRER_MW2,
				State.MW2_Stirrer_IsActive, State.MP2_State == MotorState.Forward, State.MW2_FillLevel);

			// Collects source pumps whose path key is held while the pump is active and no
			// matching path is selected. These pumps get highlightOff, so their stop and toggle
			// keys turn orange.
			Dictionary<Pump, bool> pumpsActive = new Dictionary<Pump, bool>();
			foreach ((var sk, var (source, srcPump, node, sink)) in Graph.PathShortcuts)
			{
				// Shortcuts that have no physical key in the configuration are skipped.
				if (App.Config.MapKey(sk) is not int key)
				{
					continue;
				}

				bool hasPump = srcPump.IsActive;
				bool hasClearance = sink.HasFillingClearance;

				Path? freePath = plant.Graph.SelectedPaths
					.Select(p => (Path?)p)
					.Where(p => p?.Matches(source, node, sink) ?? false)
					.FirstOrDefault();

				if (freePath is Path fp)
				{
					bool path = fp.IsReady;
					// True when every hop except the last is a valve, a pipe join or a pump.
					bool noPump = !fp.Hops
						.SkipLast(1)
						.Any(h => h.Node is not Valve && h.Node is not PipeJoin && h.Node is not Pump);

					// Colour order: held without sink clearance gives orange, no clearance gives
					// red, and the remaining colours depend on hasPump and noPump. The flag is set
					// when the sink has no clearance or the path is not ready.
					k.SetBacklight(key,
						!hasClearance && k.IsKeyPressed(key) ? Xbe24Keyboard.Orange
						: !hasClearance ? Xbe24Keyboard.Red
						: hasPump && noPump ? Xbe24Keyboard.Cyan
						: hasPump ? Xbe24Keyboard.Purple
						: noPump ? Xbe24Keyboard.Blue
						: Xbe24Keyboard.Magenta,
						!hasClearance || !path);
				}
				else
				{
					// The free path found here is used only to choose a colour. Nothing is added
					// to the graph.
					freePath = Graph.GetFreePath(node != null ? new INode[] { source, node, sink } : new INode[] { source, sink }, true);

					bool path = freePath != null;

					if (hasPump && k.IsKeyPressed(key))
					{
						pumpsActive[srcPump] = true;
					}

					k.SetBacklight(key,
						(!path || !hasClearance) && k.IsKeyPressed(key) ? Xbe24Keyboard.Orange
						: !path || !hasClearance ? Xbe24Keyboard.LightRed
						: hasPump && k.IsKeyPressed(key) ? Xbe24Keyboard.Orange
						: hasPump ? Xbe24Keyboard.Neutral
						: Xbe24Keyboard.LightBlue);
				}
			}

			// MP1 and MP2 pass true as the last argument and P12 to P6 pass false. A map key that
			// is missing reads as false.
			UpdatePumpKeys(k,
				ShortcutKey.START_MP1, ShortcutKey.STOP_MP1, ShortcutKey.TOGGLE_MP1, ShortcutKey.INDICATE_MP1,
				plant.State.MP1, pumpsActive.GetValueOrDefault(Graph.MP1), true);

			UpdatePumpKeys(k,
				ShortcutKey.START_MP2, ShortcutKey.STOP_MP2, ShortcutKey.TOGGLE_MP2, ShortcutKey.INDICATE_MP2,
				plant.State.MP2, pumpsActive.GetValueOrDefault(Graph.MP2), true);

			UpdatePumpKeys(k,
				ShortcutKey.ENABLE_P12, ShortcutKey.DISABLE_P12, ShortcutKey.TOGGLE_P12, ShortcutKey.INDICATE_P12,
				plant.State.P12, pumpsActive.GetValueOrDefault(Graph.P12), false);

			UpdatePumpKeys(k,
				ShortcutKey.ENABLE_P3, ShortcutKey.DISABLE_P3, ShortcutKey.TOGGLE_P3, ShortcutKey.INDICATE_P3,
				plant.State.P3, pumpsActive.GetValueOrDefault(Graph.P3), false);

			UpdatePumpKeys(k,
				ShortcutKey.ENABLE_P4, ShortcutKey.DISABLE_P4, ShortcutKey.TOGGLE_P4, ShortcutKey.INDICATE_P4,
				plant.State.P4, pumpsActive.GetValueOrDefault(Graph.P4), false);

			UpdatePumpKeys(k,
				ShortcutKey.ENABLE_P5, ShortcutKey.DISABLE_P5, ShortcutKey.TOGGLE_P5, ShortcutKey.INDICATE_P5,
				plant.State.P5, pumpsActive.GetValueOrDefault(Graph.P5), false);

			UpdatePumpKeys(k,
				ShortcutKey.ENABLE_P6, ShortcutKey.DISABLE_P6, ShortcutKey.TOGGLE_P6, ShortcutKey.INDICATE_P6,
				plant.State.P6, pumpsActive.GetValueOrDefault(Graph.P6), false);
		}

		public void Dispose()
		{
			// Both loops test this flag, so they finish their current iteration and then exit.
			IsRunning = false;

			// Wait for the loops, serving their calls to the main dispatcher meanwhile:
			while (ReconnectThread?.Join(10) == false || PlcThread?.Join(10) == false)
			{
				App.MainDispatcher?.Invoke(() => { }, DispatcherPriority.Background);
			}

			// The poll loop has already tried Shutdown before exiting. Only the objects are
			// released here.
			Plc?.Dispose();
			Keyboard?.Dispose();

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Builds the selected paths once on the UI thread, then polls until shutdown or until the
		/// connection is dropped.
		/// </summary>
		protected async Task PlcLoop(object parameters)
		{
			// Invoke is synchronous, so paths are rebuilt from the controller state before the
			// first poll raises any update.
			App.MainDispatcher?.Invoke(InitializePaths);

			while (IsRunning && Plc != null)
			{
				var updateStart = DateTime.Now;

				try
				{
					await Plc.Update();

					LastRttNs = (long)(DateTime.Now - updateStart).TotalNanoseconds;

					RaiseUpdateEvent(new PlantEventArgs());
				}
				catch (Exception exc)
				{
					LastRttNs = null;

					// Timeouts and I/O errors drop the connection: Plc becomes null, the loop
					// ends, and ReconnectLoop opens a new one. Any other error waits one second
					// and retries on the same connection.
					if (exc is TimeoutException or System.IO.IOException)
					{
						PlcConnectionError = $"{exc.GetType().Name}: {exc.Message}";
						Plc?.Dispose();
						Plc = null;
					}
					else
					{
						await Task.Delay(1000);
					}
				}
			}

			// Plc is only still set here when the loop ended because IsRunning was cleared, so
			// Shutdown is not attempted on a dropped connection.
			if (Plc != null)
			{
				try
				{
					await Plc.Shutdown();
				}
				catch (Exception exc)
				{
					App.MainDispatcher?.Invoke(() =>
					{
						string message =
							"Beim Schließen der Verbindung zur SPS ist ein Fehler aufgetreten:\n\n" +
							$"{exc.Message}";

						if (exc.InnerException != null)
						{
							message += $"\n\n{exc.InnerException.Message}";
						}

						MessageBox.Show(
							message,
							"SPS-Fehler",
							MessageBoxButton.OK,
							MessageBoxImage.Error
						);
					});
				}
			}

			// A final update lets the UI and backlights show the disconnected or stopped state.
			RaiseUpdateEvent(new PlantEventArgs());
		}


		/// <summary>
		/// Replaces the graph's selected paths with the ones reconstructed from the controller's
		/// valve wishes. All valves are closed first, and paths that cross a locked valve are not
		/// added back.
		/// </summary>
		public void InitializePaths()
		{
			// ToList forces the lazy iterator now, before the valves are closed below.
			List<Path> newPaths = ReconstructSelectedPaths().ToList();

			// A copy is enumerated because RemovePath changes SelectedPaths.
			foreach (Path path in Graph.SelectedPaths.ToList())
			{
				Graph.RemovePath(path);
			}

			// Close all valves
			for (int n = 1; n <= 57; n++)
			{
				// Goes through App.Plant rather than this instance, and does nothing when either
				// one is null.
				App.Plant?.Plc?.CloseV(n);
			}

			foreach (Path path in newPaths)
			{
				// Paths that cross any locked inner valve are left unselected, although their
				// valves stay closed.
				if (path.InnerValves.Any(v => v.IsLocked))
				{
					continue;
				}
				Graph.AddPath(path);
			}
		}

		/// <summary>
		/// Lazy iterator. For each source it gathers candidate paths to every sink and yields one
		/// only when exactly one candidate exists. A source with zero or two candidates contributes
		/// nothing.
		/// </summary>
		public IEnumerable<Path> ReconstructSelectedPaths()
		{
			if (App.Plant == null)
			{
				yield break;
			}

			var sources = Graph.Nodes.Where(n => n is ISource).ToList();
			var sinks = Graph.Nodes.Where(n => n is ISink).ToList();

			foreach (var source in sources)
			{
				List<Path> sinkPaths = [];

				foreach (var sink in sinks)
				{
					// The filter admits nodes that are not sinks, and admits controlled valves
					// only if State.Valve_WantOpen is true for their number.
					sinkPaths.AddRange(Graph.GetPaths(source, sink, null, n => {
						return n is not ISink && (n is not ControlledValve v || State.Valve_WantOpen(v.Nr));
					}));
				}

				if (sinkPaths.Count == 1)
				{
					yield return sinkPaths.First();
				}
			}
		}

		/// <summary>
		/// Pressing a path shortcut for a source that already has a selected path first removes
		/// that path. If the removed path already ended at this sink, and passed the intermediate
		/// when one is given, nothing more happens, so a second press deselects the path. Otherwise
		/// a free path is searched and added. If none is found, the source is left with no
		/// selection.
		/// </summary>
		public void FastSelect(ISource source, INode? intermediate, ISink sink)
		{
			var sourcePath = Graph.SelectedPaths.Select(p => (Path?)p).FirstOrDefault(p => p?.Start == source);

			if (sourcePath is Path p)
			{
				// This will a throw a NoClearanceException.
				if (p.HasActivePump)
				{
					// Thrown before anything is removed, so the current path stays selected.
					throw new NoClearanceException("Pumpe aktiv");
				}

				Graph.RemovePath(p);

				if (p.End == sink && (intermediate == null || p.Contains(intermediate)))
				{
					return;
				}
			}

			sourcePath = Graph.GetFreePath(intermediate != null ? new INode[] { source, intermediate, sink } : new INode[] { source, sink }, false);

			if (sourcePath is Path path)
			{
				Graph.AddPath(path);
			}
		}

		/// <summary>
		/// Ignored when there is no controller or the key is not mapped. Any exception, such as
		/// NoClearanceException from FastSelect, is swallowed, and then no update is raised.
		/// </summary>
		private void Keyboard_KeyDown(object sender, int keyIndex)
		{
			if (Plc == null || App.Config.MapKey(keyIndex) is not ShortcutKey k)
			{
				return;
			}

			try
			{
				if (Graph.PathShortcuts.TryGetValue(k, out var path))
				{
					FastSelect(path.Src, path.Wp, path.Dst);
				}
				else
				{
					switch (k)
					{
						case ShortcutKey.START_REBLER: StartRebler(); break;
						case ShortcutKey.STOP_REBLER: StopRebler(); break;
						case ShortcutKey.TOGGLE_REBLER: ToggleRebler(); break;
						case ShortcutKey.START_WASTE_DISPOSAL: StartWasteDisposal(); break;
						case ShortcutKey.STOP_WASTE_DISPOSAL: StopWasteDisposal(); break;
						case ShortcutKey.TOGGLE_WASTE_DISPOSAL: ToggleWasteDisposal(); break;
						case ShortcutKey.START_AUGER1: StartAuger1(); break;
						case ShortcutKey.STOP_AUGER1: StopAuger1(); break;
						case ShortcutKey.TOGGLE_AUGER1: ToggleAuger1(); break;
						case ShortcutKey.START_AUGER2: StartAuger2(); break;
						case ShortcutKey.STOP_AUGER2: StopAuger2(); break;
						case ShortcutKey.TOGGLE_AUGER2: ToggleAuger2(); break;
						case ShortcutKey.START_AUGER3: StartAuger3(); break;
						case ShortcutKey.STOP_AUGER3: StopAuger3(); break;
						case ShortcutKey.TOGGLE_AUGER3: ToggleAuger3(); break;
						case ShortcutKey.START_TROUGH_AUGER: StartTroughAuger(); break;
						case ShortcutKey.STOP_TROUGH_AUGER: StopTroughAuger(); break;
						case ShortcutKey.TOGGLE_TROUGH_AUGER: ToggleTroughAuger(); break;
						case ShortcutKey.SELECT_MW1: SelectMW1(); break;
						case ShortcutKey.SELECT_MW2: SelectMW2(); break;
						case ShortcutKey.START_STIRRER_MW1: StartStirrerMW1(); break;
						case ShortcutKey.STOP_STIRRER_MW1: StopStirrerMW1(); break;
						case ShortcutKey.TOGGLE_STIRRER_MW1: ToggleStirrerMW1(); break;
						case ShortcutKey.START_STIRRER_MW2: StartStirrerMW2(); break;
						case ShortcutKey.STOP_STIRRER_MW2: StopStirrerMW2(); break;
						case ShortcutKey.TOGGLE_STIRRER_MW2: ToggleStirrerMW2(); break;
						case ShortcutKey.START_MP1: StartMP1Forward(); break;
						case ShortcutKey.STOP_MP1: StopMP1(); break;
						case ShortcutKey.TOGGLE_MP1: ToggleMP1(); break;
						case ShortcutKey.START_MP2: StartMP2Forward(); break;
						case ShortcutKey.STOP_MP2: StopMP2(); break;
						case ShortcutKey.TOGGLE_MP2: ToggleMP2(); break;
						case ShortcutKey.ENABLE_P12: EnableP12(); break;
						case ShortcutKey.DISABLE_P12: DisableP12(); break;
						case ShortcutKey.TOGGLE_P12: ToggleP12(); break;
						case ShortcutKey.ENABLE_P3: EnableP3(); break;
						case ShortcutKey.DISABLE_P3: DisableP3(); break;
						case ShortcutKey.TOGGLE_P3: ToggleP3(); break;
						case ShortcutKey.ENABLE_P4: EnableP4(); break;
						case ShortcutKey.DISABLE_P4: DisableP4(); break;
						case ShortcutKey.TOGGLE_P4: ToggleP4(); break;
						case ShortcutKey.ENABLE_P5: EnableP5(); break;
						case ShortcutKey.DISABLE_P5: DisableP5(); break;
						case ShortcutKey.TOGGLE_P5: ToggleP5(); break;
						case ShortcutKey.ENABLE_P6: EnableP6(); break;
						case ShortcutKey.DISABLE_P6: DisableP6(); break;
						case ShortcutKey.TOGGLE_P6: ToggleP6(); break;
						// INDICATE keys and unhandled values return here without raising an
						// update.
						default: return;
					}
				}

				RaiseUpdateEvent(new PlantEventArgs());
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Recolours right away when keys change, so held-key orange states show without waiting
		/// for the next poll.
		/// </summary>
		private void Keyboard_KeysChanged(object sender, Xbe24Keyboard.KeyState state)
		{
			UpdateKeyboardBacklights(this, new PlantEventArgs());
		}

		/// <summary>
		/// These pass-through commands silently do nothing while disconnected.
		/// </summary>
		public void OpenV(int n) => Plc?.OpenV(n);
		public void CloseV(int n) => Plc?.CloseV(n);

		public void SelectMW1() => Plc?.SelectMW1();
		public void SelectMW2() => Plc?.SelectMW2();

		public void StartTroughAuger() => Plc?.StartTroughAuger();
		public void StopTroughAuger() => Plc?.StopTroughAuger();

		public void StartRebler() => Plc?.StartRebler();
		public void StopRebler() => Plc?.StopRebler();

		public void StartStirrerMW1() => Plc?.StartStirrerMW1();
		public void StopStirrerMW1() => Plc?.StopStirrerMW1();

		public void StartStirrerMW2() => Plc?.StartStirrerMW2();
		public void StopStirrerMW2() => Plc?.StopStirrerMW2();

		public void StartAuger1() => Plc?.StartAuger1();
		public void StopAuger1() => Plc?.StopAuger1();

		public void StartAuger2() => Plc?.StartAuger2();
		public void StopAuger2() => Plc?.StopAuger2();

		public void StartAuger3() => Plc?.StartAuger3();
		public void StopAuger3() => Plc?.StopAuger3();

		public void StartWasteDisposal() => Plc?.StartWasteDisposal();
		public void StopWasteDisposal() => Plc?.StopWasteDisposal();

		/// <summary>
		/// Backward runs are only reachable through these methods, because the keyboard's START_MP
		/// keys call the Forward variants.
		/// </summary>
		public void StartMP1Forward() => Plc?.StartMP1Forward();
		public void StartMP1Backward() => Plc?.StartMP1Backward();
		public void StopMP1() => Plc?.StopMP1();

		public void StartMP2Forward() => Plc?.StartMP2Forward();
		public void StartMP2Backward() => Plc?.StartMP2Backward();
		public void StopMP2() => Plc?.StopMP2();

		public void EnableP12() => Plc?.EnableP12();
		public void DisableP12() => Plc?.DisableP12();

		public void EnableP3() => Plc?.EnableP3();
		public void DisableP3() => Plc?.DisableP3();

		public void EnableP4() => Plc?.EnableP4();
		public void DisableP4() => Plc?.DisableP4();

		public void EnableP5() => Plc?.EnableP5();
		public void DisableP5() => Plc?.DisableP5();

		public void EnableP6() => Plc?.EnableP6();
		public void DisableP6() => Plc?.DisableP6();

		/// <summary>
		/// The toggles decide from the last polled State. Two presses before the next poll
		/// therefore send the same command twice.
		/// </summary>
		public void ToggleTroughAuger()
		{
			if (State.TroughAuger_IsActive) StopTroughAuger();
			else StartTroughAuger();
		}

		public void ToggleRebler()
		{
			if (State.Rebler_IsActive) StopRebler();
			else StartRebler();
		}

		public void ToggleAuger1()
		{
			if (State.Auger1_IsActive) StopAuger1();
			else StartAuger1();
		}

		public void ToggleAuger2()
		{
			if (State.Auger2_IsActive) StopAuger2();
			else StartAuger2();
		}

		public void ToggleAuger3()
		{
			if (State.Auger3_IsActive) StopAuger3();
			else StartAuger3();
		}

		public void ToggleWasteDisposal()
		{
			if (State.WasteDisposal_IsActive) StopWasteDisposal();
			else StartWasteDisposal();
		}

		public void ToggleStirrerMW1()
		{
			if (State.MW1_Stirrer_IsActive) StopStirrerMW1();
			else StartStirrerMW1();
		}

		public void ToggleStirrerMW2()
		{
			if (State.MW2_Stirrer_IsActive) StopStirrerMW2();
			else StartStirrerMW2();
		}

		/// <summary>
		/// WantActive is checked as well, so a pump that is requested but not yet running is
		/// stopped rather than started again.
		/// </summary>
		public void ToggleMP1()
		{
			if (State.MP1_IsActive || State.MP1_WantActive) StopMP1();
			else StartMP1Forward();
		}

		public void ToggleMP2()
		{
			if (State.MP2_IsActive || State.MP2_WantActive) StopMP2();
			else StartMP2Forward();
		}

		public void ToggleP12()
		{
			if (State.P12_IsActive || State.P12_WantActive) DisableP12();
			else EnableP12();
		}

		public void ToggleP3()
		{
			if (State.P3_IsActive || State.P3_WantActive) DisableP3();
			else EnableP3();
		}

		public void ToggleP4()
		{
			if (State.P4_IsActive || State.P4_WantActive) DisableP4();
			else EnableP4();
		}

		public void ToggleP5()
		{
			if (State.P5_IsActive || State.P5_WantActive) DisableP5();
			else EnableP5();
		}

		public void ToggleP6()
		{
			if (State.P6_IsActive || State.P6_WantActive) DisableP6();
			else EnableP6();
		}
	}
}
