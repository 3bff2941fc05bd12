// Stand-in for Rhino's UI thread (not part of RhinoCommon's API): one thread runs all posted work
// in order, as Rhino's main thread does; the stand-in host and the tests start it.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace RhinoStandIn;

public static class UiThread
{
    static readonly BlockingCollection<Action> queue = new();
    static readonly object gate = new();
    static int pending;
    static Thread? thread;

    /// <summary>Raised on the UI thread after each piece of work.</summary>
    public static event Action? Settled;

    public static bool IsCurrent => Thread.CurrentThread == thread;

    public static void Start()
    {
        lock (gate)
        {
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "Rhino UI" };
            thread.Start();
        }
    }

    static void Loop()
    {
        foreach (Action work in queue.GetConsumingEnumerable())
        {
            try { work(); Settled?.Invoke(); }
            catch (Exception error) { Console.WriteLine(error.Message); }
            finally { lock (gate) { pending--; Monitor.PulseAll(gate); } }
        }
    }

    public static void Post(Action work)
    {
        Start();
        lock (gate) pending++;
        queue.Add(work);
    }

    /// <summary>Runs the work on the UI thread and waits for it.</summary>
    public static void Run(Action work)
    {
        if (IsCurrent) { work(); return; }
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Post(() => { try { work(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Waits until no work is queued or running, or until <paramref name="waiting"/> says the work waits for an answer.</summary>
    public static void Settle(Func<bool> waiting)
    {
        lock (gate) while (pending > 0 && !waiting()) Monitor.Wait(gate, 50);
    }
}
