// Stand-in for PIEHidNetCore, the X-keys SDK of P.I. Engineering, which no registry here serves.
// It holds only the members that CalveRio's Xbe24Keyboard calls and hands the USB HID work on to HidSharp.
// The results are 0 on success, as Xbe24Keyboard checks.
using HidSharp;

namespace PIEHidNetCore;

public interface PIEDataHandler
{
    void HandlePIEHidData(byte[] data, PIEDevice sourceDevice, int error);
}

public interface PIEErrorHandler
{
    void HandlePIEHidError(PIEDevice sourceDevice, int error);
}

public class PIEDevice
{
    private const int VendorId = 0x05F3;

    private readonly HidDevice Device;
    private HidStream? Stream;
    private PIEErrorHandler? ErrorHandler;

    public int Pid => Device.ProductID;
    public int HidUsagePage { get; }
    public int HidUsage { get; }
    public int WriteLength { get; }

    private PIEDevice(HidDevice device)
    {
        Device = device;
        uint usage = device.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).FirstOrDefault();
        HidUsagePage = (int)(usage >> 16);
        HidUsage = (int)(usage & 0xFFFF);
        WriteLength = device.GetMaxOutputReportLength();
    }

    /// <summary>
    /// Lists the HID interfaces of all plugged-in P.I. Engineering devices.
    /// </summary>
    public static PIEDevice[] EnumeratePIE()
        => DeviceList.Local.GetHidDevices(VendorId).Select(d => new PIEDevice(d)).ToArray();

    public int SetupInterface() => Device.TryOpen(out Stream) ? 0 : 1;

    /// <summary>
    /// Starts a background loop that hands each input report to <paramref name="handler"/>.
    /// </summary>
    public int SetDataCallback(PIEDataHandler handler)
    {
        if (Stream is not HidStream stream)
            return 1;
        stream.ReadTimeout = Timeout.Infinite;
        new Thread(() =>
        {
            byte[] buffer = new byte[Device.GetMaxInputReportLength()];
            try
            {
                while (true)
                {
                    int n = stream.Read(buffer, 0, buffer.Length);
                    handler.HandlePIEHidData(buffer[..n], this, 0);
                }
            }
            catch (Exception)
            {
                if (Stream == stream)   // not closed on purpose
                    ErrorHandler?.HandlePIEHidError(this, 2);
            }
        }) { IsBackground = true }.Start();
        return 0;
    }

    public int SetErrorCallback(PIEErrorHandler handler)
    {
        ErrorHandler = handler;
        return 0;
    }

    public int WriteData(byte[] data)
    {
        try
        {
            Stream!.Write(data);
            return 0;
        }
        catch (Exception)
        {
            return 3;
        }
    }

    public void CloseInterface()
    {
        var stream = Stream;
        Stream = null;
        stream?.Dispose();
    }
}
