/*
 * The drag payload of the advanced logging grid's Variable column handle.
 */
using Avalonia.Input;

namespace J2534RamLogger.Core.Logging;

public static class VariableColumnReorder
{
    /// <summary>The application's own drag format for the Variable column.</summary>
    public static readonly DataFormat<string> Format = DataFormat.CreateStringApplicationFormat("J2534RamLogger.VariableColumn");
}
