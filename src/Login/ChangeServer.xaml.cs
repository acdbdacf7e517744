/*
 * Window for picking the active server from a combo box filled by FirstStart.SetList, with buttons
 * to add a server through the AddServer dialog or to delete one. The choice is handed back in
 * selServer when the window closes, while selectedServer only tracks the current combo choice to
 * decide which buttons are enabled. Inside this class the name ServersList means the combo box, so
 * the static server registry is reached as garteBex.ServersList.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace garteBex.Login
{
    public partial class ChangeServer : Window
    {
        /// <summary>
        /// Null if the window is closed without pressing the select button.
        /// </summary>
        public ServerInfo selServer = null;
        private ServerInfo selectedServer = null;
        public ChangeServer()
        {
            InitializeComponent();
            Title = Local.LK("SettingsServerChoiseTitle");
            PageTitle.Text = Local.LK("SettingsServerChoiseTitle");
            InfoText.Text = Local.LK("SettingsServerChoiseDescr");
            ListLabel.Text = Local.LK("SettingsServerChoiseAvalLabel");
            selectedServer = FirstStart.SetList(ServersList);
            selButton.Content = Helpers.CreateIconButtonContent("appbar.check.png", Local.LK("SettingsServerChoiseSelectButton"));
            addButton.Content = Helpers.CreateIconButtonContent("appbar.server.png", Local.LK("SettingsServerChoiseAddServerButton"));
            delButton.Content = Helpers.CreateIconButtonContent("delete.png", Local.LK("SettingsServerChoiseDelServerButton"));
        }

        private void ServersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cb = (ComboBox)sender;
                ComboBoxItem item = (ComboBoxItem)cb.SelectedItem;
                if (item == null)
                {
                    return;
                }
                ServerInfo info = item.DataContext as ServerInfo;
                if (info == null)
                {
                    // An item that carries no ServerInfo toggles between the short and the full
                    // server list. The list is rebuilt, and the default that SetList returns
                    // becomes the tracked selection.
                    FirstStart.allServers = !FirstStart.allServers;
                    selectedServer = FirstStart.SetList(ServersList);
                }
                else
                {
                    selectedServer = info;
                }
                // Select is disabled when the choice is already the server in use, and delete is
                // offered only for entries whose serverLang is null. Any exception in this handler
                // is swallowed.
                selButton.IsEnabled = App.currentServerID != selectedServer.serverID;
                delButton.IsEnabled = info != null && info.serverLang == null;
            }
            catch { }
        }

        private void SelButton_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem item = ServersList.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                selServer = item.DataContext as ServerInfo;
                // The server is re-read by ID so the caller gets the registry's instance rather
                // than the one bound to the combo item.
                selServer = garteBex.ServersList.GetServerById(selServer.serverID);
                Close();
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddServer add = new AddServer();
            add.ShowDialog();
            if (add.addedServer != null)
            {
                // The handler switches to the full list so the new server is present, then selects
                // it by matching its ID against each item's Tag.
                FirstStart.allServers = true;
                FirstStart.SetList(ServersList);
                ServersList.SelectedValuePath = "Tag";
                ServersList.SelectedValue = add.addedServer.serverID;
                ServersList.SelectedItem = add.addedServer.serverID;
                selectedServer = add.addedServer;
            }
        }

        private void DelButton_Click(object sender, RoutedEventArgs e)
        {
            if(MessageBox.Show(Local.LK("SettingsServerChoiseDelServerMessage"), "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ComboBoxItem item = ServersList.SelectedItem as ComboBoxItem;
                if (item != null)
                {
                    ServerInfo info = item.DataContext as ServerInfo;
                    info = garteBex.ServersList.GetServerById(info.serverID);
                    // The list is refilled afterwards so the deleted entry disappears from the
                    // combo.
                    garteBex.ServersList.DeleteServer(info.serverID);
                    FirstStart.SetList(ServersList);
                }
            }
        }
    }
}
