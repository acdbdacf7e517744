/*
 * Keeps the shared list of servers the app can connect to and picks the current one at start-up.
 * InitializeApp blocks on LoadInstancesList, which fills the static servers collection from a JSON
 * list of preferred servers and an XML instance list. If both are empty it falls back to a cached
 * XML file or built-in entries; otherwise it merges user-added entries back from the cache before
 * rewriting it. The remaining methods look up, create, add and delete entries, and every change is
 * written back to the same cache file through SaveServers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Globalization;
using System.Json;

namespace garteBex
{
    /// <summary>
    /// One selectable server. Its public fields and parameterless constructor let XmlSerializer
    /// write and read the cached list; serverID is derived from the API URL, and serverLang is what
    /// start-up matches against the system language.
    /// </summary>
    public class ServerInfo
    {
        public string serverName;
        public string serverAddress;
        public string serverGraphics;
        public string serverURL;
        public string serverID;
        public string serverLang;
        public string serverLocale;
        /// <summary>
        /// True only for entries taken from the preferred-server JSON list.
        /// </summary>
        public bool isPrefered = false;
        public ServerInfo()
        {

        }
    }

    // Этот класс хранит список для выбора базы данных
    public class ServersList
    {
        /// <summary>
        /// Single shared list used by every lookup and by the cache file; this class only appends
        /// to it or replaces it from the cache, and never clears it.
        /// </summary>
        public static ObservableCollection<ServerInfo> servers = new ObservableCollection<ServerInfo>();

        /// <summary>
        /// Must run before anything reads App.currentServer*: it creates the data folder, installs
        /// bundled content, loads servers and then picks the current server.
        /// </summary>
        public static void InitializeApp()
        {
            // Проверяем наличие папки AppData
            if (!Directory.Exists(App.appDataFolder))
                Directory.CreateDirectory(App.appDataFolder);
            AppPrivateData.InstallContent();

            // Получаем все текущие сервера
            Task<bool> task = Task.Run(async () => await ServersList.LoadInstancesList());
            task.Wait();

            UserPrivateData.Init();
            // Selection falls through four stages until one succeeds: the server saved in the user
            // profile, then a server whose serverLang equals the system's two-letter language (for
            // example "pl"), then the "en-us" server, then the first entry. A system language such
            // as "en" does not match "en-us", which is why that code is tried separately.
            // Addresses are lowercased with http: turned into https:.
            if (App.currentServerApi == null)
            {
                ServerInfo si = GetServerById(UserPrivateData.UserProfile.Server);
                if (si != null)
                {
                    Uri u = new Uri(si.serverAddress);
                    App.currentServerApi = si.serverURL;
                    App.currentServerName = u.Host;
                    App.currentServerAddress = si.serverAddress.ToLower().Replace("http:", "https:");
                    App.currentServerID = si.serverID;
                    App.currentServerGraphics = si.serverGraphics;
                }
            }
            if (App.currentServerApi == null)
            {
                string locale = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                ServerInfo si = GetServerByLocale(locale);
                if (si != null)
                {
                    Uri u = new Uri(si.serverAddress);
                    App.currentServerApi = si.serverURL;
                    App.currentServerAddress = si.serverAddress.ToLower().Replace("http:", "https:");
                    App.currentServerName = u.Host;
                    App.currentServerID = si.serverID;
                    App.currentServerGraphics = si.serverGraphics;
                }
            }
            if (App.currentServerApi == null)
            {
                ServerInfo si = GetServerByLocale("en-us");
                if (si != null)
                {
                    Uri u = new Uri(si.serverAddress);
                    App.currentServerApi = si.serverURL;
                    App.currentServerAddress = si.serverAddress.ToLower().Replace("http:", "https:");
                    App.currentServerName = u.Host;
                    App.currentServerID = si.serverID;
                    App.currentServerGraphics = si.serverGraphics;
                }
            }
            if (App.currentServerApi == null && servers.Count > 0)
            {
                App.currentServerApi = servers[0].serverURL;
                App.currentServerAddress = servers[0].serverAddress.ToLower().Replace("http:", "https:");
                // In this last stage the name is the whole address rather than its host.
                App.currentServerName = servers[0].serverAddress;
                App.currentServerID = servers[0].serverID;
                App.currentServerGraphics = servers[0].serverGraphics;
            }

        }

        /// <summary>
        /// Always returns true; failures are only logged. Calling it a second time appends another
        /// copy of the loaded entries.
        /// </summary>
        public static async Task<bool> LoadInstancesList()
        {
            HttpClient httpClient = null;
            Helpers.CreateHttpClient(ref httpClient, true);
            Log.Write("Load instances list.");
            // The two sources have separate try blocks, so one failing still lets the other load;
            // a failure part-way keeps the entries already added.
            try
            {
                string url = "https://portal-main.example/api/v2/pridaza/default_server";
                HttpResponseMessage response = await httpClient.GetAsync(new Uri(url));
                response.EnsureSuccessStatusCode();
                // Вместо XELement получаем json - должны быть прямо сервера для pridaZa
                string data = await response.Content.ReadAsStringAsync();
                JsonArray ar = Courses.JsonParseArray(data);
                foreach (JsonValue val in ar)
                {
                    ServerInfo server = new ServerInfo();
                    server.serverName = Courses.GetJSONValue(val, "name", false);
                    server.serverAddress = Courses.GetJSONValue(val, "address", false);
                    server.serverGraphics = Courses.GetJSONValue(val, "graphics", false);
                    server.serverURL = Courses.GetJSONValue(val, "api", false);
                    // The ID is built from the API base before "/api/" is appended, so it holds
                    // only the letters and digits of that base.
                    server.serverID = CreateServerID(server.serverURL);
                    server.serverLang = Courses.GetJSONValue(val, "language", false);
                    server.serverLocale = Courses.GetJSONValue(val, "lcid",false);
                    server.serverURL += "/api/";
                    server.isPrefered = true;
                    servers.Add(server);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Load default server error: " + ex.Message+" Hres=" + ex.HResult + ". Inner=" + ex.InnerException);
            }
            try
            {
                // Сначала получаем список всех серверов
                string url = "https://portal-main.example/api/instances";
                HttpResponseMessage response = await httpClient.GetAsync(new Uri(url));
                response.EnsureSuccessStatusCode();
                // Парсим итемы
                XElement summaryElement = XElement.Parse(await response.Content.ReadAsStringAsync());
                foreach (XElement instance in summaryElement.Elements("instance"))
                {
                    ServerInfo server = new ServerInfo();
                    // A missing attribute throws here, which ends this loop through the catch
                    // below.
                    server.serverName = instance.Attribute("name").Value;
                    server.serverAddress = instance.Attribute("address").Value;
                    server.serverGraphics = instance.Attribute("graphics").Value;
                    server.serverURL = instance.Attribute("api").Value;
                    server.serverID = CreateServerID(server.serverURL);
                    server.serverLang = instance.Attribute("language").Value;
                    server.serverLocale = instance.Attribute("lcid").Value;
                    server.isPrefered = false;
                    server.serverURL += "/api/";
                    servers.Add(server);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Load instances list error: " + ex.Message + " Hres=" + ex.HResult + ". Inner=" + ex.InnerException);
            }
            // Если сервера не загрузились, то берем предыдущий список с диска
            if (servers.Count == 0)
            {
                try
                {
                    XmlSerializer xs = new XmlSerializer(typeof(ObservableCollection<ServerInfo>));
                    using (StreamReader rd = new StreamReader(App.appDataFolder + "\\" + UserPrivateData.masterFileName + "servers"))
                    {
                        servers = xs.Deserialize(rd) as ObservableCollection<ServerInfo>;
                    }
                }
                catch
                {
                }
                if (servers.Count == 0)
                {
                    // Добавляем стандартные сервера
                    ServerInfo server = new ServerInfo();
                    // Built-in entries leave serverGraphics unset and isPrefered false.
                    server.serverName = "www.portal.example";
                    server.serverURL = "https://portal-main.example/api/";
                    server.serverAddress = "https://portal-main.example";
                    server.serverID = "portalexample";
                    server.serverLang = "en-us";
                    server.serverLocale = "1033";
                    servers.Add(server);

                    server = new ServerInfo();
                    server.serverName = "www.portal-mx.example";
                    server.serverURL = "https://portal-mx.example/api/";
                    server.serverAddress = "https://portal-mx.example";
                    server.serverID = "portalmxexample";
                    server.serverLang = "es-mx";
                    server.serverLocale = "1034";
                    servers.Add(server);

                    server = new ServerInfo();
                    server.serverName = "www.portal-pl.example";
                    server.serverURL = "https://portal-pl.example/api/";
                    server.serverAddress = "https://portal-pl.example";
                    server.serverID = "portalplexample";
                    server.serverLang = "pl";
                    server.serverLocale = "1045";
                    servers.Add(server);

                    server = new ServerInfo();
                    server.serverName = "www.portal-africa.example";
                    server.serverURL = "https://portal-africa.example/api/";
                    server.serverAddress = "https://portal-africa.example";
                    server.serverID = "portalafricaexample";
                    server.serverLang = "en-us";
                    server.serverLocale = "1033";
                    servers.Add(server);
                }
            }
            // Загружаем список установленных корпусов
            else
            {
                try
                {
                    // Добавляем только дополнительные корпуса из локального списка и потом сохраняем

                    ObservableCollection<ServerInfo> tmp_servers = new ObservableCollection<ServerInfo>();

                    XmlSerializer xs = new XmlSerializer(typeof(ObservableCollection<ServerInfo>));
                    using (StreamReader rd = new StreamReader(App.appDataFolder + "\\" + UserPrivateData.masterFileName + "servers"))
                    {
                        tmp_servers = xs.Deserialize(rd) as ObservableCollection<ServerInfo>;
                    }
                    // Entries without serverLang are those made by CreateServer, which never sets
                    // it, so this puts user-added servers back after a fresh download.
                    for (int tt = 0; tt < tmp_servers.Count; tt++)
                    {
                        if (tmp_servers[tt].serverLang == null) // Это атрибуты, которые появятся впервые только на новых корпусах, которых надо добавить
                        {
                            servers.Add(tmp_servers[tt]);
                        }
                    }
                }
                catch
                {
                }
                // Rewritten even when reading the cache failed, in which case the file then holds
                // only the downloaded entries.
                SaveServers();
            }
            return true;
        }

        /// <summary>
        /// Returns false on any I/O or serialization failure instead of throwing; the callers in
        /// this class ignore the result.
        /// </summary>
        private static bool SaveServers()
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(ObservableCollection<ServerInfo>));
                using (StreamWriter tw = new StreamWriter(App.appDataFolder + "\\" + UserPrivateData.masterFileName + "servers"))
                {
                    xs.Serialize(tw, servers);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps only letters and digits, for example "ab-1/c" gives "ab1c", so different URLs can
        /// map to the same ID.
        /// </summary>
        public static string CreateServerID(string url)
        {
            string s = "";
            for (int t = 0; t < url.Length; t++)
            {
                if (Char.IsLetter(url.ElementAt(t)) || Char.IsDigit(url.ElementAt(t)))
                    s += url.ElementAt(t).ToString();
            }

            return s;
        }

        /// <summary>
        /// Like the two lookups below, a linear scan that returns the first exact match or null.
        /// Stored URLs end in "/api/" or "api/", so the argument must include that suffix.
        /// </summary>
        public static ServerInfo GetServerByUrl(string url)
        {
            for (int rt = 0; rt < servers.Count; rt++)
            {
                if (servers[rt].serverURL == url) return servers[rt];
            }
            return null;
        }
        public static ServerInfo GetServerById(string id)
        {
            for (int rt = 0; rt < servers.Count; rt++)
            {
                if (servers[rt].serverID == id) return servers[rt];
            }
            return null;
        }
        public static ServerInfo GetServerByLocale(string locale)
        {
            for (int rt = 0; rt < servers.Count; rt++)
            {
                if (servers[rt].serverLang == locale) return servers[rt];
            }
            return null;
        }
        // Удаляем сервер по ID
        public static bool DeleteServer(string id)
        {
            // Removes only the first entry with this ID and then saves the list; when nothing
            // matches it returns false without saving.
            for (int i = 0; i < servers.Count; i++) {
                if (servers[i].serverID == id)
                {
                    servers.RemoveAt(i);
                    SaveServers();
                    return true;
                }
            }
            return false;
        }

        // Создаем объект из URL и имени - проверку еще не делаем, и не добавляем в список : )
        public static ServerInfo CreateServer(string url, string name)
        {
            // url is expected to end with a slash, since "api/" is appended directly. The ID
            // covers URL plus name, so the same address under two names gets two IDs.
            string tUrl = url + "api/";
            ServerInfo si = new ServerInfo();
            si.serverName = name;
            si.serverURL = tUrl;
            si.serverID = CreateServerID(si.serverURL+name);
            si.serverAddress = url.TrimEnd(new char[] { '\\', '/' });
            if (si.serverURL.Length > 8)
            {
                int idx = 8;
                while (idx < si.serverURL.Length && si.serverURL[idx] != '/')
                {
                    idx++;
                }
                string urlPart = si.serverURL.Substring(0, idx);
                si.serverGraphics = urlPart + "/pridaza/";
            }
            else
            {
                si.serverGraphics = si.serverURL + "/pridaza/";
            }

            return si;
        }

        // Функции для поиска или добавления сервера
        public static ServerInfo AddServer(ServerInfo server)
        {
            // Returns null without adding when any existing entry has the same name or the same
            // URL; otherwise it adds and saves the entry.
            for (int i = 0; i < servers.Count; i++)
            {
                if (servers[i].serverName == server.serverName || servers[i].serverURL == server.serverURL)
                {
                    return null;
                }
            }
            servers.Add(server);
            SaveServers();
            return server;
        }

        // Функции для поиска или добавления сервера
        public static ServerInfo AddServer(string url, string name)
        {
            // The duplicate check is repeated by the overload called below, so the result equals
            // calling AddServer(si) alone.
            ServerInfo si = CreateServer(url, name);

            for (int i = 0; i < servers.Count; i++)
            {
                if (servers[i].serverName == si.serverName || servers[i].serverURL == si.serverURL)
                {
                    return null;
                }
            }

            return AddServer(si);
        }
    }
}
