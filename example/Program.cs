// The host's part, as Grasshopper plays it inside Rhino: start the UI, load the plug-in assembly, call each of its
// GH_AssemblyPriority load hooks and report what they returned. The licence server is the refusing stand-in on this
// machine; the user's settings live in a fresh folder. A dialog the load opens (the registration dialog, when there
// is no valid licence) is closed after a few seconds, as a user would close it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Eto.Forms;
using Grasshopper.Kernel;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) => Run(args.Length > 0 ? double.Parse(args[0]) : 5, null);

    /// <summary>Runs the host; <paramref name="afterLoad"/>, when given, is what the user does next in the same session.</summary>
    public static int Run(double closeAfter, Action afterLoad)
    {
        using var server = new Stubs.LicenceServer(18080);
        string config = Path.Combine(Path.GetTempPath(), "security-example-" + Guid.NewGuid().ToString("N"));
        PrepareSettings(config, server.Address);

        var app = new Application(new Eto.GtkSharp.Platform());
        GH_LoadingInstruction? result = null;
        app.Initialized += (s, e) => app.AsyncInvoke(() =>
        {
            var closer = new UITimer { Interval = closeAfter };
            closer.Elapsed += (ts, te) => CloseLikeAUser(app);
            closer.Start();
            result = Load(Assembly.Load("Security.Components"));
            afterLoad?.Invoke();
            closer.Stop();
            Rhino.RhinoApp.RaiseClosing();
            app.Quit();
        });
        app.Run();

        Console.WriteLine($"PriorityLoad: {result}");
        Console.WriteLine($"licence server requests refused: {server.Requests}");
        return result == GH_LoadingInstruction.Proceed ? 0 : 1;
    }

    /// <summary>Closes the open windows, and answers yes where closing one asks to be confirmed.</summary>
    private static void CloseLikeAUser(Application app)
    {
        var question = Gtk.Window.ListToplevels().OfType<Gtk.MessageDialog>().FirstOrDefault(d => d.Visible);
        if (question != null)
        {
            question.Respond(Gtk.ResponseType.Yes);
            return;
        }

        foreach (var window in app.Windows.ToList())
            app.AsyncInvoke(window.Close);
    }

    /// <summary>Points the user's data folder at <paramref name="config"/> and the registration client at the server.</summary>
    public static void PrepareSettings(string config, string serverAddress)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        string folder = Path.Combine(config, "Dramevik.Base");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(new { ServerAddress = serverAddress }));
    }

    /// <summary>Calls every load hook of the plug-in assembly, as Grasshopper does; the last one's answer is kept.</summary>
    public static GH_LoadingInstruction Load(Assembly plugin)
    {
        var result = GH_LoadingInstruction.Abort;
        foreach (var type in plugin.GetTypes().Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
            result = ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();
        return result;
    }
}
