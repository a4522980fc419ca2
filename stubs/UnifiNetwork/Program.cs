// Stand-in for the UniFi Network controller, used by the tests and the host example.
// Usage: UnifiNetwork [--urls https://127.0.0.1:8443] [--state controller.json]
using UnifiNetwork;

string url = "https://127.0.0.1:8443";
string stateFile = Path.Combine(AppContext.BaseDirectory, "controller.json");

for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--urls")
    {
        url = args[++i];
    }
    else if (args[i] == "--state")
    {
        stateFile = args[++i];
    }
}

using (UnifiController controller = UnifiController.Start(url, stateFile))
{
    Console.WriteLine("UniFi Network stand-in listening on " + controller.Url);
    controller.WaitForShutdown();
}
