/*
 * A WPF page that downloads courses and then assignments when its button is clicked. It reports
 * progress through the DownloadProcess members and passes itself to both loaders as that object.
 * The click handler checks the network, disables the app bar and its own button, awaits the two
 * loads in turn while timing each, and posts a timing log. It then re-enables every control and
 * shows success or failure depending on whether either collection is still unsynchronized.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.IO.Compression;

namespace garteBex.Sync
{
    public partial class Sync : Page, AppPageContent, DownloadProcess
    {
        public static Sync m_Sync = new Sync();

        public Sync()
        {
            this.InitializeComponent();
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            return;
        }

        public void OnShow()
        {
            // Labels are set on every show, so they use whatever Local.LK returns at that moment.
            SyncTitle.Text = Local.LK("SyncTitle");
            SyncDescr.Text = Local.LK("SyncDescr");
            SyncButton.Content = Helpers.CreateIconButtonContent("appbar.skydrive.download.png", Local.LK("SyncButton"), false, false);
            SyncProgress.Foreground = new SolidColorBrush(ItemInfo.progressColor);
        }

        public async Task OnClose(bool closeApp)
        {
            return;
        }

        public Page GetPage()
        {
            return this;
        }

        public void OnKeyDown(Key key)
        {
            return;
        }

        public void OnInstallEnd(int result)
        {
            return;
        }

        /// <summary>
        /// Part of DownloadProcess; the click handler hands this page to both loaders.
        /// </summary>
        public void SetProgress(int val)
        {
            SyncProgress.Value = val;
        }

        public void SetMessage(string text)
        {
            SyncInfo.Text = text;
        }

        public ProgressBar GetProgress()
        {
            return SyncProgress;
        }

        async private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returning here happens before any control is disabled, so nothing needs
                // restoring.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    MessageBox.Show(Local.LK("SyncNoInternetMsg"), "", MessageBoxButton.OK);
                    return;
                }
                MainWindow.m_MainPage.AppBarBackEnable(false);
                MainWindow.m_MainPage.AppBarCoursesEnable(false);
                MainWindow.m_MainPage.AppBarAssignmentsEnable(false);
                MainWindow.m_MainPage.AppBarFindEnable(false);
                MainWindow.m_MainPage.AppBarLoginEnable(false);
                MainWindow.m_MainPage.AppBarSynchrEnable(false);
                SyncButton.IsEnabled = false;
                SyncProgress.Value = 0;
                SyncProgress.Visibility = Visibility.Visible;
                SyncInfo.Visibility = Visibility.Visible;
                string logText = "Sync: " + App.currentServerName + " ";
                DateTime logintime = DateTime.Now;
                SyncInfo.Text = Local.LK("SyncLessonsMsg");
                DateTime mt = DateTime.Now;
                // Courses finish loading before assignments start, and each loader's returned text
                // is appended to the log.
                logText += await Courses.courses.LoadCoursesWithProgress(this, true);
                // N2 gives two decimals, so a 3.456 second load appends "-t1=3.46s."; the decimal
                // separator follows the current culture.
                logText += "-t1=" + (DateTime.Now - mt).TotalSeconds.ToString("N2") + "s.";
                SyncInfo.Text = Local.LK("SyncAssMsg");
                mt = DateTime.Now;
                logText += await Assignments.assignments.LoadAssWithProgress(this);
                logText += "-t2=" + (DateTime.Now - mt).TotalSeconds.ToString("N2") + "s.";

                // Reached only when both loads finish without throwing; any exception jumps to the
                // empty catch and no log is posted.
                Analitycs.PostAnalitycs("login", logText + ". TotalSyncTime:" + (DateTime.Now - logintime).TotalSeconds.ToString("N2") + "s.", false);
            }
            catch
            {
            }
            // Runs after the try whether or not it threw; SyncInfo stays visible to show the
            // result.
            SyncProgress.Visibility = Visibility.Hidden;
            SyncButton.IsEnabled = true;
            MainWindow.m_MainPage.AppBarAssignmentsEnable(true);
            MainWindow.m_MainPage.AppBarBackEnable(true);
            MainWindow.m_MainPage.AppBarCoursesEnable(true);
            MainWindow.m_MainPage.AppBarFindEnable(true);
            MainWindow.m_MainPage.AppBarLoginEnable(true);
            MainWindow.m_MainPage.AppBarSynchrEnable(true);
            // The outcome is read from the collections' own state, not from whether an exception
            // occurred.
            if (Assignments.assignments.m_assignments.IsUnsynchronized() || Courses.courses.m_courses.IsUnsynchronized())
            {
                string message = "";
                // The network is checked again so the failure text can give a reason; otherwise
                // message is empty and the text ends with a space.
                if (!NetworkInterface.GetIsNetworkAvailable()) message = Local.LK("AppSynchronizeStatusNoInternet");
                SyncInfo.Visibility = Visibility.Visible;
                SyncInfo.Text = Local.LK("SyncResultFail") + " " + message;
            }
            else
            {
                SyncInfo.Text = Local.LK("SyncResultOK");
            }

        }

    }
}
