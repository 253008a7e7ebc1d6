/*
 * The live pollers that hold the bus. A job that needs the adapter to itself (a flash) asks them
 * all to stop through StopAll; each gets the reason and how long it may take to finish its frame.
 */
namespace J2534RamLogger.Avalonia.Services;

public static class BusPollers
{
    private static readonly List<Action<string, int>> _pollers = [];

    public static void Register(Action<string, int> stop) { lock (_pollers) _pollers.Add(stop); }

    public static void Unregister(Action<string, int> stop) { lock (_pollers) _pollers.Remove(stop); }

    /// <summary>Stops every registered poller; returns how many were asked.</summary>
    public static int StopAll(string reason, int waitMs)
    {
        Action<string, int>[] all;
        lock (_pollers) all = [.. _pollers];
        foreach (var stop in all) stop(reason, waitMs);
        return all.Length;
    }
}
