using ZapyaEngine;

namespace GalriVik.View
{
    public enum DmDialogResult
    {
        OkResult,
        CancelResult
    }

    /// <summary>
    /// WaitOne blocks a worker thread for up to ms milliseconds; GetResult reads the outcome on the
    /// dialog's own thread.
    /// </summary>
    public interface IDmDialog
    {
        //To be called from another thread
        bool WaitOne(int ms);
        //to be called from dialog thread
        DmDialogResult GetResult(out object data);
    }

}
