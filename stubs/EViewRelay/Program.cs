// EViewRelay: the relay and remote-computer stand-in's console (see Relay.cs).
// Usage: EViewRelay [--port 8102] --machine id[:password] ... [--api http://127.0.0.1:8101]
// Standard input: "close <machineId>" ends that machine's sessions; "png <machineId> <file>" saves its screen.
using EViewRelay;

int port = 8102;
string? api = null;
var machines = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--machine": machines.Add(args[i + 1]); break;
        case "--api": api = args[i + 1]; break;
        default: throw new ArgumentException("Unknown option " + args[i]);
    }
}
using var relay = new Relay(port, machines.Select(RemoteMachine.Parse));
relay.Start();
Console.WriteLine($"relay on 127.0.0.1:{relay.Port}, machines: {string.Join(", ", relay.Machines.Keys)}");
if (api != null)
    _ = relay.ReportOnlineAsync(api, CancellationToken.None);
string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length >= 2 && parts[0] == "close") Console.WriteLine("closed " + relay.CloseSessions(parts[1]) + " session(s)");
    else if (parts.Length >= 3 && parts[0] == "png") { File.WriteAllBytes(parts[2], relay.Machines[parts[1]].Png()); Console.WriteLine("saved " + parts[2]); }
}
Thread.Sleep(Timeout.Infinite);
