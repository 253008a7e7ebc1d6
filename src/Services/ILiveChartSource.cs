/*
 * A page whose live values the dashboard follows: the channels it polls, one gauge each.
 */
using System.Collections.ObjectModel;

namespace J2534RamLogger.Avalonia.Services;

public interface ILiveChartSource
{
    ObservableCollection<Variable> DashRows { get; }
}
