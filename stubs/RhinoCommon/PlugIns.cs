// Stand-in for RhinoCommon's Rhino.PlugIns and Rhino.Commands, with the host's side of loading a plug-in.
using System.Reflection;
using Rhino.Commands;
using RhinoStandIn;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }
    public enum LoadReturnCode { ErrorNoDialog = -1, ErrorShowDialog = 0, Success = 1 }
    public enum LoadPlugInResult { Success = 0, SuccessAlreadyLoaded = 1, ErrorUnknown = 2, NotRhinoPlugIn = 3 }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> loaded = [];
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>
        /// Loads the assembly, creates its plug-in and calls OnLoad on the UI thread, then registers its
        /// commands. A failing load shows its message, as Rhino's dialog would.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            Type[] types = Assembly.LoadFrom(path).GetTypes();
            Type? type = types.FirstOrDefault(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract);
            if (type is null) return LoadPlugInResult.NotRhinoPlugIn;
            if (loaded.Any(p => p.GetType() == type)) { plugInId = type.GUID; return LoadPlugInResult.SuccessAlreadyLoaded; }
            var plugIn = (PlugIn)Activator.CreateInstance(type)!;
            LoadReturnCode code = LoadReturnCode.ErrorNoDialog;
            string message = "";
            UiThread.Run(() =>
            {
                try { code = plugIn.OnLoad(ref message); }
                catch (Exception error) { code = LoadReturnCode.ErrorShowDialog; message = error.Message; }
            });
            if (code != LoadReturnCode.Success)
            {
                if (code == LoadReturnCode.ErrorShowDialog) RhinoApp.WriteLine($"Unable to load {Path.GetFileName(path)}: {message}");
                return LoadPlugInResult.ErrorUnknown;
            }
            loaded.Add(plugIn);
            foreach (Type command in types.Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            {
                var instance = (Command)Activator.CreateInstance(command)!;
                Command.Registered[instance.EnglishName] = instance;
            }
            plugInId = type.GUID;
            return LoadPlugInResult.Success;
        }

        internal static void ShutdownAll()
        {
            foreach (PlugIn plugIn in loaded) plugIn.OnShutdown();
            loaded.Clear();
            Command.Registered.Clear();
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered = new(StringComparer.OrdinalIgnoreCase);
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
