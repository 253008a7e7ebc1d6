/*
 * Keeps a fixed-capacity ring buffer per plotted signal, plus a report row type. Once the buffer
 * is full, Add overwrites the oldest slot, while Min and Max cover every value ever added, not
 * just those retained. Snapshot unrolls the ring into oldest-to-newest order for drawing.
 */
using System;
using System.Linq;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>Bounded ring buffer of doubles for plotting (latest N points, oldest dropped).</summary>
public sealed class PlotSeries
{
    private readonly double[] _buf;
    private readonly int _cap;
    private int _head;          // next write index
    private int _count;
    public string Name { get; }
    public string Unit { get; }
    public Color Color { get; }
    public double Latest { get; private set; }
    public double Min { get; private set; } = double.PositiveInfinity;
    public double Max { get; private set; } = double.NegativeInfinity;

    public PlotSeries(string name, string unit, Color color, int capacity)
    {
        Name = name; Unit = unit ?? ""; Color = color;
        // A capacity below 2 is raised to 2, so zero or negative capacity never gives an empty
        // array or a modulo by zero.
        _cap = Math.Max(2, capacity); _buf = new double[_cap];
    }

    public void Add(double v)
    {
        _buf[_head] = v;
        _head = (_head + 1) % _cap;
        if (_count < _cap) _count++;
        Latest = v;
        if (v < Min) Min = v;
        if (v > Max) Max = v;
    }

    /// Snapshot in chronological order (oldest → newest).
    public double[] Snapshot()
    {
        var r = new double[_count];
        // Example: with capacity 4, six adds leave _head at 2 and _count at 4, so start is
        // (2-4+4)%4 = 2, the slot holding the oldest surviving value.
        int start = (_head - _count + _cap) % _cap;
        for (int i = 0; i < _count; i++) r[i] = _buf[(start + i) % _cap];
        return r;
    }
}

/// <summary>One row of the EDC17 family size + duplicate-ID report.</summary>
public sealed class FamilySizeDisplayRow
{
    public string Bucket { get; init; } = "";
    public string Kind { get; init; } = "";
    public string TotalSize { get; init; } = "";
    public int DistinctIds { get; init; }
    public string SizeSource { get; init; } = "";
    public int Releases { get; init; }
}
