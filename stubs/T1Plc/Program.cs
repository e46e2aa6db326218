// Console use of the T1 PLC stand-in: dotnet run --project stubs/T1Plc -- PORT [RWnnn=XXXX ...]
using T1Plc;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: T1Plc PORT [RWnnn=XXXX ...]");
    return 2;
}

using var plc = new T1PlcStandIn(args[0]);
foreach (string arg in args[1..])
{
    string[] parts = arg.Split('=');
    plc[parts[0]] = Convert.ToUInt16(parts[1], 16);
}
Console.WriteLine($"T1 PLC stand-in answers on {args[0]}");
Thread.Sleep(Timeout.Infinite);
return 0;
