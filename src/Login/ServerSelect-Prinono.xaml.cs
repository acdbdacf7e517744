/*
 * This page lets the user pick one of several preset servers. The constructor builds four
 * ServerInfo entries into static fields, and OnShow fills the localized texts and starts loading
 * the logo for server1. Each button click hands one server to SetServer, which copies its fields
 * into App's current-server state, records it in ServersList and switches to the login page. The
 * logo is first awaited through Login.LoadLogo, then read from the app data folder, with a bundled
 * blank image used when that folder is absent.
 */
using CefSharp;
using CefSharp.Wpf;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace garteBex.Login
{
    /// <summary>
    /// Logique d'interaction pour ServerSelect-Prinono.xaml
    /// </summary>
    public partial class ServerSelect_Prinono : System.Windows.Controls.Page, AppPageContent
    {
        /// <summary>
        /// These are filled by every constructor call, and the static m_ServerSelect_Prinono
        /// instance fills them when the type is initialized.
        /// </summary>
        public static ServerInfo server0;
        public static ServerInfo server1;
        public static ServerInfo server2;
        public static ServerInfo serverFenrorix;

        public ServerSelect_Prinono()
        {
            InitializeComponent();

            server0 = ServersList.CreateServer("https://school-portal.example/", Local.LK("ServerSelectCreateServerPrimary"));
            server1 = ServersList.CreateServer("https://school-portal.example/", Local.LK("ServerSelectCreateServerMidHigh"));
            server2 = ServersList.CreateServer("https://school-portal.example/", Local.LK("ServerSelectCreateServerBRNE"));
            serverFenrorix = ServersList.CreateServer("https://campus-portal.example/", Local.LK("ServerSelectCreateServerFenrorix"));

        }

        /// <summary>
        /// Being async void, OnShow does not wait for this; the page shows before the logo is
        /// replaced, and the caller cannot observe exceptions from LoadLogo.
        /// </summary>
        private async void UpdateLogo(ServerInfo server)
        {
            await Login.LoadLogo(server.serverGraphics, server.serverID);
            SetLogo(server);
        }
        

        private void SetLogo(ServerInfo server)
        {
            // For a server ID of "abc" the folder looked up under App.appDataFolder is "abc_logo".
            string serverIDAndFolder = server.serverID + "_logo";

            BitmapImage new_picture = new BitmapImage();

            if (ZipHelper.FolderExists(App.appDataFolder, serverIDAndFolder))
            {
                string pictureFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(App.appDataFolder, serverIDAndFolder));
                string picturePath = System.IO.Path.Combine(pictureFolder, "logo350x170.png");
                new_picture.BeginInit();
                // Read whole at EndInit, so the stream is closed and the logo file stays free for
                // a later download.
                new_picture.CacheOption = BitmapCacheOption.OnLoad;
                using (FileStream fs = File.OpenRead(picturePath))
                {
                    new_picture.StreamSource = fs;
                    new_picture.EndInit();
                }
            }
            else
            {
                new_picture.BeginInit();
                // The pack URI points to a resource inside the application assembly, so this
                // branch needs no file on disk.
                new_picture.UriSource = new Uri("pack://application:,,,/Assets/logo620x300-blank.png", UriKind.RelativeOrAbsolute);
                new_picture.EndInit();
            }

            // The image is assigned only after EndInit, once it has been fully initialized by
            // either branch.
            mImage.Source = new_picture;
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
           
        }

        public void OnShow()
        {
            // The page's logo always follows server1, whichever button is later chosen.
            UpdateLogo(server1);

            PageTitle.Text = Local.LK("FirstStart-Lycee-Title");

            PrimaryButtonDescription.Text = Local.LK("FirstStart-Lycee-PrimaryButtonDescription");
            PrimaryButton.Content = Local.LK("FirstStart-Lycee-PrimaryButton");

            InlineInfo.Text = Local.LK("FirstStart-Lycee-InlineInfo");
            HighButtonDescription.Text = Local.LK("FirstStart-Lycee-HighButtonDescription");
            HighButton.Content = Local.LK("FirstStart-Lycee-HighButton");
            MiddleButton.Content = Local.LK("FirstStart-Lycee-MiddleButton");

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


        public static ServerSelect_Prinono m_ServerSelect_Prinono = new ServerSelect_Prinono();
        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            SetServer(server0);
        }
        public static void SetServer(ServerInfo sel)
        {
            // The Uri constructor throws on a malformed address, before any App field is touched.
            Uri myURI = new Uri(sel.serverAddress);
            App.currentServerApi = sel.serverURL;
            App.currentServerName = myURI.Host;
            App.currentServerID = sel.serverID;
            App.currentServerGraphics = sel.serverGraphics;
            App.currentServerAddress = sel.serverAddress.ToLower().Replace("http:", "https:");
            ServersList.AddServer(sel);
            // The App fields are set first, so the login page already sees the chosen server when
            // it is shown.
            MainWindow.SetPage(Login.m_Login);
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// The high button maps to server2, the middle button to server1 and the primary button to
        /// server0.
        /// </summary>
        private void HighButton_Click(object sender, RoutedEventArgs e)
        {
            SetServer(server2);
        }

        private void MiddleButton_Click(object sender, RoutedEventArgs e)
        {
            SetServer(server1);

        }
    }
}
