// Stand-in for the Rhino 8 application, doing Rhino's part and no more: it creates a document, loads the
// plug-in, runs the UI thread, and runs each typed line as a command until the end of input, then shuts down.
using Rhino;
using Rhino.PlugIns;
using RhinoStandIn;

if (!Host.Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "PASketchRhino.dll"))) return 1;
while (Console.ReadLine() is { } line) Host.Type(line);
Host.Stop();
return 0;

namespace RhinoStandIn
{
    public static class Host
    {
        /// <summary>Starts the UI thread and the Eto platform, opens a document and loads the plug-in.</summary>
        public static bool Start(string plugInPath)
        {
            UiThread.Start();
            EtoPlatform.Start();
            RhinoDoc.ActiveDoc = RhinoDoc.Create(null);
            return PlugIn.LoadPlugIn(plugInPath, out _) is LoadPlugInResult.Success or LoadPlugInResult.SuccessAlreadyLoaded;
        }

        /// <summary>
        /// A typed line answers a waiting message box, clicks the open window's button of that text, or runs
        /// as a command; then waits until the UI thread is done or asks again.
        /// </summary>
        public static void Type(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            if (EtoPlatform.Asking) EtoPlatform.Answer(line);
            else UiThread.Post(() => { if (!EtoPlatform.Click(line)) RhinoApp.RunScript(line, false); });
            UiThread.Settle(() => EtoPlatform.Asking);
        }

        public static void Stop() => RhinoApp.Exit();
    }
}
