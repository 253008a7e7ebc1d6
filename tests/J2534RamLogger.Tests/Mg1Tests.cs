using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Tests;

/// <summary>The MG1 customisations dialog: the pops-and-crackles table limits.</summary>
public class Mg1Tests
{
    [AvaloniaFact]
    public void SoundTableRefusesOutOfRangeAndGivesSpec()
    {
        var win = new Mg1CustomisationsWindow(new Mg1CustomisationsInput { SoundCurrent = new int[100] });
        win.Show();
        var all = win.GetLogicalDescendants().ToList();
        var cell = all.OfType<TextBox>().First(); // rpm column 0, gear row 0
        var apply = all.OfType<Button>().First(b => (string?)b.Content == "Apply");
        var err = all.OfType<TextBlock>().First(t => t.Foreground == global::Avalonia.Media.Brushes.IndianRed);
        foreach (var bad in new[] { "2.555", "-0.1", "x" })
        {
            cell.Text = bad;
            apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Null(win.Result);
            Assert.True(err.IsVisible);
            Assert.Equal($"Rpm 1000, gear -1: \"{bad}\" is not a number from 0.00 to 2.55 (seconds).", err.Text);
        }
        cell.Text = "2,55";
        apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var spec = win.Result!.Sound!;
        Assert.Equal(255, spec.Raw[0]);
        Assert.Single(spec.Raw, v => v != null);
        Assert.Equal(1, win.Result.Cat);
    }
}
