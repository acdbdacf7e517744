/*
 * Checks whether the locally installed player content matches the latest version the server
 * reports. When it is older or missing, the method removes it, downloads a zip archive, unpacks it
 * and records the new version. CheckPlayer does not report network or install failures as
 * exceptions. Instead it returns a log string of comma-separated markers with elapsed-second
 * timings. The version stored in AppPrivateData is updated only after a successful unpack, so a
 * failed install is attempted again on the next call.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net.Http;
using System.IO;

namespace garteBex
{
    class PlayerChecker
    {
        /// <summary>
        /// Appended to the returned log, followed by the archive URL, when every download and
        /// install attempt has failed.
        /// </summary>
        public static string installErrorMsg = "Error instal player:";
        /// <summary>
        /// Folder name under App.appDataFolder that holds the unpacked player; it is checked for
        /// existence and deleted as a whole before a reinstall.
        /// </summary>
        private static string playerFolder = "icplayer";

        // Проверяем плейер
        public static async Task<string> CheckPlayer(string server, DownloadProcess progress)
        {
            string logText = ",CheckPlayer:";
            if (App.testOnly) return logText;
            DateTime logintime = DateTime.Now;
            if (!NetworkInterface.GetIsNetworkAvailable()) return logText;
            bool result = false;
            bool needNewPlayer = true;
            string playerVersion = "";
            HttpClient httpClient = null;
            // The server base must already end with a separator, because "player" is appended
            // directly; the response is XML whose first "latest" element carries the version
            // attribute.
            string url = server + "player";
            Helpers.CreateHttpClient(ref httpClient, false);
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(new Uri(url));
                response.EnsureSuccessStatusCode();
                XElement summaryElement = XElement.Parse(await response.Content.ReadAsStringAsync());
                foreach (XElement latest_player in summaryElement.Elements("latest"))
                {
                    playerVersion = latest_player.Attribute("version").Value;
                    result = true;
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any failure of the version query, such as an unreachable server or malformed
                // XML, ends the check here, so nothing is deleted or downloaded even when the
                // player folder is absent.
                return logText;
            }
            logText += ",t0:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";

            if (result)
            {
                string[] parts = playerVersion.Split('.');
                if (parts.Length == 2)
                {
                    string[] lastparts = AppPrivateData.appPrivateData.PlayerVersion.Split('.');
                    if (lastparts.Length == 2)
                    {
                        // Reinstall is skipped when the server version is not newer than the
                        // stored one. For example, server 2.5 against stored 2.7 has equal majors
                        // and 5 <= 7, so there is no download, while server 3.0 against 2.9 fails
                        // both tests and triggers one. Versions that do not split into exactly two
                        // parts leave needNewPlayer true.
                        if (int.Parse(parts[0]) < int.Parse(lastparts[0]) || (int.Parse(parts[0]) == int.Parse(lastparts[0]) && int.Parse(parts[1]) <= int.Parse(lastparts[1])))
                        {
                            needNewPlayer = false;
                        }
                    }
                }
            }
            // Если плейера нет еще, то обязательно нужно скачать заново
            if (!ZipHelper.FolderExists(App.appDataFolder, playerFolder) || needNewPlayer)
            {
                progress.SetMessage(Local.LK("LoginPageRemovePlayerMessage"));
                progress.SetProgress(0);
                string playerFullPath = Path.GetFullPath(Path.Combine(App.appDataFolder, playerFolder));
                logintime = DateTime.Now;
                try
                {
                    // Removes the old player recursively before the new one is fetched; a missing
                    // folder or locked file only throws into the empty catch, and the install goes
                    // on.
                    Directory.Delete(playerFullPath, true);
                    progress.SetProgress(100);
                }
                catch
                {
                    ;
                }
                logText += ",td:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";

                progress.SetMessage(Local.LK("LoginPageGetPlayerMessage"));
                progress.SetProgress(0);
                // The archive sits beside the API root: the part of server before "api/" (or
                // "apidev/") is kept and media/icplayer.zip is appended. "apidev/" does not
                // contain "api/", which is why it needs its own branch.
                if (server.IndexOf("api/") > 0)
                    url = server.Substring(0, server.IndexOf("api/")) + "media/icplayer.zip";
                else
                    url = server.Substring(0, server.IndexOf("apidev/")) + "media/icplayer.zip";
                string tmpPath = "icplayer.zip";
                bool isinstalled = false;
                // Up to six attempts. An attempt counts only when the download returns a positive
                // byte count and the unpack, zip deletion and version save all succeed.
                for (int tt = 0; tt < 6; tt++)
                {
                    logintime = DateTime.Now;
                    int totalBytesRead = await Downloader.DownloadWithProgress(url, tmpPath, progress, 9300000, false);
                    logText += ",t1:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";

                    logintime = DateTime.Now;
                    logText += totalBytesRead.ToString() + " ";

                    if (totalBytesRead > 0)
                    {
                        try
                        {
                            // The download was given the bare file name, while unpacking and
                            // deletion use this full path under App.appDataFolder.
                            string zipFullPath = Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath));
                            progress.SetMessage(Local.LK("LoginPageGetPlayerInstallMessage"));

                            logText += ",t2:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";
                            logintime = DateTime.Now;
                            await ZipHelper.UnZipFile(zipFullPath, playerFullPath, progress);

                            logText += ",t3:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";
                            logintime = DateTime.Now;
                            File.Delete(zipFullPath);

                            logText += ",t4:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";
                            logintime = DateTime.Now;

                            // Saving the version last means an interrupted unpack leaves the old
                            // version stored, so the next check still sees the player as outdated.
                            AppPrivateData.appPrivateData.PlayerVersion = playerVersion;
                            AppPrivateData.SaveAppData();

                            logText += ",t5:" + (DateTime.Now - logintime).TotalSeconds.ToString("N1") + "s.";
                            logintime = DateTime.Now;

                            isinstalled = true;
                        }
                        catch (Exception ex)
                        {
                            // The exception message goes into the log and the loop moves on to
                            // another download attempt.
                            logText += ",#2:" + ex.Message;
                        }
                        if (isinstalled)
                            break;
                    }
                }
                if (!isinstalled)
                {
                    logText += installErrorMsg+url;
                }
            }
            else
            {
                logText += "UpToDate";
            }
            return logText;
        }
    }
}
