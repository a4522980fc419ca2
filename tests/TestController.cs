using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using UnifiNetwork;

/// <summary>
/// Starts the controller stand-in on 127.0.0.1 with the shipped state, and waits on what arrives asynchronously.
/// </summary>
internal static class TestController
{
    /// <summary>
    /// The API-key link addresses the site by this id instead of by the name "default".
    /// </summary>
    public const string SiteId = "88f7af54-98f8-306a-a1c7-c9349722b1f6";

    public static UnifiController Start()
    {
        // Port 0 lets the operating system pick a free port; controller.Port then reports the one
        // in use.
        return UnifiController.Start("https://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "controller.json"));
    }

    public static SOLNOTECUnifiNetwork Login(UnifiController controller, int awaySeconds = 300)
    {
        SOLNOTECUnifiNetwork site = new SOLNOTECUnifiNetwork { awaySeconds = awaySeconds };
        Assert(site.Link("127.0.0.1", "admin", "password", "", "default", controller.Port));
        return site;
    }

    public static SOLNOTECUnifiNetwork ApiKey(UnifiController controller)
    {
        SOLNOTECUnifiNetwork site = new SOLNOTECUnifiNetwork();
        Assert(site.Link("127.0.0.1", "", "", "test-api-key", SiteId, controller.Port));
        return site;
    }

    /// <summary>
    /// A device (or client) of the controller's state, found by MAC; read it under lock (controller.State).
    /// </summary>
    public static JObject Find(UnifiController controller, string table, string mac)
    {
        lock (controller.State)
        {
            return controller.State[table].OfType<JObject>().First(o => (string)o["mac"] == mac);
        }
    }

    public static JToken Read(UnifiController controller, Func<JObject, JToken> read)
    {
        lock (controller.State)
        {
            // The clone lets the caller use the value after the lock is released.
            return read(controller.State).DeepClone();
        }
    }

    public static int Count(UnifiController controller, string request)
    {
        lock (controller.Log)
        {
            // A prefix match, so passing "POST /api/auth/login" counts every logged request that
            // starts with that method and path.
            return controller.Log.Count(l => l.StartsWith(request));
        }
    }

    public static bool WaitFor(Func<bool> condition, double seconds = 10)
    {
        Stopwatch watch = Stopwatch.StartNew();

        // The condition is checked before any sleep, so a condition that already holds returns
        // true at once. Otherwise it polls every 50 ms; with 0.2 seconds that is about five checks
        // before returning false.
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }

            Thread.Sleep(50);
        }

        return true;
    }

    private static void Assert(bool linked)
    {
        // Qualified with Xunit because this class declares its own Assert.
        Xunit.Assert.True(linked, "Link failed");
    }
}
