/*
 * Lets a view model ask the host to open a view by type; the handler is copied to a local once, so
 * the null check and the call use the same delegate.
 */
using System;

namespace J2534RamLogger.Avalonia;

/// <summary>Opens a top-level view from inside a view model or dialog.
/// <see cref="RequestOpen"/> is set by the host; returns false when it
/// isn't set.</summary>
public static class AppNavigation
{
    public static Action<Type>? RequestOpen;
    public static bool TryOpen(Type viewModelType)
    {
        var open = RequestOpen;
        if (open == null) return false;
        open(viewModelType);
        return true;
    }
}
