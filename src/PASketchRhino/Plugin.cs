/*
 * Starts the bridge server when Rhino loads the plug-in at startup and stops it on shutdown, and
 * shows the exception message in a dialog if starting fails. PASketchConnect starts the server and
 * opens the pairing window, and PASketchDisconnect stops the server.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace PASketchRhino;

public sealed class Plugin : PlugIn
{
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
            BridgeServer.Start();
            return LoadReturnCode.Success;
        }
        catch (Exception error)
        {
            errorMessage = error.Message;
            return LoadReturnCode.ErrorShowDialog;
        }
    }

    protected override void OnShutdown() => BridgeServer.Stop();
}

public sealed class ConnectCommand : Command
{
    public override string EnglishName => "PASketchConnect";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Start is called here as well, so running this after PASketchDisconnect brings the server
        // back before the window opens.
        BridgeServer.Start();
        ConnectionWindow.Open(doc);
        RhinoApp.WriteLine("On iPad: PA Sketch → Rhino Pen → Pair with QR. Or use Copy Pairing Link, then Paste.");
        return Result.Success;
    }
}

public sealed class DisconnectCommand : Command
{
    public override string EnglishName => "PASketchDisconnect";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        BridgeServer.Stop();
        RhinoApp.WriteLine("PA Sketch connection stopped.");
        return Result.Success;
    }
}
