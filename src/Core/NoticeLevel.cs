namespace J2534RamLogger.Core;

/// <summary>How loudly a licence notice speaks: nothing, a dismissable warning, or a block.</summary>
public enum NoticeLevel { None, Warn, Blocking }
