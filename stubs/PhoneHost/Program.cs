// PhoneHost: the phone-OS stand-in's console (see PhoneHost.cs). One command a line on standard input.
using PhoneHost;

string data = args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneHost");
Host host = Host.Start(data, Console.WriteLine);
Thread.Sleep(300);
Console.WriteLine(host.Describe());
Console.WriteLine("commands: tap <text> | type <placeholder>=<text> | key <text> | key-delete <n> | toggle <label> | pick <item> | answer <yes|no|text|cancel> | touch <down|move|up> <x> <y> | png <file> | wait <ms> | show | quit");
string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Trim().Split(' ', 2);
    string arg = parts.Length > 1 ? parts[1] : "";
    try
    {
        switch (parts[0])
        {
            case "tap": host.Tap(arg); break;
            case "type": string[] kv = arg.Split('=', 2); host.Type(kv[0], kv.Length > 1 ? kv[1] : ""); break;
            case "key": host.Keyboard(arg); break;
            case "key-delete": host.Keyboard(null, int.Parse(arg)); break;
            case "toggle": host.Toggle(arg); break;
            case "pick": host.Pick(arg); break;
            case "answer": if (!host.Answer(arg)) Console.WriteLine("no dialog open"); break;
            case "touch":
                string[] t = arg.Split(' ');
                host.Touch(t[0], float.Parse(t[1]), float.Parse(t[2]));
                break;
            case "png":
                byte[]? png = host.CanvasPng();
                if (png == null) Console.WriteLine("nothing drawn yet"); else { File.WriteAllBytes(arg, png); Console.WriteLine("saved " + arg); }
                break;
            case "wait": Thread.Sleep(int.Parse(arg)); break;
            case "show": break;
            case "quit": return;
            case "": continue;
            default: Console.WriteLine("unknown command " + parts[0]); continue;
        }
        Thread.Sleep(200);
        Console.WriteLine(host.Describe());
    }
    catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
