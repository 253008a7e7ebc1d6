/*
 * Only loads the guided-diagnostics markup; all data and commands come through compiled bindings
 * to GuidedDiagnosticsViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class GuidedDiagnosticsView : UserControl {
    public GuidedDiagnosticsView() {
        InitializeComponent();
    }
}
