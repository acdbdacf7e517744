/*
 * Drives the sign-in page. When shown, it fills localized labels and saved credentials. It obtains
 * a token from the login button or the Return key, and falls back to an offline run with the last
 * saved profile when no token is obtained. LoginUser is where every login path ends: it loads user
 * data, stops if another session holds the account, saves the profile, and loads assignments,
 * courses and the player while reporting through this page's progress members. It then opens the
 * page a deep link asks for, or the table of contents. Input controls stay disabled while a login
 * runs and are re-enabled on each path that ends it, so any new exit must restore them too. A
 * server choice is written to static App fields, after which UpdateServerName downloads and shows
 * that server's logo.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

using System.Diagnostics;


namespace garteBex.Login
{
    public partial class Login : Page, AppPageContent, DownloadProcess
    {
        /// <summary>
        /// When set before the page is shown, OnShow logs in at once with the stored state,
        /// skipping the button and the token request; OnShow clears it after starting that login so
        /// later shows behave normally.
        /// </summary>
        public bool startFromDeeplink = false;
        
        public Login()
        {
            InitializeComponent();
            // If reading the version fails, the label keeps its XAML text instead of stopping
            // construction.
            try
            {
                VersionInfo.Text = "pridaZa Windows 7, Version " + Analitycs.GetAppVersion(true);
            }
            catch { }
            
        }
        /// <summary>
        /// A single shared instance is built when the type is first used, so the same page object,
        /// with whatever its fields and controls hold, comes back on every show.
        /// </summary>
        public static Login m_Login = new Login();

        #region AppPageContent

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
        }
        
        /// <summary>
        /// Runs on every display of the page, so it hides the help popup and info panel and
        /// reapplies all localized texts each time.
        /// </summary>
        public void OnShow()
        {
            PopupDialog.Visibility = Visibility.Collapsed;

            PrinonoInfoPanel.Visibility = Visibility.Collapsed;

            PageTitle.Text = Local.LK("LoginMessage");
            
            ServerNameLabel.Text = Local.LK("LoginPageCurrentServerLabel");
            LoginLabel.Content = Local.LK("LoginPageLoginPlaceholder")+":";
            PasswordLabel.Content = Local.LK("LoginPagePassPlaceholder")+":";
            RememberMe.Content = Local.LK("LoginPageRememberMe");
            
            // The content returned by Helpers.CreateIconButtonContent replaces whatever content
            // the button held before.
            LoginButton.Content = Helpers.CreateIconButtonContent("appbar.check.png", Local.LK("LoginPageLoginButton"), false,false);
            
            ServerButton.Content = Helpers.CreateIconButtonContent("appbar.server.png", Local.LK("LoginPageServerButton"), false, false);
            RegisterButton.Content = Helpers.CreateIconButtonContent("appbar.user.add.png", Local.LK("LoginPageRegisterButton"), false,false);

            Progress.Foreground = new SolidColorBrush(ItemInfo.progressColor);
            Progress.Background = new SolidColorBrush(Color.FromArgb(255,200,200,200));

            PublisherLink.Text = "www.publisher.example";
            // Only a Polish UI culture switches to the second link text; PublisherLink_Click makes
            // the same test, so the shown text and the opened address agree.
            if(CultureInfo.CurrentCulture.TwoLetterISOLanguageName== "pl")
            {
                PublisherLink.Text = "www.publisher-pl.example";
            }

            // With a deeplink token the fields are emptied and the login button and remember box
            // are disabled, so stored credentials are neither shown nor submitted by hand.
            if(JWT.tokenType==tokenType.deeplink)
            {
                LoginEdit.Text = "";
                PasswordEdit.Password = "";
                LoginButton.IsEnabled = false;
                RememberMe.IsEnabled = false;
            }
            else
            {
                // Saved credentials fill the fields only when the profile asked to be remembered
                // and the login box is still empty, so a name typed before leaving the page is
                // kept.
                if (UserPrivateData.UserProfile.RememberMe && LoginEdit.Text == "")
                {
                    LoginEdit.Text = UserPrivateData.UserProfile.Name;
                    PasswordEdit.Password = UserPrivateData.UserProfile.Password;
                }
            }

            RememberMe.IsChecked = UserPrivateData.UserProfile.RememberMe;


            // UpdateServerName is async void, so the logo download it starts can finish after
            // OnShow has returned.
            UpdateServerName();

            // Called on every show, but checkOnlyOne makes the network check run at most once per
            // page instance.
            CheckForNewVersion();

            // Controls are disabled and the bar reset just as LoginButton_Click does, because
            // LoginUser re-enables them only when it ends.
            if (startFromDeeplink)
            {
                LoginButton.IsEnabled = false;
                ServerButton.IsEnabled = false;
                RegisterButton.IsEnabled = false;
                LoginEdit.IsEnabled = false;
                PasswordEdit.IsEnabled = false;
                RememberMe.IsEnabled = false;

                Info.Text = Local.LK("LoginPageLoginMessage");

                Progress.Visibility = Visibility.Visible;
                Progress.Value = 0;

                // LoginUser is async void, so this call returns at its first await and the flag
                // below is cleared while the login is still running.
                LoginUser();

                startFromDeeplink = false;
            }
        }
        
        public async Task OnClose(bool closeApp)
        {
        }

        // AppPageContent
        public Page GetPage()
        {
            return this;
        }
        public void OnKeyDown(Key key)
        {
        }

        public void OnInstallEnd(int result)
        {
        }
        /// <summary>
        /// SetProgress, SetMessage and GetProgress let loaders that receive this page as their
        /// progress target write into its own bar and status text.
        /// </summary>
        public void SetProgress(int val)
        {
            Progress.Value = val;
        }
        public void SetMessage(string text)
        {
            // Forces black text because LoginUser turns the status red for the other-session case,
            // and later messages would otherwise stay red.
            Info.Foreground=new SolidColorBrush(Color.FromArgb(255,0,0,0));
            Info.Text=text;
        }
        
        public ProgressBar GetProgress()
        {
            return Progress;
        }

        /// <summary>
        /// Wired as the break action of the update wait dialog; it only sets the shared Downloader
        /// flag, and nothing here waits for the download to stop.
        /// </summary>
        public void BreakInstall(object sender, RoutedEventArgs e)
        {
            Downloader.breakDownload = true;
        }


        /// <summary>
        /// Latched to true on the first check and never reset.
        /// </summary>
        bool checkOnlyOne = false;
        
        private async void CheckForNewVersion()
        {
            if (checkOnlyOne) return;
            // Set before the first await, so a second call made while the request is pending also
            // returns at once.
            checkOnlyOne = true;
            try
            {
                HttpClient httpClient = null;
                Helpers.CreateHttpClient(ref httpClient, true);

                String url = "https://www.publisher.example/media/pridaZa-version.txt";

                HttpResponseMessage response = await httpClient.GetAsync(new Uri(url));

                response.EnsureSuccessStatusCode();
                String data = await response.Content.ReadAsStringAsync();
                // Responses of five characters or fewer are ignored; trailing newline, space and
                // carriage-return characters are trimmed, so a file ending in a line break still
                // splits into four parts.
                if(data.Length>5)
                {
                    data = data.TrimEnd('\n',' ','\r');
                    string[] verTab = data.Split('.');
                    // Both the remote and the current version must have exactly four dot-separated
                    // parts, or nothing happens.
                    if(verTab.Count()==4)
                    {
                        string curVer = Analitycs.GetAppVersion(false);
                        string[] curVerTab = curVer.Split('.');
                        if (curVerTab.Count() == 4)
                        {
                            bool newerVersion = false;
                            if( int.Parse(verTab[0]) > int.Parse(curVerTab[0]) || 
                                ( int.Parse(verTab[0]) == int.Parse(curVerTab[0]) && 
                                  int.Parse(verTab[1]) > int.Parse(curVerTab[1]) 
                                ) ||
                                    (int.Parse(verTab[0]) == int.Parse(curVerTab[0]) && 
                                     int.Parse(verTab[1]) == int.Parse(curVerTab[1]) && 
                                     int.Parse(verTab[2]) > int.Parse(curVerTab[2])
                                    )
                              ) newerVersion = true;
                            if(newerVersion)
                            {
                                // Nothing is downloaded unless the user answers Yes.
                                if (MessageBox.Show(Local.LK("LoginNewVersionMessage"), Local.LK("LoginNewVersionCaption"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    // The dialog's break button calls BreakInstall, and the
                                    // returned bar is handed to InstallNewVersion so the download
                                    // can show its progress there.
                                    ProgressBar prog = MainWindow.ShowWaitDialog(Local.LK("LoginNewVersionProgress"),true,BreakInstall,Local.LK("LessonsListInstallAllBreakButton"));
                                    try
                                    {
                                        prog.Maximum = 100;
                                        InstallNewVersion newVer = new InstallNewVersion(prog);

                                        String exeName = "pridaZa.exe";

                                        string serverRoot = "https://www.publisher.example/media/";

                                        // A result above zero is treated as a finished download;
                                        // the next lines then look for the file under
                                        // App.appDataFolder with the same name.
                                        int rad = await Downloader.DownloadWithProgress(serverRoot + exeName, exeName, newVer, 80000000, true);
                                        if (rad > 0)
                                        {
                                            string filepath = System.IO.Path.Combine(App.appDataFolder, exeName);
                                            string ppath = System.IO.Path.GetFullPath(filepath);

                                            // The app waits four seconds and shuts down only when
                                            // the new executable was opened; if opening fails, the
                                            // current app keeps running.
                                            if(Helpers.OpenWithDefaultProgram(ppath))
                                            {
                                                await Task.Delay(4000);
                                                App.Current.Shutdown();
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // Runs on success, break and exception alike, so the wait
                                        // dialog never stays on screen.
                                        MainWindow.HideWaitDialog();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }
        }

        #endregion

        #region Login
        
        /// <summary>
        /// Opens the publisher address chosen by the same culture test as the link text in OnShow,
        /// by handing it to Process.Start.
        /// </summary>
        private void PublisherLink_Click(object sender, RoutedEventArgs e)
        {
            String lnk = "http://www.publisher.example";
            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "pl")
            {
                lnk = "http://www.publisher-pl.example";
            }
            Process.Start(lnk);
        }

        /// <summary>
        /// Also invoked with null arguments from the Return key handlers; neither argument is read.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first, so the logged-on flag stays false until LoginUser reaches its end.
            App.isLoggedOn = false;

            // The credentials go into static App fields before the token request, because
            // JWT.ObtainToken takes no arguments and LoginUser later saves these same values to
            // the profile.
            App.userLogin = LoginEdit.Text;
            App.userPassword = PasswordEdit.Password;

            LoginButton.IsEnabled=false;
            ServerButton.IsEnabled = false;
            RegisterButton.IsEnabled = false;
            LoginEdit.IsEnabled=false;
            PasswordEdit.IsEnabled=false;
            RememberMe.IsEnabled = false;

            Info.Foreground=new SolidColorBrush(Color.FromArgb(255,0,0,0));
            Info.Text = Local.LK("LoginPageLoginMessage");
            
            Progress.Visibility = Visibility.Visible;
            Progress.Value = 0;

            try
            {
                // A true result hands over to LoginUser with the controls still disabled;
                // LoginUser restores them.
                if (await JWT.ObtainToken())
                {
                    LoginUser();
                    return;
                }
            }
            catch
            {
                // An exception, unlike a false result, is reported as a broken connection and
                // offers no offline run.
                Info.Text = Local.LK("LoginPageLoginBreakConn");
                Progress.Visibility = Visibility.Collapsed;
                LoginButton.IsEnabled = true;
                ServerButton.IsEnabled = true;
                RegisterButton.IsEnabled = true;
                LoginEdit.IsEnabled = true;
                PasswordEdit.IsEnabled = true;
                RememberMe.IsEnabled = true;
                return;
            }
            // Reached only when ObtainToken returned false.
            Progress.Visibility = Visibility.Collapsed;

            LoginButton.IsEnabled=true;
            ServerButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
            LoginEdit.IsEnabled=true;
            PasswordEdit.IsEnabled=true;
            RememberMe.IsEnabled = true;

            AppPrivateData.appPrivateData.CurrentUserName = LoginEdit.Text;
            

            // Nie udało się połączyć z serwerem. Czy uruchomić aplikację z ostatnim, zapisanym profilem (mogą być problemy z synchronizacja)
            if (UserPrivateData.Restore() && UserPrivateData.UserProfile.Password == PasswordEdit.Password && UserPrivateData.UserProfile.Server == App.currentServerID)
            {
                // An offline run is offered only when a profile can be restored whose password and
                // server ID match the current input; answering Yes disables the controls again and
                // runs LoginUser without a token.
                if (MessageBox.Show(Local.LK("LoginPageRunOfflineMessage"), "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    LoginButton.IsEnabled = false;
                    ServerButton.IsEnabled = false;
                    RegisterButton.IsEnabled = false;
                    LoginEdit.IsEnabled = false;
                    PasswordEdit.IsEnabled = false;
                    RememberMe.IsEnabled = false;
                    LoginUser();
                }
                else
                {
                    Info.Text = Local.LK("LoginPageConnError");
                }
            }
            else
            {
                // Shown whenever no matching saved profile exists.
                Info.Text = Local.LK("LoginPageLoginInvalidPass");
            }
       }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // The registration page is built from currentServerAddress, which UpdateServerInfo
            // lowercases and moves to https.
            String sSrtAddr= App.currentServerAddress + "/user/custom_register/";
            Process.Start(sSrtAddr);
        }

        private void ServerButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeServer changeServer = new ChangeServer();
            
            // ShowDialog blocks until the window closes; a null selServer means no choice was made
            // and the current server stays.
            changeServer.ShowDialog();

            if (changeServer.selServer != null)
            {
                UpdateServerInfo(changeServer.selServer);
            }
        }
        private void UpdateServerInfo(ServerInfo sel)
        {
            if (sel == null) return;
            // new Uri throws on a malformed or relative serverAddress, and it does so before any
            // App field has been changed.
            Uri serverUri = new Uri(sel.serverAddress);

            App.currentServerApi = sel.serverURL;               // adres sluzacy do komunikacji
            App.currentServerName = serverUri.Host;
            App.currentServerID = sel.serverID;
            App.currentServerGraphics = sel.serverGraphics;
            App.currentServerAddress = sel.serverAddress.ToLower().Replace("http:", "https:");  // strona do wyswietlenia np. w przegladarce

            ServerName.Text = App.currentServerName;
            try
            {
                // The main page may not exist yet, so a failure to set its title is ignored.
                MainWindow.m_MainPage.Title = App.userLogin + " [" + App.currentServerName + "]";
            }
            catch { }
            // Refreshes the labels and starts the logo download for the newly set server ID.
            UpdateServerName();
        }
        
        private void LoginEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Return starts the same login as the button and marks the key handled.
            if (e.Key == Key.Return)
            {
                LoginButton_Click(null, null);
                e.Handled=true;
            }
        }
        private void PasswordEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LoginButton_Click(null, null);
                e.Handled = true;
            }
        }


        /// <summary>
        /// With no server name set, only the logo is refreshed and the labels keep their previous
        /// text.
        /// </summary>
        public async void UpdateServerName()
        {
            if (App.currentServerName != null)
            {
                ServerName.Text = App.currentServerName;

                InfoText.Text = Local.LK("LoginPageInfoText") + " " + App.currentServerName;
             }
            

            // SetLogo runs only after the download is awaited, so a freshly unpacked image is
            // picked up; if the download fails, an earlier unpacked logo or the packaged asset is
            // shown instead.
            await LoadLogo(App.currentServerGraphics, App.currentServerID);

            SetLogo();
        }

        /// <summary>
        /// Downloads server + "win/" + the zip name, so server must end with a slash. The archive
        /// is unpacked into a folder named after the server ID and then deleted. Every failure is
        /// swallowed, leaving any previously unpacked logo in place.
        /// </summary>
        public static async Task LoadLogo(String server,String id)
        {
            String logoZip = "windowsstore.zip";
            String logoFolderName = id + "_logo";
            try
            {
                string logourl = server + "win/" + logoZip;
                if (await Downloader.DownloadWithProgress(logourl, logoZip) > 0)
                {
                    string zipFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(App.appDataFolder, logoZip));

                    string logoFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(App.appDataFolder, logoFolderName));
                    // CreateDirectory does nothing when the folder already exists, so the files
                    // are extracted over an earlier logo.
                    Directory.CreateDirectory(logoFolder);
                    await ZipHelper.UnZipFile(zipFile, logoFolder, null, null, null, null);
                    // The zip is deleted only after a successful unpack; if unpacking throws, it
                    // stays on disk.
                    File.Delete(zipFile);
                }
            }
            catch
            {
            }
        }

        private void SetLogo()
        {
            try
            {
                // This folder name has to match the id + "_logo" name that LoadLogo unpacks into.
                String logoFolderName = App.currentServerID + "_logo";

                BitmapImage logo = new BitmapImage();
                // Falls back to the packaged asset when this server has no logo folder; a folder
                // without logo350x170.png makes File.OpenRead throw, and the image is then left
                // unchanged.
                if (ZipHelper.FolderExists(App.appDataFolder, logoFolderName))
                {
                    string pth = System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(App.appDataFolder, logoFolderName)), "logo350x170.png");
                    logo.BeginInit();
                    // Read whole at EndInit, so the file is closed and a later logo download can
                    // replace it.
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    using (FileStream stream = File.OpenRead(pth))
                    {
                        logo.StreamSource = stream;
                        logo.EndInit();
                    }
                }
                else
                {
                    logo.BeginInit();
                    logo.UriSource = new Uri("pack://application:,,,/Assets/logo620x300.png");
                    logo.EndInit();
                }
                mImage.Source = logo;
            }
            catch { }
        }

        /// <summary>
        /// The order of steps matters: the session check must pass before anything is saved, and
        /// assignments and courses are loaded before the deep link is resolved, because its lookups
        /// search them.
        /// </summary>
        private async void LoginUser()
        {
            #region logowanie

            Log.Write("Login User.");
            try
            {
                MainWindow.m_MainPage.Title = App.userLogin + " [" + App.currentServerName + "]";
            }
            catch { }

            // Pobranie danych o userze
            await JWT.GetUserData();

            // Sprawdzenie czy uzytkownik nie jest zalogowany przez inna sesje.
            if (await JWT.CheckAndCloseOtherSessions())
            {
                // A true result means another session holds the account; nothing is saved or
                // loaded, and the controls are freed for a new attempt.
                Info.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
                Info.Text = "Zalogowany w innym urządzeniu.";

                Progress.Visibility = Visibility.Collapsed;
                LoginButton.IsEnabled = true;
                ServerButton.IsEnabled = true;
                RegisterButton.IsEnabled = true;
                LoginEdit.IsEnabled = true;
                PasswordEdit.IsEnabled = true;
                RememberMe.IsEnabled = true;

                return;
            }

            MainWindow.UpdateToolbar();



            DateTime logintime = DateTime.Now;
            String logText = "LoginUser: " + App.currentServerName + " ";


            // Name, password and server are written on every login that gets this far, whatever
            // RememberMe says; the flag only decides whether OnShow fills the fields again later.
            UserPrivateData.UserProfile.Name = App.userLogin;
            UserPrivateData.UserProfile.Password = App.userPassword;
            UserPrivateData.UserProfile.Server = App.currentServerID;
            UserPrivateData.UserProfile.RememberMe =(bool) RememberMe.IsChecked;
            UserPrivateData.Save();


            DateTime mt = DateTime.Now;
            Info.Text = Local.LK("LoginPageGetAssignmentsMessage");
            // Each loader reports progress through this page and returns text that is appended to
            // the analytics line.
            logText += await Assignments.assignments.LoadAssWithProgress(this);

            // N2 gives two decimals, so 3.456 seconds is logged as -t2=3.46s.; the decimal
            // separator follows the current culture.
            logText += "-t2="+(DateTime.Now-mt).TotalSeconds.ToString("N2")+"s.";

            mt = DateTime.Now;
            Info.Text = Local.LK("LoginPageGetLessonsMessage");
            logText +=await Courses.courses.LoadCoursesWithProgress(this, false);

            logText += "-t1="+(DateTime.Now - mt).TotalSeconds.ToString("N2") + "s.";

            Info.Text = Local.LK("LoginPageCheckForNewerPlayer");
            
            // Sprawdzenie odtwarzacza do zajec.
            App.pridaZaVersion = pridaZaVersion.undefined;
            // The two tests run in this order, so an address match overrides a name match; when
            // neither matches, the value stays undefined.
            if (App.currentServerName.ToLower().IndexOf("talent-server.example") >= 0) App.pridaZaVersion = pridaZaVersion.mTalent;
            if (App.currentServerAddress.ToLower().IndexOf("lessons-rs.example") >= 0) App.pridaZaVersion = pridaZaVersion.eucionica;

            mt = DateTime.Now;
            logText +=await PlayerChecker.CheckPlayer(App.currentServerApi, this);
            // IndexOf > 0 needs the error text to appear after the first character of logText,
            // which always starts with "LoginUser: ".
            if (logText.IndexOf(PlayerChecker.installErrorMsg) > 0)
                logText +=await PlayerChecker.CheckPlayer("https://curriculum-server.example/api/", this);  // ponowna proba z serwera zapasowego, np. gdy wylaczony serwer glowny
            logText += "-t3=" + (DateTime.Now - mt).TotalSeconds.ToString("N2") + "s.";
            mt = DateTime.Now;
            
            #endregion

            // Set only after all loading, so the deep-link and app bar code below runs in a
            // logged-on state.
            App.isLoggedOn = true;

            if (MainWindow.deepLinkActivation)
            {
                // Obsluga przekazania parametrow (aktywacja odtwarzanho itemu)
                try
                {
                    // Double slashes are collapsed first. For a path such as /play-lesson/x/42/3
                    // the parts are empty, play-lesson, x, 42 and 3: parts[1] selects the action
                    // and the later parts give the IDs and the page. An index that is out of range
                    // is caught below.
                    String[] parts = MainWindow.deepLinkPath.Replace("//", "/").Split('/');

                    ItemInfo item=null;
                    // Stays -1 when no page is given or the page text does not parse.
                    int page = -1;
                    switch (parts[1])
                    {
                        case "course":
                        case "lesson":
                            // Looks up by resource ID first, then by plain ID.
                            item = Courses.GetItemByResourceID(parts[2]);
                            if(item==null)  item = Courses.GetItemByID(parts[2]);
                            break;
                        case "play-lesson":
                            item = Courses.GetItemByResourceID(parts[3]);
                            if (item == null) item = Courses.GetItemByID(parts[3]);
                            try
                            {
                                if (parts.Count() > 4)  page = int.Parse(parts[4]);
                            }
                            catch { }
                            break;
                        case "play-assignment":
                        case "assignment":
                            item = Assignments.GetItemByID(parts[2]);
                            try
                            {
                                if (parts.Count() > 2) page = int.Parse(parts[3]);
                            }
                            catch { }
                            // Falls back to a lookup by lesson ID when no assignment has this ID.
                            if (item == null) item = Assignments.GetItemByLessonID(parts[2],false);

                            break;
                    }

                    if (item != null)
                    {
                        // Book, lesson, chapter and Ralsavia-lesson items share the table of
                        // contents history entry; a chapter ends in the default branch and just
                        // opens the table of contents.
                        if (item.type == (int)pridaZaNodeType.pridaZaBook ||
                            item.type == (int)pridaZaNodeType.pridaZaLesson ||
                            item.type == (int)pridaZaNodeType.pridaZaChapter ||
                            item.type == (int)pridaZaNodeType.pridaZaRalsaviaLesson)
                        {
                            // The history entry is added before navigating, so going back lands on
                            // the table of contents.
                            MainWindow.m_MainPage.history.Add(Lesson.TableOfContents.m_TableOfContents);
                            switch (parts[1])
                            {
                                case "course":
                                case "lesson":
                                    switch (item.type)
                                    {
                                        case (int)pridaZaNodeType.pridaZaBook:
                                            Lesson.TableOfContents.m_TableOfContents.SetPage(item);
                                            break;
                                        case (int)pridaZaNodeType.pridaZaType:
                                        case (int)pridaZaNodeType.pridaZaProject:
                                            Lesson.LessonsList.SetPage(item);
                                            break;
                                        case (int)pridaZaNodeType.pridaZaLesson:
                                        case (int)pridaZaNodeType.pridaZaRalsaviaLesson:
                                            // An empty indexUrl marks a lesson that is not
                                            // installed yet; it is installed with progress on this
                                            // page before it is opened.
                                            if (item.indexUrl.Length == 0)
                                            {
                                                await Courses.courses.InstallLessonWithProgress(item, this);
                                            }
                                            Lesson.LessonsList.SetPage(item);
                                            break;
                                        default:
                                            await MainWindow.SetPage(Lesson.TableOfContents.m_TableOfContents);
                                            break;
                                    }
                                    break;
                                case "play-lesson":
                                    if (item.indexUrl.Length == 0)
                                    {
                                        await Courses.courses.InstallLessonWithProgress(item, this);
                                    }
                                    Lesson.LessonDetails.Run(item,page);
                                    break;
                            }
                        }
                        else
                        {
                            if(item.type == (int)pridaZaNodeType.pridaZaAssignment)
                            {
                                // Assignments add the assignments list to history, then either
                                // show the item or, for play-assignment, install it if needed and
                                // run it at the requested page.
                                MainWindow.m_MainPage.history.Add(Assignment.AssignmentsList.m_AssignmentsList);
                                switch (parts[1])
                                {
                                    case "assignment":
                                        Assignment.AssignmentsList.SetPage(item);
                                        break;
                                    case "play-assignment":
                                        if (item.indexUrl.Length == 0)
                                        {
                                            await Courses.courses.InstallLessonWithProgress(item, this);
                                        }
                                        Assignment.AssignmentDetails.Run(item, page);
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // When no item is found, assignment links open the assignments list and
                        // every other link opens the table of contents.
                        switch (parts[1])
                        {
                            case "assignment":
                            case "play-assignment":
                                await MainWindow.SetPage(Assignment.AssignmentsList.m_AssignmentsList);
                                break;
                            default:
                                await MainWindow.SetPage(Lesson.TableOfContents.m_TableOfContents);
                                break;
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any exception while parsing the path or looking up the item lands on the
                    // table of contents.
                    await MainWindow.SetPage(Lesson.TableOfContents.m_TableOfContents);
                }
            }
            else
            {
                await MainWindow.SetPage(Lesson.TableOfContents.m_TableOfContents);
            }

            // The app bar buttons are enabled on every login that reaches this point, with or
            // without a deep link.
            MainWindow.m_MainPage.AppBarAssignmentsEnable(true);
            MainWindow.m_MainPage.AppBarBackEnable(true);
            MainWindow.m_MainPage.AppBarCoursesEnable(true);
            MainWindow.m_MainPage.AppBarFindEnable(true);
            MainWindow.m_MainPage.AppBarLoginEnable(true);
            MainWindow.m_MainPage.AppBarSynchrEnable(true);
            
            Info.Text="";

            Progress.Visibility = Visibility.Collapsed;
            LoginButton.IsEnabled=true;
            ServerButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
            LoginEdit.IsEnabled=true;
            PasswordEdit.IsEnabled=true;
            RememberMe.IsEnabled = true;

            logText += "-t4=" + (DateTime.Now - mt).TotalSeconds.ToString("N2") + "s.";

            // The total is measured from logintime, which is taken after the user-data request and
            // the session check, so those requests and the token request are not counted.
            Analitycs.PostAnalitycs("login", logText + ". TotalLoginTime:" + (DateTime.Now - logintime).TotalSeconds.ToString("N2") + "s.");
        }
        #endregion

        #region msg box pomocy przy logowaniu się bez konta szkolnego


        /// <summary>
        /// Both help variants share one dialog; this one hides the extra without-account panel and
        /// formats App.AppName into the text.
        /// </summary>
        private void WithENT_Click(object sender, RoutedEventArgs e)
        {
            PopupDialogHead.Text = Local.LK("LoginPrinonoInfoWithPopupHeader");
            PopupDialogText.Text = string.Format(Local.LK("LoginPrinonoInfoWithPopupText"),App.AppName);
            PopupWithoutENT.Visibility = Visibility.Collapsed;
            PopupDialogLinkText.Text = Local.LK("LoginMessage") + " " + App.AppName;
            PopupDialogClose.Content = Local.LK("GlobalClose");
            
            PopupDialog.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// Shows the extra panel with its second paragraph; the same link handler serves both
        /// variants and always opens the technical-support address.
        /// </summary>
        private void WithoutENT_Click(object sender, RoutedEventArgs e)
        {
            PopupDialogHead.Text = Local.LK("LoginPrinonoInfoWithPopupHeader");
            PopupDialogText.Text = Local.LK("LoginPrinonoInfoWithoutPopupText");
            PopupDialogText1.Text = Local.LK("LoginPrinonoInfoWithoutPopupText1");
            PopupWithoutENT.Visibility = Visibility.Visible;
            PopupDialogLinkText.Text = Local.LK("LoginPrinonoInfoWithoutPopupLink");
            PopupDialogClose.Content = Local.LK("GlobalClose");
            PopupDialog.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only hides the dialog; OnShow also hides it on the next display.
        /// </summary>
        private void PopupDialogClose_Click(object sender, RoutedEventArgs e)
        {
            PopupDialog.Visibility=Visibility.Collapsed;
        }

        private void PopupDialogLink_Click(object sender, RoutedEventArgs e)
        {
            String lnk = "https://edu.platform.example/public/technical-support";
            Process.Start(lnk);
        }

        #endregion

    }
}
