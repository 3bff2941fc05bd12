// Stand-in for RhinoCommon's Rhino namespace: the application and its documents, as far as the plug-in uses them.
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;
using RhinoStandIn;

namespace Rhino;

public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

public static class RhinoApp
{
    public static void WriteLine(string message) => Console.WriteLine(message);

    public static void InvokeOnUiThread(Delegate method, params object[] args) =>
        UiThread.Post(() => { if (method is Action action) action(); else method.DynamicInvoke(args); });

    /// <summary>Runs a registered command by its English name on the UI thread, with the active document.</summary>
    public static bool RunScript(string script, bool echo)
    {
        bool ran = false;
        UiThread.Run(() =>
        {
            string name = script.Trim();
            if (echo) WriteLine("Command: " + name);
            if (!Command.Registered.TryGetValue(name, out Command? command)) { WriteLine("Unknown command: " + name); return; }
            try { ran = command.Run(RhinoDoc.ActiveDoc!, RunMode.Scripted) == Result.Success; }
            catch (Exception error) { WriteLine(error.Message); }
        });
        return ran;
    }

    /// <summary>Closes the open windows and shuts every loaded plug-in down, as Rhino does when it ends.</summary>
    public static void Exit() => UiThread.Run(() => { EtoPlatform.CloseWindows(); PlugIn.ShutdownAll(); });
}

public sealed class RhinoDoc
{
    public static RhinoDoc? ActiveDoc { get; set; }
    public static RhinoDoc Create(string? modelTemplateFileName) => new();
    RhinoDoc() { }
    public string Name { get; } = "";
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
    public ObjectTable Objects { get; } = new();
    public ViewTable Views { get; } = new();
}
