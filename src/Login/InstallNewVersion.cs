/*
 * Receives install callbacks as a DownloadProcess and forwards only progress values to the
 * supplied bar, while end results and messages are accepted and ignored.
 */
using System.Windows.Controls;

namespace garteBex.Login
{
    public class InstallNewVersion : DownloadProcess
    {
        private ProgressBar m_prog;
        public InstallNewVersion(ProgressBar prog)
        {
            m_prog = prog;
        }
        public void OnInstallEnd(int result)
        {
        }
        public void SetProgress(int val)
        {
            m_prog.Value = val;
        }
        public void SetMessage(string text)
        {
        }
        public ProgressBar GetProgress()
        {
            return m_prog;
        }
    }
}
