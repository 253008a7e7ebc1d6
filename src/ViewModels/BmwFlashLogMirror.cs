/*
 * Posts a flash-log line to the shared application log, flagging only Ok or Bad levels; Head and
 * Warn lines go unflagged.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public static class BmwFlashLogMirror
{
    public static void ToSharedLog(string text, ToolboxLogLevel level) =>
        J2534RamLogger.Avalonia.Services.AppLogService.Instance.PostMarked(text, level == ToolboxLogLevel.Ok, level == ToolboxLogLevel.Bad);
}
