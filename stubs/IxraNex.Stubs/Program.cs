// Stand-ins for the office's portal server and the national ADN (both outside this repository):
// starts both on 127.0.0.1 with seed.json and the sample notes in adn/, prints the addresses and
// the variables the agent reads, and runs until Ctrl+C. Optional arguments: portal port, ADN port.
using System.Runtime.InteropServices;
using IxraNex.Stubs;

var portalPort = args.Length > 0 ? int.Parse(args[0]) : 5780;
var adnPort = args.Length > 1 ? int.Parse(args[1]) : 5781;

await using var portal = await PortalStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "seed.json"), portalPort);
await using var adn = await AdnStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "adn"), adnPort);

Console.WriteLine($"Portal (stand-in): {portal.BaseUrl}");
Console.WriteLine($"ADN (stand-in):    {adn.BaseUrl}");
Console.WriteLine("Para o PuxaNF usar os stand-ins (PowerShell):");
Console.WriteLine($"  $env:IXRANEX_SERVER = \"{portal.BaseUrl}\"");
Console.WriteLine($"  $env:IXRANEX_ADN = \"{adn.BaseUrl}\"");
Console.WriteLine("O plano do escritório fica sem pagamento: as execuções são recusadas (plano_vencido).");
Console.WriteLine("Ctrl+C para parar.");

// Ctrl+C ou SIGTERM param os dois servidores e encerram o processo.
var stop = new TaskCompletionSource();
void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;
