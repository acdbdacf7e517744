/*
 * Describes a downloadable resource and its icon, replacing their web addresses with local file
 * names once the files exist under the application data folder. ShowResource shows a wait dialog,
 * runs DownloadResource, and opens the resulting file with the default program only if it resolves
 * inside that folder. Downloads go through Downloader.DownloadWithProgress, and a field stops a
 * second resource download from starting while one is running.
 */
using System;
using System.IO;
using System.Json;
using System.Threading.Tasks;

namespace garteBex
{
    public class ExternalResourceInfo
    {
        public string parentItemID;
        public string name, icon = "", resource_url = "";
        /// <summary>
        /// Set only around the network download, so a second DownloadResource call in that time
        /// returns false without downloading.
        /// </summary>
        bool downloadInProgress = false;
        public ExternalResourceInfo(string m_parentItemID)
        {
            parentItemID = m_parentItemID;
        }

        /// <summary>
        /// Returns whether resource_url was switched to a newly downloaded file; exceptions are
        /// swallowed.
        /// </summary>
        public async Task<bool> ShowResource()
        {
            bool isChanged = false;
            try
            {
                MainWindow.ShowWaitDialog(Local.LK("AssignmentsDownloadMessage"));
                isChanged = await DownloadResource();
                MainWindow.HideWaitDialog();
                string resourcePath = Path.GetFullPath(Path.Combine(App.appDataFolder, resource_url));
                if (IsInAppDataFolder(resourcePath))
                    Helpers.OpenWithDefaultProgram(resourcePath);
            }
            catch
            {
            }
            return isChanged;
        }

        private static bool IsInAppDataFolder(string fullPath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(App.appDataFolder) ? "." : App.appDataFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public string GetExternalResourceFileName()
        {
            string s;
            // Only http or https addresses are mapped; anything else is returned unchanged as an
            // already local name. The backward scan keeps the text after the last slash, so an
            // address ending in /files/b.pdf passes b.pdf to ItemInfo, which builds the local name
            // from it and the resource name.
            if ((resource_url != null) && (resource_url.Length > 0) && ((resource_url.IndexOf("https:") >= 0) | (resource_url.IndexOf("http:") >= 0)))
            {
                int n = resource_url.Length - 1;
                while ((n > 0) && (resource_url[n] != '/')) n--;

                if (n > 0) n++;

                s = ItemInfo.GetExternalResourceFileName(resource_url.Substring(n), name);
            }
            else
            {
                s = resource_url;
            }

            return s;
        }

        public async Task DownloadIcon()
        {
            try
            {
                // A cached icon file is reused without a network request; otherwise icon keeps its
                // web address unless the download returns more than 0 bytes.
                if ((icon != null) && (icon.Length > 0) && ((icon.IndexOf("https:") >= 0) | (icon.IndexOf("http:") >= 0)))
                {
                    string iconFile = ItemInfo.FormatIconFileName(icon);
                    if (Courses.FileExists(iconFile))
                    {
                        icon = iconFile;
                    }
                    else
                    {
                        if (await Downloader.DownloadWithProgress(icon, iconFile) > 0)
                        {
                            icon = iconFile;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        public async Task<bool> DownloadResource()
        {
            bool isChanged = false;
            try
            {
                // On success resource_url is overwritten with the local name, so later calls see a
                // non-web value and skip the download.
                if (downloadInProgress == false)
                    if ((resource_url != null) && (resource_url.Length > 0) && ((resource_url.IndexOf("https:") >= 0) | (resource_url.IndexOf("http:") >= 0)))
                    {
                        string iconFile = GetExternalResourceFileName();
                        if (Courses.FileExists(iconFile))
                        {
                            resource_url = iconFile;
                        }
                        else
                        {
                            downloadInProgress = true;
                            if (await Downloader.DownloadWithProgress(resource_url, iconFile) > 0)
                            {
                                resource_url = iconFile;
                                isChanged = true;
                            }
                            downloadInProgress = false;
                        }
                    }
            }
            catch
            {
            }
            return isChanged;
        }

        /// <summary>
        /// Checks both forms, since resource_url may already hold the local name or may still hold
        /// the web address.
        /// </summary>
        public bool IsDownloaded()
        {
            if (Courses.FileExists(resource_url)) return true;

            string fileName = GetExternalResourceFileName();
            return Courses.FileExists(fileName);
        }

    }

}
