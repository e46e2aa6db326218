/*
 * Talks to a PLC over a serial line using a text protocol. Each request is framed as "(A", station
 * 01, a two-letter command, optional data, an optional "&" with a two-hex-digit checksum, and ")",
 * ended by a carriage return. Public commands call SendCommand and then ReceiveResponse with the
 * reply code they expect. ReceiveResponse checks the frame and checksum and turns link errors, PLC
 * errors and error-mode status replies into T1Exception. Replies are matched only by their command
 * code, so each request has to get its reply before the next one is sent.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CalveRio.Helpers.Plc;

#pragma warning disable CA1416

public class T1 : IDisposable
{
    /// <summary>
    /// Opened in the constructor and used by every command; Dispose closes it.
    /// </summary>
    protected SerialPort Serial;
    public string PortName => Serial.PortName;
    public Status LastStatus { get; private set; }
    public T1Error LastError { get; private set; }
    /// <summary>
    /// The numeric values match the mode digit at position 3 of a status reply.
    /// </summary>
    public enum Mode
    {
        HALT = 1,
        RUN = 2,
        RUN_F = 3,
        HOLD = 4,
        ERROR = 6
    };
    /// <summary>
    /// Flags packs the first two status digits into one byte, each digit filling four bits.
    /// </summary>
    public readonly record struct Status(Mode Mode, int Flags);

    public T1(string portName, Parity parity = Parity.Odd)
    {
        // With NewLine set to carriage return, WriteLine ends each frame with it and ReadLine
        // returns one reply; a reply that takes longer than 500 ms makes ReadLine throw a
        // TimeoutException.
        Serial = new SerialPort(portName, 9600, parity, dataBits: 8, StopBits.One)
        {
            Handshake = Handshake.None,
            NewLine = "\r",
            ReadTimeout = 500,
            WriteTimeout = 500,
            DtrEnable = true,
            RtsEnable = true,
            Encoding = Encoding.ASCII,
        };
        Serial.Open();
        // Clearing both buffers keeps stale bytes from an earlier session from being read as the
        // first reply.
        Serial.DiscardInBuffer();
        Serial.DiscardOutBuffer();
    }


    #region Low level PLC communication

    protected async Task SendCommand(string cmd, string? data = null, bool checksum = true)
    {
        var line = new StringBuilder("(A", 256);
        line.AppendFormat("{0:00}{1}", 1, cmd); // PLC station fixed to 01
        if (data is not null)
        {
            // The limit keeps a full frame within 254 characters: 6 for the header and command,
            // 244 of data, then "&", two checksum digits and ")".
            if (data.Length > 244) throw new ArgumentException("T1 playload too long");
            line.Append(data);
        }
        if (checksum)
        {
            line.Append('&');
            // The checksum is the sum of the character codes from "(" through "&", reduced to its
            // low byte and written as two uppercase hex digits; a sum of 0x1234 becomes "34".
            int cs = Enumerable.Range(0, line.Length)
                           .Aggregate(0, (c, i) => (c + line[i]))
                           & 0xFF;
            line.AppendFormat("{0:X2}", cs);
        }

        line.Append(')');
        Serial.WriteLine(line.ToString());
    }

    protected async Task<(string cmd, string data)> ReceiveResponse(string? expectedCmd = null)
    {
        string line = Serial.ReadLine();
        // A valid reply is at least "(A01" plus a command, "&", two checksum digits and ")", so
        // eight characters is the shortest frame possible.
        if (line.Length < 8 || !line.StartsWith("(A") || !line.EndsWith(')') || line[^4] != '&')
            throw new FormatException("Invalid response from PLC (T1)");
        int cs = Convert.ToInt32(line[^3..^1], 16);
        // This sums everything up to and including "&", leaving out the two checksum digits and
        // ")", which mirrors how SendCommand builds its checksum.
        int c = Enumerable.Range(0, line.Length - 3)
                          .Aggregate(0, (c, i) => (c + line[i]))
                          & 0xFF;
        if (cs != c) throw new IOException("Ungültige Prüfsumme von SPS (T1)");

        // The command code follows "(A" and the two station digits, and the data runs from there
        // up to "&".
        string cmd = line.Substring(4, 2);
        string data = line[6..^4];

        switch (cmd)
        {
            // This case comes first, so a status reply showing mode 6 (ERROR) throws even when
            // "ST" was expected. It fetches the error code with a nested ER request before
            // throwing.
            case "ST" when data[3] == '6':
                await SendCommand("ER");
                int statusErrorCode = Convert.ToInt32((await ReceiveResponse("ER")).data);
                T1Error statusError = Enum.IsDefined(typeof(T1Error), statusErrorCode) ? (T1Error)statusErrorCode : T1Error.UNKNOWN_ERROR;
                throw new T1Exception($"PLC Error ({data}): {statusError.GetName()}" + (statusError.GetDescription() is { } statusErrorDescription ? $" ({statusErrorDescription})" : ""));
            // Any reply code matching the expected one is returned here, ahead of the CE and EE
            // cases below.
            case string c2 when c2 == expectedCmd:
                return (cmd, data);
            case "CE":
                int linkErrorCode = Convert.ToInt32(data);
                // Link error codes 1 to 3 get specific messages, and any other code gets a generic
                // one.
                throw linkErrorCode switch
                {
                    1 => new T1Exception($"Computer Link Error ({data}): Command error (Received command is illegal)"),
                    2 => new T1Exception($"Computer Link Error ({data}): Format error (Received message format is invalid)"),
                    3 => new T1Exception($"Computer Link Error ({data}): Checksum error (Checksum mismatch is detected)"),
                    _ => new T1Exception($"Computer Link Error ({data}): Unknown error")
                };
            case "EE":
                int errorCode = Convert.ToInt32(data);
                T1Error error = Enum.IsDefined(typeof(T1Error), errorCode) ? (T1Error)errorCode : T1Error.UNKNOWN_ERROR;
                throw new T1Exception($"PLC Error ({data}): {error.GetName()}" + (error.GetDescription() is { } errorDescription ? $" ({errorDescription})" : ""));
        }
        // With no expected code, any reply that is not an error is handed back as it is.
        if (expectedCmd is not null)
            throw new T1Exception($"Unexpected response from PLC (T1): {cmd} {data}");
        return (cmd, data);
    }

    #endregion

    #region PLC commands

    public void Dispose()
    {
        Serial.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The PLC echoes the test data, and the echo is compared with the sent text after spaces are
    /// removed from it.
    /// </summary>
    public async Task Test(string data = "_Ping_Pong_0123456789_abcdefghijklmnopqrstuvwxyz_ABCDEFGHIJKLMNOPQRSTUVWXYZ_")
    {
        await SendCommand("TS", data);
        string res = (await ReceiveResponse("TS")).data;
        if (data.Replace(" ", "") != res) throw new T1Exception("Wrong test response from PLC (T1)");
    }

    public async Task<Status> StatusRead()
    {
        // Sent without a checksum; the reply is still checked, since every reply must carry one.
        await SendCommand("ST", checksum: false);
        string data = (await ReceiveResponse("ST")).data;
        // For a reply such as "12?2", Flags is (1 << 4) | 2 = 0x12 and Mode is RUN; the result is
        // also stored in LastStatus.
        return LastStatus = new Status((Mode)data[3] - '0', (((data[0]-'0') << 4) | (data[1]-'0')) );
    }

    public async Task<T1Error> ErrorStatusRead()
    {
        await SendCommand("ER", checksum: false);
        // The error code is decimal, and codes outside the enumeration become UNKNOWN_ERROR.
        int data = Convert.ToInt32((await ReceiveResponse("ER")).data, 10);
        return LastError = Enum.IsDefined(typeof(T1Error), data) ? (T1Error)data : T1Error.UNKNOWN_ERROR;
    }

    public Task<ushort[]> DataRead(string register, int length) => DataRead((register, length));

    public async Task<ushort[]> DataRead(params (string register, int length)[] registers)
    {
        // The request lists each register and its word count, comma-separated, as
        // "register,count,register,count".
        await SendCommand("DR", string.Join(',', registers.Select(r => $"{r.register},{r.length}")));
        string res = (await ReceiveResponse("DR")).data;
        // Each word comes back as four hex digits, so reading counts of 2 and 1 needs exactly 12
        // characters; a reply of "00FF12340001" gives 0x00FF, 0x1234 and 0x0001.
        if (res.Length != registers.Sum(r => r.length) * 4)
            throw new T1Exception("Invalid response length from PLC (T1)");
        return Enumerable.Range(0, res.Length / 4).Select(i => Convert.ToUInt16(res.Substring(i * 4, 4), 16)).ToArray();
    }

    public Task<Status> DataWrite(string register, params ushort[] values) => DataWrite((register, values));

    public async Task<Status> DataWrite(params (string register, ushort[] values)[] registers)
    {
        // Each block is sent as register, value count, and the values as four-digit uppercase hex,
        // with all blocks joined by commas.
        await SendCommand("DW", string.Join(',', registers.Select(r => $"{r.register},{r.values.Length}," + string.Join(',', r.values.Select(v => $"{v:X4}")))));
        // The PLC answers a write with a status reply, which is parsed like StatusRead but not
        // stored in LastStatus.
        string data = (await ReceiveResponse("ST")).data;
        return new Status((Mode)data[3] - '0', (((data[0]-'0') << 4) | (data[1]-'0')) );
    }

    #endregion
}


[SuppressMessage("Minor Code Smell", "S3903:Types should be defined in named namespaces", Justification = "False positive")]
public static class T1ErrorExtension
{
    /// <summary>
    /// Only no error and the two power on/off events count as non-errors, so UNKNOWN_ERROR counts
    /// as an error.
    /// </summary>
    public static bool IsError(this T1Error error) => error switch
    {
        T1Error.NO_ERROR => false,
        T1Error.SYSTEM_POWER_ON => false,
        T1Error.SYSTEM_POWER_OFF => false,
        _ => true,
    };

    /// <summary>
    /// Values without an entry fall back to the enumeration member's own name.
    /// </summary>
    public static string GetName(this T1Error error) => error switch
    {
        T1Error.UNKNOWN_ERROR => "Unknown error",
        T1Error.NO_ERROR => "No error",
        T1Error.SYSTEM_POWER_ON => "System power on",
        T1Error.SYSTEM_POWER_OFF => "System power off",
        T1Error.RAM_CHECK_ERROR => "RAM check error",
        T1Error.PROGRAM_BCC_ERROR => "Program BCC error",
        T1Error.BATTERY_VOLTAGE_DROP => "Battery voltage drop",
        T1Error.EEPROM_BCC_ERROR => "EEPROM BCC error",
        T1Error.EEPROM_WARNING => "EEPROM warning",
        T1Error.SYSTEM_RAM_CHECK_ERROR => "System RAM check error",
        T1Error.SYSTEM_ROM_BCC_ERROR => "System ROM BCC error",
        T1Error.PERIPHERAL_LSI_ERROR => "Peripheral LSI error",
        T1Error.CLOCK_CALENDAR_CHECK_ERROR => "Clock-calendar check error",
        T1Error.ILLEGAL_SYSTEM_INTERRUPT => "Illegal system interrupt",
        T1Error.WD_TIMER_ERROR => "WD timer error",
        T1Error.IO_BUS_ERROR => "I/O bus error",
        T1Error.IO_MISMATCH => "I/O mismatch",
        T1Error.IO_NO_ANSWER => "I/O no answer",
        T1Error.IO_PARITY_ERROR => "I/O parity error",
        T1Error.ILLEGAL_IO_REGISTER => "Illegal I/O register",
        T1Error.COMMUNICATION_BUSY => "Communication busy",
        T1Error.FORMAT_ERROR => "Format error",
        T1Error.SCAN_TIME_OVER => "Scan time over",
        T1Error.NO_END_IRET_ERROR => "No END/IRET error",
        T1Error.PAIR_INSTRUCTION_ERROR => "Pair instruction error",
        T1Error.OPERAND_ERROR => "Operand error",
        T1Error.INVALID_PROGRAM => "Invalid program",
        T1Error.NO_SUBROUTINE_ENTRY => "No subroutine entry",
        T1Error.NO_RET_ERROR => "No RET error",
        T1Error.SUBROUTINE_NESTING_ERROR => "Subroutine nesting error",
        T1Error.LOOP_NESTING_ERROR => "Loop nesting error",
        T1Error.INVALID_FUNCTION_INSTRUCTION => "Invalid function instruction",
        T1Error.PASSWORD_PROTECT => "Password protect",
        T1Error.ILLEGAL_INSTRUCTION => "Illegal instruction",
        T1Error.REGISTER_ADDRESS_ERROR => "Register address error",
        T1Error.BOUNDARY_ERROR => "Boundary error",
        T1Error.MEMORY_FULL => "Memory full",
        T1Error.MODE_MISMATCH => "Mode mismatch",
        T1Error.REGISTER_ADDRESS_SIZE_ERROR => "Register address/size error",
        T1Error.DUPLICATE_ENTRY_NR => "Duplicate entry No.",
        _ => error.ToString()
    };

    /// <summary>
    /// Returns null for UNKNOWN_ERROR and any unlisted value; ReceiveResponse adds a description to
    /// its message only when one exists.
    /// </summary>
    public static string? GetDescription(this T1Error error) => error switch
    {
        T1Error.NO_ERROR => "No error recorded",
        T1Error.SYSTEM_POWER_ON => "Power on (no error)",
        T1Error.SYSTEM_POWER_OFF => "Power off (no error)",
        T1Error.RAM_CHECK_ERROR => "RAM read/write error has been detected",
        T1Error.PROGRAM_BCC_ERROR => "Program BCC (memory check code) error has been detected",
        T1Error.BATTERY_VOLTAGE_DROP => "Data invalidity of RAM (back-up area) has been detected",
        T1Error.EEPROM_BCC_ERROR => "BCC error of built-in EEPROM has been detected",
        T1Error.EEPROM_WARNING => "EEPROM write operation has exceeded 100,000 times",
        T1Error.SYSTEM_RAM_CHECK_ERROR => "System RAM read/write error has been detected",
        T1Error.SYSTEM_ROM_BCC_ERROR => "BCC error of system ROM has been detected",
        T1Error.PERIPHERAL_LSI_ERROR => "CPU hardware error has been detected",
        T1Error.CLOCK_CALENDAR_CHECK_ERROR => "Invalid clock-calendar data has been detected",
        T1Error.ILLEGAL_SYSTEM_INTERRUPT => "Unregistered interrupt has occurred",
        T1Error.WD_TIMER_ERROR => "Watchdog timer error has occurred",
        T1Error.IO_BUS_ERROR => "I/O bus error has been detected",
        T1Error.IO_MISMATCH => "Registered I/O allocation table and actual I/O configuration are not identical",
        T1Error.IO_NO_ANSWER => "No response from I/O module has been received",
        T1Error.IO_PARITY_ERROR => "I/O bus parity error has been detected",
        T1Error.ILLEGAL_IO_REGISTER => "Excess I/O register allocation has been detected",
        T1Error.COMMUNICATION_BUSY => "The T1/T1S is busy in processing for other peripheral communications",
        T1Error.FORMAT_ERROR => "Received request is invalid (detected by the T1/T1S)",
        T1Error.SCAN_TIME_OVER => "Scan time has exceeded 200 ms",
        T1Error.NO_END_IRET_ERROR => "END or IRET instruction has not been programmed",
        T1Error.PAIR_INSTRUCTION_ERROR => "Illegal combination of pair instructions has been programmed",
        T1Error.OPERAND_ERROR => "Illegal operand has been detected",
        T1Error.INVALID_PROGRAM => "Program abnormality has been detected",
        T1Error.NO_SUBROUTINE_ENTRY => "Subroutine corresponding to CALL instruction has not been programmed",
        T1Error.NO_RET_ERROR => "RET (subroutine return) instruction has not been in a subroutine",
        T1Error.SUBROUTINE_NESTING_ERROR => "CALL instruction has been programmed in a subroutine (subroutine nesting)",
        T1Error.LOOP_NESTING_ERROR => "Nesting of FOR-NEXT loop has been programmed",
        T1Error.INVALID_FUNCTION_INSTRUCTION => "Function instruction which is not supported by T1/T1S has been programmed",
        T1Error.PASSWORD_PROTECT => "Requested operation is protected by password",
        T1Error.ILLEGAL_INSTRUCTION => "Illegal instruction has been detected",
        T1Error.REGISTER_ADDRESS_ERROR => "Excess register address range has been programmed",
        T1Error.BOUNDARY_ERROR => "Illegal register address is designated by index modification",
        T1Error.MEMORY_FULL => "Program memory is insufficient for the requested command",
        T1Error.MODE_MISMATCH => "Received command is invalid in the current T1/T1S operation mode",
        T1Error.REGISTER_ADDRESS_SIZE_ERROR => "Specified register range exceeds the limit",
        T1Error.DUPLICATE_ENTRY_NR => "Multiple subroutines which has same subroutine number have been programmed",
        _ => null
    };
}


/// <summary>
/// Carries only a message, built from the reply data and the error's name and description.
/// </summary>
public class T1Exception(string msg) : Exception(msg);

#pragma warning restore CA1416
