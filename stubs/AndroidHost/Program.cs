// The device program (stand-in for a phone running the app): starts the service stand-in unless --server is given,
// points the app at it, launches the MainLauncher activity and runs device commands read from standard input.
using Android.App;
using IxbeNor.App.Core;
using IxbeNor.App.ToolCore.D3.Tencent;
using IxbeNor.StandIn;

string server = null;
var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixbenor-device");
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--server") server = args[++i];
    else if (args[i] == "--data") data = args[++i];
}

using var standIn = server == null ? StandInServer.Start() : null;
var uri = standIn?.BaseUri ?? new Uri(server);
IxbeNorManager.Instance.ServerUri = uri;
QQHelper.Instance.TencentUri = uri;
Console.WriteLine($"service: {uri}  data: {Path.GetFullPath(data)}  (type help for the commands)");

Device.Printed += Console.WriteLine;
Device.Start(data);
Device.LaunchMain(typeof(IxbeNor.Android.Main.SplashActivity).Assembly);

string line;
while (Device.Top != null && (line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line == "quit") break;
    if (line.Length == 0) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    Device.Execute(line);
    if (Device.Top != null && line.Split(' ')[0] is not ("screen" or "help")) Device.Execute("screen");
}
