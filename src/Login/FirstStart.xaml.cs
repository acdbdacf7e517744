/*
 * Shows a page where the user picks a server before logging in. OnShow fills in the localized
 * labels and calls SetList, which fills the combo box with the preferred servers or with all
 * servers. A last entry with a null DataContext is appended as a more/less toggle. Choosing that
 * entry flips the shared static allServers flag and rebuilds the list. The select button copies
 * the chosen ServerInfo into the App current-server fields and moves on to the login page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Net.Http;
using System.Json;
using System.Windows.Media;

namespace garteBex.Login
{
    /// <summary>
    /// Select the server if conection is not gived
    /// </summary>
    public partial class FirstStart : Page, AppPageContent
    {
        /// <summary>
        /// Shared instance, created when the type is first initialized.
        /// </summary>
        public static FirstStart m_FirstStart = new FirstStart();

        public FirstStart()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static, so the more/less choice is shared by every instance and kept between showings;
        /// false lists only preferred servers.
        /// </summary>
        public static bool allServers = false;

        // Sets the list of available servers
        public static ServerInfo SetList(ComboBox list)
        {
            ServerInfo ret = null;
            list.Items.Clear();
            try
            {
                for (int i = 0; i < ServersList.servers.Count; i++)
                {
                    if (allServers || ServersList.servers[i].isPrefered)
                    {
                        ComboBoxItem item = new ComboBoxItem();
                        Uri uri = new Uri(ServersList.servers[i].serverAddress);
                        // Bold marks the preferred servers only in the full list, where they are
                        // mixed with the others.
                        if (allServers == true && ServersList.servers[i].isPrefered == true)
                        {
                            TextBlock tb = new TextBlock()
                            {
                                Text = uri.Host,
                                FontWeight = FontWeights.Bold,
                            };
                            item.Content = tb;
                        }
                        else
                        {
                            item.Content = uri.Host;
                        }
                        item.DataContext = ServersList.servers[i];
                        item.Tag = ServersList.servers[i].serverID;
                        list.Items.Add(item);
                        // ret takes the first listed server and is then replaced by the one whose
                        // ID matches App.currentServerID. For example, with A, B, C listed and the
                        // current ID B, ret is A, then B, and stays B. With no match it stays the
                        // first listed server.
                        if (App.currentServerID == ServersList.servers[i].serverID || ret == null) ret = ServersList.servers[i];
                    }
                }
                // If no server was listed, ret is null and ret.serverID throws; the empty catch
                // then returns null and no toggle entry is added. An invalid address in the Uri
                // constructor ends the loop the same way.
                foreach (ComboBoxItem item in list.Items)
                {
                    if ((item.DataContext as ServerInfo).serverID == ret.serverID)
                    {
                        list.SelectedItem = item;
                        break;
                    }
                }

                // Adds more and less buttons
                TextBlock btn = new TextBlock()
                {
                    Text = (!allServers? Local.LK("LoginMoreServers") : Local.LK("LoginLessServers")) + " >> ",
                    FontWeight = FontWeights.Bold,
                };
                ComboBoxItem item2 = new ComboBoxItem();
                item2.Content = btn;
                // The null DataContext is what marks this entry as the toggle, both in the
                // selection handler and in SelectButton_Click.
                item2.DataContext = null;
                item2.Background = new SolidColorBrush(Colors.White);
                    item2.Tag = null;
                list.Items.Add(item2);
            }
            catch { }
            return ret;
        }
        
        // On select button action
        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem selected = ServersListCombo.SelectedItem as ComboBoxItem;
            // Nothing happens for the toggle entry or when nothing is selected, because info is
            // null.
            ServerInfo info = selected?.DataContext as ServerInfo;
            if (info != null)
            {
                Uri uri = new Uri(info.serverAddress);
                App.currentServerApi        =           info.serverURL;
                App.currentServerName        =          uri.Host;
                App.currentServerID         =           info.serverID;
                App.currentServerGraphics   =           info.serverGraphics;
                App.currentServerAddress    =           info.serverAddress;
                // The App fields are set before switching, so the login page reads the chosen
                // server.
                MainWindow.SetPage(Login.m_Login);
            }
        }
        
        // On change size method
        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
        }

        // On page show
        public void OnShow()
        {
            PageTitle.Text = App.AppName + " " + Local.LK("FirstStartSelectServerTitle");
            InfoText.Text = Local.LK("FirstStartSelectServerDescr") + " " + App.AppName;
            ListLabel.Text = Local.LK("FirstStartSelectServerLabel");
            SelectButton.Content = Local.LK("FirstStartSelectServerButton");
            // The returned default server is not used here; the list itself already holds the
            // selection.
            SetList(ServersListCombo);
        }

        // On close page
        public async Task OnClose(bool closeApp)
        {

        }

        // Returns current page
        public Page GetPage()
        {
            return this;
        }

        // On page key
            public void OnKeyDown(Key key)
        {
        }

        private void ServersListCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Selects more options on list
                ComboBox combo = sender as ComboBox;
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                if (item != null)
                {
                    ServerInfo se = item.DataContext as ServerInfo;
                    if (se == null)
                    {
                        // Rebuilding clears the items and then reselects a server entry. Those
                        // selection changes carry a null item or a ServerInfo, so they do not flip
                        // the flag again.
                        allServers = !allServers;
                        SetList(ServersListCombo);
                    }
                }
            }
            catch { }
        }
    }
}
