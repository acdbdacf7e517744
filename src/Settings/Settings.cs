/*
 * Settings page for choosing the interface language, switching or adding a server, and viewing
 * storage use and version information. The constructor fills the language list once, while OnShow
 * rebuilds the server list and every label each time it runs, including after a language change.
 * Storage size comes from a recursive directory walk that yields briefly at each folder and
 * animates a waiting message. Server changes go through confirmation dialogs, mark the user logged
 * out and clear the main page history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace garteBex.Settings
{
    public sealed partial class Settings : Page, AppPageContent
    {
        /// <summary>
        /// Shared instance created when the type is first used.
        /// </summary>
        public static Settings m_settings = new Settings();

        public Settings()
        {
            this.InitializeComponent();
            string lan = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // Each entry is tagged with a language code, and the fourth argument flags the entry
            // that matches the OS language; AddServer passes this same flag as bold.
            Localization.Items.Add(Helpers.GetComboItem("English", "en", true, lan == "en"));
            Localization.Items.Add(Helpers.GetComboItem("Deutsche", "de", true, lan == "de"));
            Localization.Items.Add(Helpers.GetComboItem("Cрпски", "sr_cyrl", true, lan == "sr"));
            Localization.Items.Add(Helpers.GetComboItem("Český", "cs", true, lan == "cs"));
            Localization.Items.Add(Helpers.GetComboItem("Español", "es", true, lan == "es"));
            Localization.Items.Add(Helpers.GetComboItem("Français", "fr", true, lan == "fr"));
            Localization.Items.Add(Helpers.GetComboItem("Norsk", "no", true, lan == "no"));
            Localization.Items.Add(Helpers.GetComboItem("Polski", "pl", true, lan == "pl"));
            ServerSection.Visibility = Visibility.Collapsed;
            Localization.SelectedValuePath = "Tag";
            lan = AppPrivateData.appPrivateData.CurLanguage;
            // The stored default name means no explicit choice, so follow the OS language, falling
            // back to English for codes not tested below. Serbian's entry is tagged "sr_cyrl".
            if (AppPrivateData.appPrivateData.CurLanguage == Local.DefaultLangName)
            {
                lan = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                if (lan != "en" && lan != "de" && lan != "fr" && lan != "es" && lan != "pl" && lan != "cs" && lan != "sr" && lan != "no") lan = "en";
                if (lan == "sr") lan = "sr_cyrl";
            }
            // Because SelectedValuePath is Tag, lan must equal one of the tags above for an entry
            // to be selected.
            Localization.SelectedValue = lan;
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal) { }

        private void AddServer(ServerInfo server, bool bold)
        {
            // The Tag holds the server ID, which OnShow matches against App.currentServerID and
            // Server_SelectionChanged compares with it.
            ComboBoxItem item = Helpers.GetComboItem(server.serverName, server.serverID, true, bold);
            item.DataContext = server;
            ServerCombo.Items.Add(item);
        }

        public async void OnShow()
        {
            ServerCombo.Items.Clear();
            ServerCombo.Visibility = Visibility.Visible;

            // The order is server1 first in bold, then entries with no serverLang other than the
            // four built-in IDs, then the add-server entry.
            AddServer(Login.ServerSelect_Prinono.server1, true);
            try
            {
                for (int i = 0; i < ServersList.servers.Count; i++)
                {
                    if ((ServersList.servers[i].serverLang == null) &&
                        (ServersList.servers[i].serverID != Login.ServerSelect_Prinono.server0.serverID) &&
                        (ServersList.servers[i].serverID != Login.ServerSelect_Prinono.server1.serverID) &&
                        (ServersList.servers[i].serverID != Login.ServerSelect_Prinono.server2.serverID) &&
                        (ServersList.servers[i].serverID != Login.ServerSelect_Prinono.serverFenrorix.serverID))
                    { AddServer(ServersList.servers[i], false); }
                }
            }
            catch { }
            // The "custom" tag names no server; Server_SelectionChanged treats it as a request to
            // open the add-server dialog.
            ServerCombo.Items.Add(Helpers.GetComboItem(Local.LK("SettingsServerAddServerAddButton"), "custom"));
            ServerCombo.SelectedValuePath = "Tag";
            ServerCombo.SelectedValue = App.currentServerID;
            PageTitle.Text = Local.LK("SettingsHeader");

            StorageTitle.Text = Local.LK("StorageTitle");
            // The scan is not awaited, so the remaining labels are filled while it runs.
            GetFolderSize();

            ServerTitle.Text = Local.LK("StringServerTitle");
            ServerValueTitle.Text = Local.LK("SettingsServerValueTitle");

            AboutTitle.Text = Local.LK("SettingsAboutTitle");
            AboutmlibroVersionTitle.Text = Local.LK("SettingsAboutmlibroVersionTitle");
            AboutmlibroVersion.Text = Analitycs.GetAppVersion(true);
            AboutPlayerVersionTitle.Text = Local.LK("SettingsAboutPlayerVersionTitle");
            AboutPlayerVersion.Text = Local.LK("SettingsAboutPlayerVersionNotInstalled");

            LocalizationValueTitle.Text = Local.LK("SettingsLocalizationValueTitle");
            try
            {
                string player = AppPrivateData.appPrivateData.PlayerVersion;
                // The not-installed text stays unless a non-empty player version is stored.
                if (player != null && player != "") AboutPlayerVersion.Text = player;
            }
            catch { }
        }

        /// <summary>
        /// This state is shared by GetFolderSize and DirectorySize. inProgress makes a second call
        /// return at once while a scan runs, dots counts the animated dots, and time is the
        /// earliest moment the waiting text may be redrawn.
        /// </summary>
        int dots = 0;
        bool inProgress = false;
        DateTime time;
        private async void GetFolderSize()
        {
            if (inProgress) return;
            inProgress = true;
            dots = 0;
            time = DateTime.Now + TimeSpan.FromMilliseconds(200);
            StorageValue.Text = Local.LK("StorageValue");
            await Task.Delay(3);
            // A file or folder that vanishes or is locked during the scan leaves the label without
            // a size; the next OnShow scans again.
            try
            {
                DirectoryInfo info = new DirectoryInfo(App.appDataFolder);
                long size = await DirectorySize(info, true);
                StorageValue.Text = Local.LK("StorageValue") + " " + Helpers.FormatFileSize(size);
            }
            catch
            {
                StorageValue.Text = Local.LK("StorageValue");
            }
            // The flag is cleared after both success and failure, so a later call can scan again.
            inProgress = false;
        }

        /// <summary>
        /// Adds the lengths of the files directly in dInfo, then, when includeSubDir is set,
        /// recurses depth first into each subdirectory. Each call first checks the redraw deadline
        /// and then waits 3 ms, so a tree of 100 folders spends at least 300 ms in delays.
        /// </summary>
        private async Task<long> DirectorySize(DirectoryInfo dInfo, bool includeSubDir)
        {
            if (time < DateTime.Now)
            {
                StorageValue.Dispatcher.Invoke(() =>
                {
                    dots++;
                    // The count rises from 1 to 20 and then wraps to 0, so the label cycles
                    // through 0 to 20 dots, one step at most every 200 ms.
                    if (dots > 20) dots = 0;
                    StorageValue.Text = Local.LK("StorageValue") + " " + Local.LK("StorageValueWaitMessage") + " ";
                    for (int i = 0; i < dots; i++)
                        StorageValue.Text += ".";
                });
                time = DateTime.Now + TimeSpan.FromMilliseconds(200);
            }
            await Task.Delay(3);
            long totalSize = dInfo.EnumerateFiles().Sum(file => file.Length);
            if (includeSubDir)
            {
                List<DirectoryInfo> dirs = new List<DirectoryInfo>(dInfo.EnumerateDirectories());
                foreach (DirectoryInfo dir in dirs)
                    totalSize += await DirectorySize(dir, true);
            }

            return totalSize;
        }

        public async Task OnClose(bool closeApp)
        {
        }

        public Page GetPage()
        {
            return this;
        }

        public void OnKeyDown(Key key)
        {
        }

        // Переключение языка
        private void SetLanguage(string lang)
        {
            try
            {
                Local.SetCurrentLanguage(lang);
                // OnShow reapplies every label in the new language and rebuilds the server list. A
                // scan that is already running is not restarted, because of the inProgress guard.
                OnShow();
                MainWindow.m_MainPage.SetTexts();
            }
            catch { }
        }

        private void Localization_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox combo = sender as ComboBox;
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                string tag = item.Tag as string;
                SetLanguage(tag);
            }
            catch { }
        }

        private void Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox combo = sender as ComboBox;
                // The selection becomes null, for example after ServerCombo.Items.Clear in OnShow,
                // and that case is ignored.
                if (combo.SelectedItem == null) return;
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                string tag = item.Tag as string;
                // A selection equal to the server in use needs no action, which also covers the
                // selection being set back to App.currentServerID below.
                if (tag != App.currentServerID)
                {
                    if (tag == "custom")
                    {
                        if (MessageBox.Show(Local.LK("SettingsChangeServerMessage"),
                                            Local.LK("SettingsChangeServerHeader"),
                                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                        {
                            Login.AddServer add = new Login.AddServer();
                            add.ShowDialog();
                            if (add.addedServer != null)
                            {
                                // The new server becomes active and the user counts as logged out.
                                // The early return leaves the "custom" entry selected until OnShow
                                // rebuilds the list.
                                Login.ServerSelect_Prinono.SetServer(add.addedServer);
                                App.isLoggedOn = false;
                                MainWindow.UpdateToolbar();
                                return;
                            }
                        }
                        // When the user declines or adds nothing, the selection goes back to the
                        // server in use.
                        ServerCombo.SelectedValue = App.currentServerID;
                        return;
                    }
                    if (!(MessageBox.Show(Local.LK("SettingsChangeServerMessage"),
                                        Local.LK("SettingsChangeServerHeader"),
                                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes))
                    {
                        ServerCombo.SelectedValue = App.currentServerID;
                        return;
                    }

                    ServerInfo info = item.DataContext as ServerInfo;

                    // If the bound server's ID does not match the item's tag, server1 is used
                    // instead.
                    if (info.serverID != tag) info = Login.ServerSelect_Prinono.server1;

                    Login.ServerSelect_Prinono.SetServer(info);
                    App.isLoggedOn = false;
                    MainWindow.UpdateToolbar();
                    // The title joins the login and the server name, for example "user [Main]".
                    MainWindow.m_MainPage.Title = App.userLogin + " [" + App.currentServerName + "]";
                    MainWindow.m_MainPage.history.Clear();
                }
            }
            catch { }
        }
    }
}
