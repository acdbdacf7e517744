/*
 * Hosts the application's single main window: the page frame, a side toolbar, a download indicator
 * and a modal wait overlay, all reached by other code through the static m_MainPage. Pages are
 * AppPageContent objects; SetPage closes the current one, shows the new one and pushes it on
 * history, and Back unwinds that history. Toolbar state follows App.isLoggedOn through
 * UpdateToolbar, while BrowserToolbarVisible changes which buttons show when the lesson browser is
 * open. Startup goes either through DeepLinkActivation, when the app was launched with a URI, or
 * through SetStartPage. Closing is delayed until the current page has closed and pending installs
 * finish or time out.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace garteBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Single instance, set first in the constructor so that the static helpers it calls
        /// (UpdateToolbar, SetPage) can already reach the window.
        /// </summary>
        public static MainWindow m_MainPage=null;
        

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Page now shown in MainContent; null until the first SetPage, which is how SetPage and
        /// Window_Closing detect the very first page.
        /// </summary>
        public AppPageContent currentPage=null;
        /// <summary>
        /// Every page passed to SetPage, oldest first, including repeats; Back reads and trims it
        /// from the end.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<AppPageContent> history=new System.Collections.ObjectModel.ObservableCollection<AppPageContent>();

        /// <summary>
        /// Read only in Window_Closing, which waits while it is above zero.
        /// </summary>
        public static int installInProgressCounter = 0;
        public static bool deepLinkActivation = false;
        public static string deepLinkPath = null;
        /// <summary>
        /// Running count of active downloads, changed only on the UI thread by DownloadProgress and
        /// kept at zero or above.
        /// </summary>
        public static int downloadCounter = 0;

        int columns = 2;

        public MainWindow()
        {
            m_MainPage = this;           

            InitializeComponent();

            m_MainPage.Title = App.AppName;

            try
            {
                // A failure here is swallowed so that the window still opens.
                ServersList.InitializeApp();
            }
            catch(Exception)
            {

            }

            SetTexts();

            this.DataContext = this;


            // Buttons start disabled, and UpdateToolbar below then re-enables them according to
            // the login state.
            AppBarBack.IsEnabled = false;
            AppBarCoursesEnable(false);
            AppBarAssignmentsEnable(false);
            AppBarFindEnable(false);
            AppBarLoginEnable(true);
            AppBarSynchrEnable(false);
            AppBarNormalViewEnable(false);
            AppBarDoubleView1Enable(false);
            AppBarDoubleView2Enable(false);

            WaitDialogProgress.Foreground = new SolidColorBrush(ItemInfo.progressColor);
            WaitDialogProgress.Background = new SolidColorBrush(ItemInfo.progressBackground);
            WaitDialogProgress.BorderBrush = new SolidColorBrush(ItemInfo.progressBackground);

            UpdateToolbar();


            // A launch URI takes priority over the normal start page choice.
            if (App.appStartArgs != null) DeepLinkActivation(App.appStartArgs);
            else SetStartPage();
        }


        /// <summary>
        /// Handles a launch URI by selecting the matching server, remembering the path and trying a
        /// token login, and then always opens the login page. Any failure along the way is
        /// swallowed, so a bad link still ends on the login page for the server that was selected
        /// before.
        /// </summary>
        public async void DeepLinkActivation(Uri par)
        {
            try
            {
                String query;
                // The query is URL-decoded only when it contains an encoded equals sign after its
                // first character; for example, "?token%3Dabc" becomes "?token=abc" and can then
                // be found below.
                if (par.Query.ToLower().IndexOf("%3d") > 0) query = System.Net.WebUtility.UrlDecode(par.Query);
                else query = par.Query;

                String host = par.Host;
                // Only a server already on the list is switched to; a link to any other host ends
                // here and the login page opens for the current server.
                ServerInfo server = ServersList.servers.FirstOrDefault(s => Uri.TryCreate(s.serverAddress, UriKind.Absolute, out Uri u) && u.Host == host);
                if (server == null) throw new UriFormatException("Unknown server: " + host);
                Login.ServerSelect_Prinono.SetServer(server);

                // Stored as-is for other code to read; nothing in this class uses it.
                deepLinkPath = par.AbsolutePath;

                if (query != null)
                {
                    int offset = query.IndexOf("token=");
                    if (offset >= 0)
                    {
                        // Takes everything after "token=" up to the next '&', so
                        // "?token=abc&lang=en" yields "abc".
                        string token = query.Substring(offset + 6).Split('&')[0];
                        if (await JWT.LoginByToken(token))
                        {
                            // Both flags are set only when the token login succeeds; otherwise the
                            // login page opens normally.
                            deepLinkActivation = true;
                            Login.Login.m_Login.startFromDeeplink = true;
                        }

                    }
                }
            }
            catch
            {

            }

            // Runs after the login attempt whether or not it succeeded, before the toolbar is
            // refreshed and the login page shown.
            UserPrivateData.Restore();

            UpdateToolbar();

            SetPage(Login.Login.m_Login);
        }


        /// <summary>
        /// Shows the first-start page only when no user is stored (the name is "Unknown") and more
        /// than one server is marked preferred; every other case goes to the login page.
        /// </summary>
        void SetStartPage()
        {
            if (AppPrivateData.appPrivateData.CurrentUserName == "Unknown")
            {
                int preferredServers = 0;

                for (int i = 0; i < ServersList.servers.Count; i++)
                {
                    if (ServersList.servers[i].isPrefered)
                    {
                        preferredServers++;
                    }
                }

                if (preferredServers > 1) SetPage(Login.FirstStart.m_FirstStart);
                else SetPage(Login.Login.m_Login);
            }
            else
            {
                SetPage(Login.Login.m_Login);
            }
        }

        /// <summary>
        /// Callers pass +1 or -1 from any thread; the update is posted to the dispatcher so the
        /// counter and controls are only touched on the UI thread. The bar shows the share of
        /// Courses.maxDownloadThread in use: with 2 active of a maximum of 4 it shows 50. The block
        /// is dimmed to 0.1 when idle and 0.7 while active.
        /// </summary>
        public static void DownloadProgress(int value)
        {
            m_MainPage.Dispatcher.InvokeAsync(async () =>
            {
                downloadCounter += value;
                if (downloadCounter < 0) downloadCounter = 0;
                m_MainPage.DownloadStatusBlock.Opacity = downloadCounter > 0 ? 0.7 : 0.1;
                m_MainPage.DownloadStatusProgress.Value = (double)downloadCounter / Courses.maxDownloadThread * 100;
                await Task.Delay(2);
            });
        }

        /// <summary>
        /// Sets every toolbar caption from the localisation table; call it again after the language
        /// changes.
        /// </summary>
        public void SetTexts()
        {
            BackText.Text = Local.LK("AppBarBack");
            AppBarCoursesText.Text = Local.LK("AppBarCourses");
            AppBarAssignmentsText.Text = Local.LK("AppBarAss");
            AppBarLoginText.Text = Local.LK("AppBarLogin");
            AppBarFindText.Text = Local.LK("AppBarFind");
            AppBarSynchrText.Text = Local.LK("AppBarSynchr");
            AppBarNormalViewText.Text = Local.LK("AppBookMode1");
            AppBarDoubleView1Text.Text = Local.LK("AppBookMode2");
            AppBarDoubleView2Text.Text = Local.LK("AppBookMode3");
            AppBarSettingsText.Text = Local.LK("SettingsHeader");
            AppBarHelpText.Text = Local.LK("HelpHeader");
            AppBarContactText.Text = Local.LK("ContactHeader");
            AppBarAboutText.Text = Local.LK("AboutHeader");
            AppBarMyToolsText.Text = Local.LK("AppBarMyTools");
            AppBarMessengerText.Text = Local.LK("AppBarMessenger");
        }

        /// <summary>
        /// Read through the binding set up by DataContext = this; its change is announced by
        /// MainGrid_SizeChanged.
        /// </summary>
        public int ItemsPanelColumns
        {
            get
            {
                return columns;
            }
        }


        public static bool toolbarVisible = true;
        public static bool isHorizontal = true;
        public static double width = 0;
        public static double height = 0;
        
        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The horizontal toolbar's width is taken off, so pages receive only the area left for
            // content.
            width = e.NewSize.Width - HorizontalToolbar.ActualWidth;
            height = e.NewSize.Height;

            // For example, a width of 1000 and a Courses.panelWidth of 200 give (1000 - 20) / 240
            // = 4.08, which becomes 4 columns.
            columns = (int)((width - 20) / (Courses.panelWidth + 40));

            if(PropertyChanged!=null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ItemsPanelColumns"));
            }

            UpdatePageSize();
        }

        /// <summary>
        /// OnClose on the old page is awaited before its content is replaced, so it can finish
        /// saving first. The new page is then shown, added to history and given the current size.
        /// The browser toolbar is used only for the lesson browser, and only when the smaller
        /// window side is over 500 or the version is pridaZaVersion.mTalent.
        /// </summary>
        public static async Task SetPage(AppPageContent content)
        {
            if (m_MainPage.currentPage != null)
            {
                await m_MainPage.currentPage.OnClose(false);
                m_MainPage.AppBarBackEnable(true);
            }
            else
            {
                m_MainPage.AppBarBackEnable(false);                
            }

            m_MainPage.currentPage = content;

            m_MainPage.MainContent.Content = m_MainPage.currentPage.GetPage().Content;
            m_MainPage.history.Add(content);
            m_MainPage.currentPage.OnShow();
            m_MainPage.UpdatePageSize();

            m_MainPage.AppBarBack.IsEnabled = true;

            m_MainPage.BrowserToolbarVisible((content== Lesson.Browser.m_Browser) && ((Math.Min(width, height) > 500) || App.pridaZaVersion==pridaZaVersion.mTalent));
        }

        
        public void UpdatePageSize()
        {
            if(currentPage!=null) currentPage.OnSizeChanged(width,height, isHorizontal);
        }

        /// <summary>
        /// Disabled buttons stay visible but their text and icon are faded to 0.3; the other
        /// *Enable methods follow the same pattern.
        /// </summary>
        public void AppBarBackEnable(bool enable)
        {
            AppBarBack.IsEnabled = enable;
            BackText.Opacity = enable ? 1 : 0.3;
            BackIcon.Opacity = BackText.Opacity;
        }

        public void AppBarCoursesEnable(bool enable)
        {
            AppBarCourses.IsEnabled = enable;
            AppBarCoursesText.Opacity = enable ? 1 : 0.3;
            AppBarCoursesIcon.Opacity = AppBarCoursesText.Opacity;
        }

        public void AppBarAssignmentsEnable(bool enable)
        {
            AppBarAssignments.IsEnabled = enable;
            AppBarAssignmentsText.Opacity = enable ? 1 : 0.3;
            AppBarAssignmentsIcon.Opacity = AppBarAssignmentsText.Opacity;
        }

        public void AppBarFindEnable(bool enable)
        {
            AppBarFind.IsEnabled = enable;
            AppBarFindText.Opacity = enable ? 1 : 0.3;
            AppBarFindIcon.Opacity = AppBarFindText.Opacity;
        }

        public void AppBarLoginEnable(bool enable)
        {
            AppBarLogin.IsEnabled = enable;
            AppBarLoginText.Opacity = enable ? 1 : 0.3;
            AppBarLoginIcon.Opacity = AppBarLoginText.Opacity;
        }

        public void AppBarSynchrEnable(bool enable)
        {
            AppBarSynchr.IsEnabled = enable;
            AppBarSynchrText.Opacity = enable ? 1 : 0.3;
            AppBarSynchrIcon.Opacity = AppBarSynchrText.Opacity;
        }
        public void AppBarNormalViewEnable(bool enable)
        {
            AppBarNormalView.IsEnabled = enable;
            AppBarNormalViewText.Opacity = enable ? 1 : 0.3;
            AppBarNormalViewIcon.Opacity = AppBarNormalViewText.Opacity;
        }

        public void AppBarDoubleView1Enable(bool enable)
        {
            AppBarDoubleView1.IsEnabled = enable;
            AppBarDoubleView1Text.Opacity = enable ? 1 : 0.3;
            AppBarDoubleView1Icon.Opacity = AppBarDoubleView1Text.Opacity;
        }
        public void AppBarDoubleView2Enable(bool enable)
        {
            AppBarDoubleView2.IsEnabled = enable;
            AppBarDoubleView2Text.Opacity = enable ? 1 : 0.3;
            AppBarDoubleView2Icon.Opacity = AppBarDoubleView2Text.Opacity;
        }

        /// <summary>
        /// Decides both the toolbar size and which buttons apply. For the mTalent version, while
        /// the browser is shown, the toolbar shrinks to zero; otherwise it is 80 wide, or 80 high
        /// when the layout is vertical. The three view-mode buttons appear only with the browser,
        /// and Login and Find are hidden while it is shown.
        /// </summary>
        public void BrowserToolbarVisible(bool visible)
        {            
            if (visible && App.pridaZaVersion == pridaZaVersion.mTalent) toolbarVisible = false;
            else toolbarVisible = true;

            if (isHorizontal)
                HorizontalToolbar.Width = toolbarVisible ? new GridLength(80) : new GridLength(0.0);
            else
                VerticalToolbar.Height = toolbarVisible ? new GridLength(80) : new GridLength(0.0);

            AppBarNormalView.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            AppBarDoubleView1.Visibility = visible? Visibility.Visible : Visibility.Collapsed;
            AppBarDoubleView2.Visibility = visible? Visibility.Visible : Visibility.Collapsed;
            AppBarSynchr.Visibility = Visibility.Visible;
            AppBarLogin.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            AppBarFind.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            
            UpdateToolbar();
        }

        /// <summary>
        /// SetPage adds its target to history again, so both the current entry and the one before
        /// it are removed first. Browser pages are skipped. For example, with [Login, TOC, Browser,
        /// Find], Find and Browser are removed, then TOC is popped because tmp was Browser, and
        /// SetPage(TOC) leaves [Login, TOC]. Exceptions are swallowed.
        /// </summary>
        public async static void Back()
        {
            try
            {
                if (m_MainPage.history.Count > 1)
                {
                    AppPageContent tmp = m_MainPage.history[m_MainPage.history.Count - 2];
                    m_MainPage.history.RemoveAt(m_MainPage.history.Count - 1);

                    m_MainPage.history.RemoveAt(m_MainPage.history.Count - 1);
                  
                    while (tmp == Lesson.Browser.m_Browser)
                    {   
                        tmp = m_MainPage.history[m_MainPage.history.Count - 1];                       
                        m_MainPage.history.RemoveAt(m_MainPage.history.Count - 1);
                    }

                    await SetPage(tmp);
                }
                m_MainPage.AppBarBackEnable(m_MainPage.history.Count > 1);
            }
            catch
            {

            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            Back();
        }

        private void AppBarCourses_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Lesson.TableOfContents.m_TableOfContents);
        }

        private void AppBarAssignments_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Assignment.AssignmentsList.m_AssignmentsList);
        }

        private void AppBarFind_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Find.Find.m_Find);
        }

        private async void AppBarMyTools_Click(object sender, RoutedEventArgs e)
        {
            // The browser is closed before the logged-in external page is opened.
            await Lesson.Browser.m_Browser.CloseBrowser();
            JWT.AutoLog2mCourser(App.currentServerAddress + "/myschool/classes");
        }

        private async void AppBarMessenger_Click(object sender, RoutedEventArgs e)
        {
            await Lesson.Browser.m_Browser.CloseBrowser();
            JWT.AutoLog2mCourser(App.currentServerAddress + "/messenger/received/users");
        }

        private void AppBarLogin_Click(object sender, RoutedEventArgs e)
        {
            SetStartPage();
        }

        private void AppBarNormalView_Click(object sender, RoutedEventArgs e)
        {
            // The view-mode buttons store the chosen mode and reload the browser so the lesson is
            // laid out again in that mode.
            App.currentViewMode = App.VIEW_MODE_NORMAL;
            Lesson.Browser.m_Browser.Reload();
        }

        private void AppBarDoubleView1_Click(object sender, RoutedEventArgs e)
        {
            App.currentViewMode = App.VIEW_MODE_DOUBLE1;
            Lesson.Browser.m_Browser.Reload();
        }

        private void AppBarDoubleView2_Click(object sender, RoutedEventArgs e)
        {
            App.currentViewMode = App.VIEW_MODE_DOUBLE2;
            Lesson.Browser.m_Browser.Reload();
        }

        private void AppBarSynchr_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Sync.Sync.m_Sync);
        }

        private void AppBarContact_Click(object sender, RoutedEventArgs e)
        {
            String url = "https://portal.example/public/contact-us";
            // Opens the page with the system's default handler for the URL.
            System.Diagnostics.Process.Start(url);
        }

        private void AppBarSettings_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Settings.Settings.m_settings);
        }

        private void AppBarHelp_Click(object sender, RoutedEventArgs e)
        {
            SetPage(Help.Help.m_help);
        }

        private void AppBarAbout_Click(object sender, RoutedEventArgs e)
        {
            String url = "https://portal.example/public/about-us";

            System.Diagnostics.Process.Start(url);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Only the left Ctrl and left Shift keys count for this shortcut, which opens the
                // browser's developer tools.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && e.Key == Key.C)
                {
                    Lesson.Browser.m_Browser.ShowDevTools();
                }

                // Every key, including the shortcut above, is also passed to the current page.
                if(m_MainPage.currentPage!=null) m_MainPage.currentPage.OnKeyDown(e.Key);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first close is cancelled so that the asynchronous OnClose(true) can finish. The app
        /// then waits for running installs, checking once a second for at most 100 seconds, and
        /// ends through Shutdown. With no current page the window closes at once.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_MainPage.currentPage != null)
            {
                e.Cancel = true;
                await m_MainPage.currentPage.OnClose(true);

                if (installInProgressCounter > 0)
                {
                    ShowWaitDialog(Local.LK("AppCloseApp"));

                    for (int maxWait=0;maxWait<100 && installInProgressCounter>0;maxWait++)
                    {
                        await Task.Delay(1000);
                    }

                    HideWaitDialog();
                }



                Application.Current.Shutdown();
            }
        }

        RoutedEventHandler waitDialogBreakButton = null;
        /// <summary>
        /// Shows the modal overlay and returns its progress bar so callers can set its value;
        /// progress=false makes the bar indeterminate. The cancel button is shown only when a
        /// handler is given. The previous handler is detached first so handlers never pile up
        /// across calls. A missing buttonStyle falls back to the "mButtonGrey" resource.
        /// </summary>
        public static ProgressBar ShowWaitDialog(string title, bool progress=false, RoutedEventHandler breakButton = null, string buttonTitle = null, string buttonStyle=null)
        {
            m_MainPage.WaitDialogTitle.Text = title;
            m_MainPage.WaitDialogDescription.Text = Local.LK("WaitDialogDescription");
            m_MainPage.WaitDialog.Visibility = Visibility.Visible;

            m_MainPage.WaitDialogProgress.IsIndeterminate = !progress;

            if (m_MainPage.waitDialogBreakButton != null) m_MainPage.WaitDialogCancelButton.Click -= m_MainPage.waitDialogBreakButton;
            m_MainPage.waitDialogBreakButton = breakButton;

            if (breakButton!=null)
            {
                m_MainPage.WaitDialogCancelButton.Content = buttonTitle;
                m_MainPage.WaitDialogCancelButton.Click += breakButton;
            }

            if (buttonStyle != null) m_MainPage.WaitDialogCancelButton.Style = m_MainPage.Resources[buttonStyle] as Style;
            else m_MainPage.WaitDialogCancelButton.Style = m_MainPage.Resources["mButtonGrey"] as Style;

            m_MainPage.WaitDialogCancelButton.Visibility = (breakButton != null) ? Visibility.Visible : Visibility.Collapsed;

            return m_MainPage.WaitDialogProgress;
        }

        public static void HideWaitDialog()
        {
            m_MainPage.WaitDialog.Visibility = Visibility.Hidden;
            // Detaches the handler so that a later click on a hidden or reused button does not run
            // it.
            if(m_MainPage.waitDialogBreakButton!=null) m_MainPage.WaitDialogCancelButton.Click -= m_MainPage.waitDialogBreakButton;
        }

        /// <summary>
        /// Every toolbar button except Login follows App.isLoggedOn; Login keeps whatever state it
        /// had before.
        /// </summary>
        public static void UpdateToolbar()
        {            
            m_MainPage.AppBarBackEnable(App.isLoggedOn);
            m_MainPage.AppBarCoursesEnable(App.isLoggedOn);
            m_MainPage.AppBarAssignmentsEnable(App.isLoggedOn);
            m_MainPage.AppBarFindEnable(App.isLoggedOn);
            m_MainPage.AppBarSynchrEnable(App.isLoggedOn);
            m_MainPage.AppBarNormalViewEnable(App.isLoggedOn);
            m_MainPage.AppBarDoubleView1Enable(App.isLoggedOn);
            m_MainPage.AppBarDoubleView2Enable(App.isLoggedOn);

          

            m_MainPage.AppBarSettings.Visibility = Visibility.Visible;
        }
        
    }
}
