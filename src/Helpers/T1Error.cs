/*
 * Defines numeric status codes and extension methods that classify them and turn them into display
 * text. Each member has a fixed number, so an integer can be cast straight to T1Error, and every
 * extension switches on that value. IsError sorts codes into faults and non-faults, GetName gives
 * a short label and GetDescription a longer sentence. Both text methods have a fallback for values
 * with no named member. T1Exception carries only a message string.
 */
namespace CalveRio.Helpers;

/// <summary>
/// The explicit codes run from 0x00 to 0x79 with gaps, and UNKNOWN_ERROR sits apart at -1. Casting
/// an integer that matches no member still yields a T1Error, which the default arms below must
/// handle.
/// </summary>
public enum T1Error
{
    UNKNOWN_ERROR = -1,
    /// <summary>
    /// Zero, so default(T1Error) is NO_ERROR, which IsError reports as not an error.
    /// </summary>
    NO_ERROR                        = 0x00,
    SYSTEM_POWER_ON                 = 0x0A,
    SYSTEM_POWER_OFF                = 0x0B,
    RAM_CHECK_ERROR                 = 0x14,
    PROGRAM_BCC_ERROR               = 0x15,
    BATTERY_VOLTAGE_DROP            = 0x16,
    EEPROM_BCC_ERROR                = 0x17,
    EEPROM_WARNING                  = 0x1A,
    SYSTEM_RAM_CHECK_ERROR          = 0x1E,
    SYSTEM_ROM_BCC_ERROR            = 0x1F,
    PERIPHERAL_LSI_ERROR            = 0x20,
    CLOCK_CALENDAR_CHECK_ERROR      = 0x21,
    ILLEGAL_SYSTEM_INTERRUPT        = 0x22,
    WD_TIMER_ERROR                  = 0x23,
    IO_BUS_ERROR                    = 0x28,
    IO_MISMATCH                     = 0x29,
    IO_NO_ANSWER                    = 0x2A,
    IO_PARITY_ERROR                 = 0x2B,
    ILLEGAL_IO_REGISTER             = 0x2E,
    COMMUNICATION_BUSY              = 0x33,
    FORMAT_ERROR                    = 0x34,
    SCAN_TIME_OVER                  = 0x40,
    NO_END_IRET_ERROR               = 0x50,
    PAIR_INSTRUCTION_ERROR          = 0x51,
    OPERAND_ERROR                   = 0x52,
    INVALID_PROGRAM                 = 0x53,
    NO_SUBROUTINE_ENTRY             = 0x56,
    NO_RET_ERROR                    = 0x57,
    SUBROUTINE_NESTING_ERROR        = 0x58,
    LOOP_NESTING_ERROR              = 0x59,
    INVALID_FUNCTION_INSTRUCTION    = 0x62,
    PASSWORD_PROTECT                = 0x6A,
    ILLEGAL_INSTRUCTION             = 0x6E,
    REGISTER_ADDRESS_ERROR          = 0x6F,
    BOUNDARY_ERROR                  = 0x70,
    MEMORY_FULL                     = 0x71,
    MODE_MISMATCH                   = 0x72,
    REGISTER_ADDRESS_SIZE_ERROR     = 0x73,
    DUPLICATE_ENTRY_NR              = 0x79,
}

/// <summary>
/// Extension methods, so a code can be used as error.IsError(), error.GetName() or
/// error.GetDescription().
/// </summary>
public static class T1ErrorExtension
{
/// <summary>
/// Returns false only for NO_ERROR, SYSTEM_POWER_ON and SYSTEM_POWER_OFF. Every other value counts
/// as an error, including UNKNOWN_ERROR, EEPROM_WARNING and any unnamed number. E.g. (T1Error)0x0A
/// gives false and (T1Error)0x1A gives true.
/// </summary>
public static bool IsError(this T1Error error)
    {
        return error switch
        {
            T1Error.NO_ERROR or T1Error.SYSTEM_POWER_ON or T1Error.SYSTEM_POWER_OFF 
                => false,
            _ => true
        };
    }

    /// <summary>
    /// Gives every named member a short label. The default arm returns error.ToString(), which for
    /// a value with no named member is its decimal number as text, so (T1Error)0x30 yields "48".
    /// The result is therefore never null.
    /// </summary>
    public static string GetName(this T1Error error)
    {
        return error switch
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
    }

    /// <summary>
    /// Unlike GetName, this returns null for UNKNOWN_ERROR and for any unnamed value. Callers must
    /// handle a missing description, for example by showing GetName alone.
    /// </summary>
    public static string? GetDescription(this T1Error error)
    {
        return error switch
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
            _ => null,
        };
    }
}

/// <summary>
/// The primary constructor passes the message straight to Exception; no T1Error or inner exception
/// is kept, so any code must be written into the message text.
/// </summary>
public class T1Exception(string msg) : Exception(msg);
