// Stand-in for the Toshiba T1 PLC and the plant wired to it, written from CalveRio's T1 (the T1 computer link)
// and LegacySelrafenPlc (the register map). It answers the frames that T1 sends on a serial port; the plant part
// only lets the valve sensors and the trough selector follow the outputs, every other input keeps what it was set to.
using System.IO.Ports;
using System.Text;

namespace T1Plc;

public sealed class T1PlcStandIn : IDisposable
{
    private readonly SerialPort Serial;
    private readonly ushort[] Registers = new ushort[256];
    private volatile bool Closed;

    /// <summary>
    /// Mode digit of the ST answer (2 = RUN, 6 = ERROR, ...).
    /// </summary>
    public int Mode { get; set; } = 2;

    /// <summary>
    /// Error code of the ER answer.
    /// </summary>
    public int ErrorCode { get; set; }

    public T1PlcStandIn(string portName)
    {
        Serial = new SerialPort(portName, 9600, Parity.Odd, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            NewLine = "\r",
            DtrEnable = true,
            RtsEnable = true,
            Encoding = Encoding.ASCII,
        };
        Serial.Open();
        Serial.DiscardInBuffer();
        UpdatePlant();
        new Thread(AnswerLoop) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        Closed = true;
        Serial.Dispose();
    }

    public ushort this[string register]
    {
        get { lock (Registers) return Registers[Number(register)]; }
        set { lock (Registers) { Registers[Number(register)] = value; UpdatePlant(); } }
    }

    private static int Number(string register) => int.Parse(register.AsSpan(2));

    /// <summary>
    /// Valves 1–57 (RW000–RW003) report closed (RW010–RW013) when their output is clear,
    /// the trough selector (RW014 bits 8–9) follows V58 (RW005 bit 2): 2 = MW1, 1 = MW2.
    /// </summary>
    private void UpdatePlant()
    {
        lock (Registers)
        {
            for (int i = 0; i < 3; i++)
                Registers[10 + i] = (ushort)~Registers[i];
            Registers[13] = (ushort)(Registers[13] & ~0x1FF | ~Registers[3] & 0x1FF);
            Registers[14] = (ushort)(Registers[14] & ~0x300 | ((Registers[5] & 0b100) != 0 ? 2 : 1) << 8);
        }
    }

    private void AnswerLoop()
    {
        try
        {
            while (true)
            {
                string line = Serial.ReadLine();
                (string cmd, string data) = ("CE", "02");  // format error
                try { (cmd, data) = Answer(line); }
                catch (Exception) { }
                var answer = new StringBuilder($"(A01{cmd}{data}&");
                answer.AppendFormat("{0:X2})", answer.ToString().Sum(c => c) & 0xFF);
                Serial.WriteLine(answer.ToString());
            }
        }
        catch (Exception) when (Closed)
        {
            // closed
        }
    }

    private (string cmd, string data) Answer(string line)
    {
        if (line.Length < 7 || !line.StartsWith("(A01") || !line.EndsWith(')'))
            throw new FormatException();
        string frame = line[..^1];
        if (frame.Length >= 9 && frame[^3] == '&')
        {
            if (Convert.ToInt32(frame[^2..], 16) != (frame[..^2].Sum(c => c) & 0xFF))
                return ("CE", "03");
            frame = frame[..^3];
        }
        string cmd = frame[4..6], data = frame[6..];
        string[] fields = data.Split(',');
        lock (Registers)
        {
            switch (cmd)
            {
                case "TS":
                    return (cmd, data);
                case "ST":
                    return (cmd, $"000{Mode}");
                case "ER":
                    return (cmd, ErrorCode.ToString());
                case "DR":
                    var values = new StringBuilder();
                    for (int i = 0; i < fields.Length; i += 2)
                        for (int n = 0; n < int.Parse(fields[i + 1]); n++)
                            values.Append($"{Registers[Number(fields[i]) + n]:X4}");
                    return (cmd, values.ToString());
                case "DW":
                    for (int i = 0; i < fields.Length; i += 2 + int.Parse(fields[i + 1]))
                        for (int n = 0; n < int.Parse(fields[i + 1]); n++)
                            Registers[Number(fields[i]) + n] = Convert.ToUInt16(fields[i + 2 + n], 16);
                    UpdatePlant();
                    return ("ST", $"000{Mode}");
                default:
                    return ("CE", "01");
            }
        }
    }
}
