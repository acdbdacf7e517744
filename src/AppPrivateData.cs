using System;
using System.IO;
using System.Xml.Serialization;

namespace garteBex
{
    /// <summary>
    /// The program's per-installation data, kept with XmlSerializer in a file in the app data folder.
    /// </summary>
    public class AppPrivateData
    {
        public static AppPrivateData appPrivateData = new AppPrivateData();

        public string CurrentUserName = "Unknown";
        public string CurLanguage = Local.DefaultLangName;
        // Made once and kept: sent as the mGUID header.
        public string AppID = Guid.NewGuid().ToString();
        public string PlayerVersion = "";

        private static string FilePath()
        {
            return Path.GetFullPath(Path.Combine(App.appDataFolder, UserPrivateData.masterFileName + "app"));
        }

        // Without a file (first start) the defaults stay.
        public static void RestoreAppData()
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(AppPrivateData));
                using (StreamReader rd = new StreamReader(FilePath()))
                {
                    AppPrivateData data = xs.Deserialize(rd) as AppPrivateData;
                    if (data != null) appPrivateData = data;
                }
            }
            catch
            {
            }
        }

        public static bool SaveAppData()
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(AppPrivateData));
                using (StreamWriter tw = new StreamWriter(FilePath()))
                {
                    xs.Serialize(tw, appPrivateData);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Save app data error: " + ex.Message);
                return false;
            }
            return true;
        }

        // Copies the content that ships beside the program (folder Content) into the app data folder.
        // Files already there from an earlier start are kept.
        public static void InstallContent()
        {
            try
            {
                string content = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
                if (Directory.Exists(content))
                    Helpers.CopyFolder(content, App.appDataFolder);
            }
            catch (Exception ex)
            {
                Log.Write("Install content: " + ex.Message);
            }
        }
    }
}
