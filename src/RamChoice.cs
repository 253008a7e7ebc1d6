/*
 * What the operator chose when RAM channels could not be verified, and where a RAM guard check
 * ended.
 */
namespace J2534RamLogger.Avalonia;

public enum RamChoice { Retry, LoadUnverified, DidOnly }

public enum RamState { Pending, Matched, NotInScope, Stripped, AckedUnverified }
