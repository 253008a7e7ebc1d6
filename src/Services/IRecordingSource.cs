/*
 * A page that records CSV logs, as the recording upload button sees it.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>Names the CSV file written last, for the recording upload.</summary>
public interface IRecordingSource
{
    string LastRecordingPath { get; }
}
