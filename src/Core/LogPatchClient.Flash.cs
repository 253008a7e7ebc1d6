/*
 * The flash members of the client: the mark of the thread that runs a flash sequence.
 */
namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    private int _flashWorker;

    /// <summary>Marks (or unmarks) the calling thread as the one running FlashSequence.</summary>
    public void MarkFlashWorkerThread(bool on) => _flashWorker = on ? Environment.CurrentManagedThreadId : 0;
}
