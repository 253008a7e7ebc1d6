/*
 * Turns a view model into its view by rewriting the type's full name and creating that type by
 * reflection. On iOS and Android it first looks for a type with a "Mobile" prefix and otherwise
 * applies phone sizing to the ordinary view. If no type matches, it shows a text placeholder.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;
using System;
using System.Diagnostics.CodeAnalysis;

namespace J2534RamLogger.Avalonia;

public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        // Every occurrence in the full name is rewritten, so namespace and class both change, e.g.
        // App.ViewModels.ToolbarViewModel becomes App.Views.ToolbarView.
        var name = data.GetType().FullName!
            .Replace("ViewModels", "Views")
            .Replace("ViewModel", "View");

        // Phone builds: prefer a phone-specific view (e.g. ToolbarView → MobileToolbarView)
        // when one exists, to give a touch-friendly layout without changing the desktop view.
        if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid())
        {
            // The prefix goes after the last dot, so App.Views.ToolbarView gives
            // App.Views.MobileToolbarView.
            var dot = name.LastIndexOf('.');
            var mobileName = name.Substring(0, dot + 1) + "Mobile" + name.Substring(dot + 1);
            var mobileType = Type.GetType(mobileName);
            // A mobile view is returned as it is and does not get PhoneFit applied.
            if (mobileType != null)
                return (Control)Activator.CreateInstance(mobileType)!;
        }

        var type = Type.GetType(name);
        if (type != null)
        {
            var view = (Control)Activator.CreateInstance(type)!;
            // Phone sizing for every real view.
            if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid())
            {
                try { PhoneFit.Apply(view); } catch { /* never block a view */ }
            }
            return view;
        }
        // A missing view shows its expected type name instead of throwing.
        return new TextBlock { Text = "View not found: " + name };
    }

    /// <summary>
    /// Only ViewModelBase instances are handled by this template.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
