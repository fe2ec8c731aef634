/*
 * Lists two task kinds: a reply for file names and a sharing notification.
 */
namespace GalriVik.ToolLayer
{
    public enum QrShareFileTaskType
    {
        RspForFilenames,
        NotifySharing
    }
}
