// Stand-in for the Eto platform that Rhino supplies (Rhino.UI): no real widgets. Every handler is one
// DispatchProxy that keeps the values it is given; shown windows are printed as text on standard output.
using System.Reflection;
using System.Text;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace RhinoStandIn
{
    public sealed class EtoPlatform : Platform
    {
        static readonly List<Form> open = [];
        static readonly Dictionary<Form, string> shown = [];
        static readonly Queue<string> answers = new();
        static volatile bool asking;
        /// <summary>One clipboard for the whole application.</summary>
        internal static readonly object clipboard = Handler.Create(typeof(Clipboard.IHandler));

        public override string ID => "RhinoStandIn";
        public override bool IsDesktop => true;

        EtoPlatform()
        {
            Add(typeof(Clipboard.IHandler), () => clipboard);
            foreach (Type type in new[] {
                typeof(Application.IHandler), typeof(Form.IHandler), typeof(Label.IHandler), typeof(Button.IHandler),
                typeof(ImageView.IHandler), typeof(Scrollable.IHandler), typeof(Panel.IHandler),
                typeof(UITimer.IHandler), typeof(Font.IHandler), typeof(FontFamily.IHandler), typeof(Bitmap.IHandler),
                typeof(MessageBox.IHandler) })
                Add(type, () => Handler.Create(type));
        }

        /// <summary>Makes this the Eto platform on the UI thread, with an application, once.</summary>
        public static void Start() => UiThread.Run(() =>
        {
            if (Platform.Instance is EtoPlatform) return;
            var platform = new EtoPlatform();
            Platform.Initialize(platform);
            _ = new Application(platform);
            UiThread.Settled += Print;
        });

        /// <summary>Whether a message box waits for its answer.</summary>
        public static bool Asking => asking;

        /// <summary>Gives the next message box its answer: y or yes is Yes, anything else No.</summary>
        public static void Answer(string line) { lock (answers) { answers.Enqueue(line); Monitor.PulseAll(answers); } }

        /// <summary>Clicks the button with this text in the open window; false when there is none. On the UI thread.</summary>
        public static bool Click(string text)
        {
            Button? button = open.SelectMany(f => f.Children).OfType<Button>().LastOrDefault(b => b.Text == text);
            button?.PerformClick();
            return button != null;
        }

        public static void CloseWindows() { foreach (Form form in open.ToList()) form.Close(); }

        /// <summary>Prints each open window whose text changed: its title, then its controls in layout order.</summary>
        static void Print()
        {
            foreach (Form form in open.ToList())
            {
                var text = new StringBuilder($"== {form.Title} ==\n");
                foreach (Control control in form.Children)
                {
                    if (control is Button button) text.AppendLine($"[{button.Text}]");
                    else if (control is Label label) text.AppendLine(label.Text);
                    else if (control is ImageView { Image: { } image }) text.AppendLine($"[image {image.Width}×{image.Height}]");
                }
                if (shown.GetValueOrDefault(form) == text.ToString()) continue;
                shown[form] = text.ToString();
                Console.Write(text);
            }
        }

        /// <summary>The platform's part of the calls that do more than keep a value.</summary>
        internal static object? Call(Handler handler, string name, object?[] args)
        {
            Widget widget = handler.Widget;
            object callback = ((ICallbackSource)widget).Callback;
            switch (widget, name)
            {
                case (Form form, "Show"): open.Add(form); break;
                case (Form form, "Close"):
                    open.Remove(form);
                    shown.Remove(form);
                    Console.WriteLine($"== {form.Title} closed ==");
                    ((Window.ICallback)callback).OnClosed(form, EventArgs.Empty);
                    break;
                case (UITimer timer, "Start"):
                    handler.Timer?.Dispose();
                    var every = TimeSpan.FromSeconds(timer.Interval);
                    handler.Timer = new Timer(_ => UiThread.Post(() =>
                    {
                        if (timer.IsDisposed) handler.Timer?.Dispose();
                        else if (handler.Timer != null) ((UITimer.ICallback)callback).OnElapsed(timer, EventArgs.Empty);
                    }), null, every, every);
                    break;
                case (UITimer, "Stop"): handler.Timer?.Dispose(); handler.Timer = null; break;
                case (Application, "Invoke"): UiThread.Run((Action)args[0]!); break;
                case (Application, "AsyncInvoke"): UiThread.Post((Action)args[0]!); break;
            }
            return null;
        }

        internal static DialogResult Ask(MessageBox.IHandler box)
        {
            Console.WriteLine($"{box.Caption}: {box.Text} ({box.Buttons})");
            string line;
            lock (answers)
            {
                asking = true;
                while (answers.Count == 0) Monitor.Wait(answers);
                line = answers.Dequeue().Trim().ToLowerInvariant();
                asking = false;
            }
            return line is "y" or "yes" ? DialogResult.Yes : DialogResult.No;
        }
    }

    /// <summary>The one handler: keeps what it is set and created with; the platform does the rest.</summary>
    public class Handler : DispatchProxy
    {
        /// <summary>A new control is enabled and visible, as on every platform.</summary>
        readonly Dictionary<string, object?> values = new() { ["Enabled"] = true, ["Visible"] = true };
        internal Timer? Timer;
        internal Widget Widget => (Widget)values["Widget"]!;

        internal static object Create(Type type) => Create(type, typeof(Handler));

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            string name = method!.Name;
            args ??= [];
            Type type = method.ReturnType;
            object? fallback = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            if (name.StartsWith("get_")) return values.TryGetValue(name[4..], out object? value) ? value : fallback;
            if (name.StartsWith("set_"))
            {
                values[name[4..]] = args[0];
                if (name == "set_Text" && this == EtoPlatform.clipboard) Console.WriteLine("Clipboard: " + args[0]);
                return null;
            }
            if (name == "Create")
            {
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < args.Length; i++) values[char.ToUpperInvariant(parameters[i].Name![0]) + parameters[i].Name![1..]] = args[i];
                if (args is [Stream png]) values["Size"] = PngSize(png);
                return null;
            }
            if (name == "ShowDialog" && this is MessageBox.IHandler box) return EtoPlatform.Ask(box);
            return values.ContainsKey("Widget") ? EtoPlatform.Call(this, name, args) ?? fallback : fallback;
        }

        /// <summary>Width and height from a PNG's IHDR chunk, big-endian at bytes 16 to 23.</summary>
        static Size PngSize(Stream png)
        {
            var header = new byte[24];
            png.ReadExactly(header);
            return new Size(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
        }
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        static Window? main;
        /// <summary>The host's main window, which the stand-in never shows.</summary>
        public static Window MainWindowForDocument(RhinoDoc doc) => main ??= new Form { Title = "Rhino" };
    }
}
