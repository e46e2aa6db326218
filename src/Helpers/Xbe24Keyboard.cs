/*
 * Wraps a HID keypad found through PIEHidNetCore: it turns input reports into per-key down and up
 * events and sends backlight and flash commands to the device. The constructor picks the device
 * and registers this object as both data and error callback, so the library calls HandlePIEHidData
 * and HandlePIEHidError. Key state is kept as a bitmask snapshot, and each new report is compared
 * against the previous one. LED settings are cached in LastStates, so a per-key write that repeats
 * the cached color and flash setting is skipped.
 */
using PIEHidNetCore;
using System.Drawing;
using System.IO;

namespace CalveRio.Helpers;

public class Xbe24Keyboard : IDisposable, PIEDataHandler, PIEErrorHandler
{
	public static readonly Color Off = Color.FromArgb(0, 0, 0);
	public static readonly Color DefaultBacklight = Color.FromArgb(3, 3, 3);
	public static readonly Color Neutral = Color.FromArgb(4, 4, 4);
	public static readonly Color Red = Color.FromArgb(255, 0, 0);
	public static readonly Color Green = Color.FromArgb(0, 255, 0);
	public static readonly Color Blue = Color.FromArgb(0, 0, 255);
	public static readonly Color Yellow = Color.FromArgb(128, 128, 0);
	public static readonly Color Magenta = Color.FromArgb(128, 0, 128);
	public static readonly Color Cyan = Color.FromArgb(0, 128, 128);
	public static readonly Color Orange = Color.FromArgb(255, 32, 0);
	public static readonly Color Purple = Color.FromArgb(192, 32, 192);
	public static readonly Color Lime = Color.FromArgb(64, 255, 4);
	public static readonly Color LightRed = Color.FromArgb(32, 4, 4);
	public static readonly Color LightGreen = Color.FromArgb(4, 32, 4);
	public static readonly Color LightBlue = Color.FromArgb(4, 4, 32);

	protected readonly PIEDevice XbeDevice;

	/// <summary>
	/// Reads the snapshot from the most recent input report; it does not query the device.
	/// </summary>
	public bool IsKeyPressed(int keyIndex) => LastKeyState.GetKey(keyIndex);

	public event EventHandler<int>? KeyDown;
	public event EventHandler<int>? KeyUp;
	public event EventHandler<KeyState>? KeysChanged;
	public event EventHandler<int>? Error;

	/// <summary>
	/// Starts with all keys released, so the first report raises KeyDown for every key that is
	/// already held.
	/// </summary>
	private KeyState LastKeyState = new(new byte[4]);
	/// <summary>
	/// Two slots per key at index keyIndex*2 + bank, e.g. key 5 on LOWER is slot 11; the 48 slots
	/// cover keys 0 to 23.
	/// </summary>
	private readonly (Color Color, bool Flashing)[] LastStates = new (Color Color, bool Flashing)[48];

	public record struct KeyState(byte[] Rows)
	{
		/// <summary>
		/// Six keys per byte, e.g. key 13 reads bit 1 of Rows[2].
		/// </summary>
		public bool GetKey(int n) => (Rows[n / 6] & (1 << (n % 6))) != 0;
	}

	public enum LedBank
	{
		UPPER,
		LOWER,
	}

	public Xbe24Keyboard(int pid = 0x0555)
	{
		foreach (PIEDevice device in PIEDevice.EnumeratePIE())
		{
			// The first enumerated device that meets all four conditions is used.
			if (device.Pid == pid && device.HidUsagePage == 0xc && device.HidUsage == 0x1 && device.WriteLength > 1)
			{
				XbeDevice = device;
				break;
			}
		}
		if (XbeDevice is null)
			throw new ArgumentException($"No XBE keyboard with id 05f3:{pid:x4}");
		// Each step must return 0. The interface is set up first, then both callbacks, and the
		// backlight is written last.
		int ret = XbeDevice.SetupInterface();
		if (ret != 0)
			throw new IOException($"Unable to SetupInterface for XBE keyboard: {ret}");
		ret = XbeDevice.SetDataCallback(this);
		if (ret != 0)
			throw new IOException($"Unable to SetDataCallback for XBE keyboard: {ret}");
		ret = XbeDevice.SetErrorCallback(this);
		if (ret != 0)
			throw new IOException($"Unable to SetErrorCallback for XBE keyboard: {ret}");

		SetBacklight(DefaultBacklight);
	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
		// Goes through SendCommand, so a failing write throws before CloseInterface is reached.
		SetBacklight(DefaultBacklight);
		XbeDevice?.CloseInterface();
	}

	public void HandlePIEHidData(byte[] data, PIEDevice sourceDevice, int error)
	{
		if (sourceDevice != XbeDevice)
			return;

		// The first 3 bytes in `data` are for metadata & seed
		KeyState newState = new(data[3..(3 + 5)]);
		// The stored state is replaced before events fire, so handlers that call IsKeyPressed
		// already see the new report.
		KeyState last = LastKeyState;
		LastKeyState = newState;
		HandleKeyStateChange(newState, last);
	}

	public void HandlePIEHidError(PIEDevice sourceDevice, int error)
	{
		if (sourceDevice != XbeDevice)
			return;

		Error?.Invoke(this, error);
	}

	protected void HandleKeyStateChange(KeyState current, KeyState last)
	{
		// Compares keys 0 to 23, the first four row bytes. Unchanged keys raise nothing, but
		// KeysChanged fires for every report.
		for (int i = 0; i < 6 * 4; i++)
		{
			if (!last.GetKey(i) && current.GetKey(i))
			{
				KeyDown?.Invoke(this, i);
			}
			else if (last.GetKey(i) && !current.GetKey(i))
			{
				KeyUp?.Invoke(this, i);
			}
		}
		KeysChanged?.Invoke(this, current);
	}

	protected void SendCommand(byte command, byte[] payload)
	{
		byte[] data = new byte[XbeDevice.WriteLength];
		// Byte 0 stays zero, byte 1 holds the command, and the payload starts at byte 2, cut short
		// to fit WriteLength.
		data[1] = command;
		Array.Copy(payload, 0, data, 2, Math.Min(payload.Length, data.Length - 2));
		int ret;
		// Repeats the write for as long as WriteData returns 404; any other nonzero code throws.
		do
		{
			ret = XbeDevice.WriteData(data);
		} while (ret == 404);
		if (ret != 0)
			throw new IOException($"Unable to WriteData for XBE keyboard: {ret}");
	}

	public void SetBacklight(int keyIndex, Color color, bool flashing = false)
	{
		SetBacklight(keyIndex, LedBank.UPPER, color, flashing);
		SetBacklight(keyIndex, LedBank.LOWER, color, flashing);
	}

	public void SetBacklight(int keyIndex, LedBank bank, Color color, bool flashing = false)
	{
		// Skips the device write when this LED already has that color and flash setting. The cache
		// is updated only after SendCommand returns without throwing.
		if (LastStates[keyIndex * 2 + (int)bank] == (color, flashing))
			return;
		SendCommand(0xa5, [(byte)keyIndex, (byte)bank, color.R, color.G, color.B, (byte)(flashing ? 1 : 0)]);
		LastStates[keyIndex * 2 + (int)bank] = (color, flashing);
	}

	public void SetBacklight(Color color)
	{
		SetBacklight(LedBank.UPPER, color);
		SetBacklight(LedBank.LOWER, color);
	}

	public void SetBacklight(LedBank bank, Color color)
	{
		SendCommand(0xa6, [(byte)bank, color.R, color.G, color.B]);
		// Marks every cached slot of the bank (even indices for UPPER, odd for LOWER) with the new
		// color and flashing off, so later per-key calls compare against the bank-wide value.
		for (int i = (int)bank; i < LastStates.Length; i += 2)
		{
			LastStates[i] = (color, false);
		}
	}

	/// <summary>
	/// Sends the interval in 16 ms units, e.g. 500 ms becomes 31. Intervals of 4096 ms or more
	/// exceed a byte and wrap in the cast.
	/// </summary>
	public void SetFlashFrequency(int ms) => SendCommand(0xb4, [(byte)(ms / 16)]);
}
