/*
 * Declares a callback contract for reporting install progress and messages, and a status enum for
 * files.
 */
using System.Windows.Controls;

namespace garteBex
{
    public interface DownloadProcess
    {
        void OnInstallEnd(int result);
        void SetProgress(int value);
        void SetMessage(string text);
        ProgressBar GetProgress();
    }

    /// <summary>
    /// Values skip 1, so integers cast to this type need not match a named member.
    /// </summary>
    public enum FileInfoStatus
    {
        Uploaded = 0,
        Uploading = 2,
        Delete = 3,
        UploadError = 4,
        Downloading = 5
    }
}
