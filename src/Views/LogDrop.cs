/*
 * Handles drag-and-drop onto the log viewer. Over always advertises a copy, and Drop works out one
 * local path from the drop, trying the dropped file list first and then text. It reports each dead
 * end through the view model's InfoText. Files ending in .gtpl go to the template loader, and
 * everything else goes to the log loader. Drop returns false only when there is no view model, so
 * a caller can hand the drop elsewhere; every other outcome, including load errors, counts as
 * handled.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.ViewModels;
using System;
using System.IO;
using System.Linq;

namespace J2534RamLogger.Avalonia.Views;

internal static class LogDrop
{
    /// <summary>Folder-memory scope used when remembering where a dropped log came from.</summary>
    public const string FolderScope = "logviewer";

    /// <summary>Show the copy cursor for any drop; the real decision happens on Drop.</summary>
    public static void Over(DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Open a dropped file in the viewer. True when the drop was for us (whether or not it opened), so the
    /// Motor Kit view can simply try this first and fall back to opening the kit when it returns false.
    /// </summary>
    public static bool Drop(DragEventArgs e, LogViewerViewModel? vm)
    {
        if (vm == null)
        {
            return false; // not the Logs view: leave the drop for the kit to open
        }
        // Marked handled before any parsing, so a failed or empty drop below is still consumed
        // rather than passed on.
        e.Handled = true;

        string? path = null;
        try
        {
            if (e.DataTransfer.TryGetFiles() is { } items)
            {
                // Only the first dropped item is used and any others are ignored; a null local
                // path falls through to the text route.
                if (items.FirstOrDefault() is { } item)
                {
                    path = item.TryGetLocalPath();
                }
            }
        }
        catch
        {
            // Any failure reading the file list counts as no path, which leaves the text fallback
            // a chance.
            path = null;
        }
        if (string.IsNullOrEmpty(path))
        {
            try
            {
                var text = e.DataTransfer.TryGetText()?.Trim();
                // Some backends carry the dropped path only as text: a file URI or a plain path.
                if (!string.IsNullOrEmpty(text))
                {
                    // Only the first line is tried, so a multi-line URI list opens just its first
                    // entry; the second Trim strips the trailing '\r' that splitting a CRLF list
                    // on '\n' leaves behind.
                    var firstLine = text.Split('\n')[0].Trim();
                    // A non-file absolute URI such as http skips this branch and fails the
                    // File.Exists test, so path stays null.
                    if (Uri.TryCreate(firstLine, UriKind.Absolute, out var uri) && uri.IsFile)
                    {
                        path = uri.LocalPath; // "file:///C:/dir/err.gtpl" on GTK/XDND
                    }
                    else if (File.Exists(firstLine))
                    {
                        path = firstLine;
                    }
                }
            }
            catch
            {
                path = null;
            }
        }

        if (string.IsNullOrEmpty(path))
        {
            // List the formats the drag did carry, so the user can see what arrived.
            string formats;
            try
            {
                formats = string.Join(", ", e.DataTransfer.Formats.Select(f => f.ToString()));
            }
            catch
            {
                formats = "unknown";
            }
            vm.InfoText = "Nothing to open: the drop carried no file the app could read (it saw: " +
                (formats.Length == 0 ? "no data" : formats) + "). Use Load log... instead.";
            return true;
        }
        // Catches a text path or file URI that names nothing on disk.
        if (!File.Exists(path))
        {
            vm.InfoText = "Couldn't find the dropped file: " + path;
            return true;
        }

        vm.InfoText = "Opening " + Path.GetFileName(path) + "...";
        try
        {
            // A dropped .gtpl template is a TEMPLATE, not a log to view: the Logs page opens that flow.
            if (Path.GetExtension(path).Equals(".gtpl", StringComparison.OrdinalIgnoreCase))
            {
                vm.LoadTemplateFrom(path);
            }
            else
            {
                vm.LoadFile(path);
                // The folder is remembered only after LoadFile returns without throwing, and never
                // for templates.
                J2534RamLogger.Avalonia.Services.LastOpenFolderService.Remember(path, FolderScope);
            }
        }
        catch (Exception ex)
        {
            vm.InfoText = "Couldn't load the dropped file: " + ex.Message;
        }
        return true;
    }
}
