/*
 * Dialog that collects a display name and an address for a new server and registers it through
 * ServersList.AddServer. The result is left in addedServer for the window that opened the dialog.
 * The add button is only gated on rough lengths while the user types, and the real check happens
 * on click.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace garteBex.Login
{
    public partial class AddServer : Window
    {
        /// <summary>
        /// Stays null unless registration succeeded, so callers test it after ShowDialog returns.
        /// </summary>
        public ServerInfo addedServer = null;

        public AddServer()
        {
            InitializeComponent();
            Title = Local.LK("SettingsServerAddServerTitle");
            PageTitle.Text = Local.LK("SettingsServerAddServerTitle");
            InfoText.Text = Local.LK("SettingsServerAddServerDescr");
            serverNameLabel.Text = Local.LK("SettingsServerAddServerNameLabel");
            serverAddressLabel.Text = Local.LK("SettingsServerAddServerAddressLabel");
            addServer.Content = Helpers.CreateIconButtonContent("appbar.check.png", Local.LK("SettingsServerAddServerAddButton"));
        }

        private void AddServer_Click(object sender, RoutedEventArgs e)
        {
            if (serverName.Text.Length > 0 && Helpers.TryGetUri(serverAddress.Text, out Uri uri))
            {
                wrongUrlMessage.Visibility = Visibility.Collapsed;
                // The normalized Uri text is stored, not the raw input. A null result is reported
                // as an existing server and keeps the dialog open.
                if((addedServer = ServersList.AddServer(uri.ToString(), serverName.Text))!=null)
                    Close();
                else
                {
                    wrongUrlMessage.Text = Local.LK("SettingsServerExistMessage");
                    wrongUrlMessage.Visibility = Visibility.Visible;
                }
            }
            else
            {
                wrongUrlMessage.Text = Local.LK("SettingsServerBadAddressMessage");
                wrongUrlMessage.Visibility = Visibility.Visible;
            }
            return;
        }

        private void ServerAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This is only a length gate: any address of 9 or more characters enables the button,
            // and TryGetUri on click still rejects malformed ones.
            addServer.IsEnabled = serverName.Text.Length > 0 && serverAddress.Text.Length > 8;
        }

        private void ServerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            addServer.IsEnabled = serverName.Text.Length > 0 && serverAddress.Text.Length > 8;
        }

    }
}
