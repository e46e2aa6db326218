using CalveRio.Helpers.Plc;
using T1Plc;

[assembly: CollectionBehavior(DisableTestParallelization = true)]  // one null-modem cable

namespace CalveRio.Tests;

/// <summary>
/// The PLC stand-in on $STANDIN_PORT and the program's SelrafenPlc on $PLC_PORT (stubs/nullmodem/run).
/// </summary>
public abstract class PlcTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test opens this port and Dispose has to
    /// free it for the next one.
    /// </summary>
    protected readonly T1PlcStandIn StandIn = new(Port("STANDIN_PORT"));
    protected SelrafenPlc Plc = null!;

    private static string Port(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"${name} is not set: run the tests through stubs/nullmodem/run");

    protected async Task<SelrafenPlc> Connect(int sensorDelayOpenMs = 0, int sensorDelayMwMs = 0)
    {
        Plc = new SelrafenPlc(Port("PLC_PORT"), sensorDelayOpenMs, 0, sensorDelayMwMs);
        await Plc.Initialize();
        return Plc;
    }

    public void Dispose()
    {
        // Plc stays null when a test never calls Connect.
        Plc?.Dispose();
        StandIn.Dispose();
        GC.SuppressFinalize(this);
    }
}
