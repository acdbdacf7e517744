/*
 * Shows one course as a page with its title, owner, validity date, icon and an expanded tree of
 * child items, and can install every lesson and ebook in that tree at once. OnShow fills the page
 * from focusItem, which must be set first. While the course is not downloaded, OnShow hands off to
 * DownloadAndShow, which loads it and calls OnShow again. The recursive counters walk focusItem
 * and all its descendants but count only lessons and ebooks. Button_ClickInstall combines these
 * counters with InstallAll in a one-second polling loop that keeps at most six installs running.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace garteBex.Lesson
{
    public partial class LessonsList_Prinono : Page, AppPageContent
    {
        /// <summary>
        /// Course shown by this page and the root of every recursive count and install walk below.
        /// </summary>
        public ItemInfo focusItem = null;

        /// <summary>
        /// InstallAll starts new installs only while the running count is below this cap.
        /// </summary>
        private const int maxDownloadProcesses = 6;
        /// <summary>
        /// Keeps the install-all polling loop running; BreakInstall clears it.
        /// </summary>
        private bool installInProgress = false;

        public LessonsList_Prinono()
        {
            InitializeComponent();
            DataContext = this;
            TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
        }

        /// <summary>
        /// Skips the load when the course is already downloaded or an earlier load succeeded, and
        /// only hides the progress indicator. Otherwise it awaits LoadCourseItem and re-runs
        /// OnShow. If neither flag is set after the load, OnShow calls back here and the load runs
        /// again.
        /// </summary>
        private async void DownloadAndShow()
        {
            if (focusItem.isDownloaded || focusItem.downloadSuccess)
            {
                DownloadProgress.Visibility = Visibility.Collapsed;
                return;
            }
            focusItem.downloadInProgress = false;
            await Courses.LoadCourseItem(focusItem, false, true);
            OnShow();
        }

        public async void OnShow()
        {
            try
            {
                installButton.Style = Resources["mButtonRed"] as Style;
                Owner.Text = focusItem.owner;
                // MinValue marks a course with no validity date; any other date is shown in the
                // current culture's short date pattern.
                if (focusItem.validity != DateTime.MinValue)
                {
                    Validity.Text = Local.LK("LessonValidity") + ": " + focusItem.validity.ToString("d", DateTimeFormatInfo.CurrentInfo);
                    Validity.Visibility = Visibility.Visible;
                }
                else
                {
                    Validity.Visibility = Visibility.Collapsed;
                }
                // Counted before GetTotalInstallSize below clears installError, so items that
                // failed earlier are not counted yet.
                installButton.IsEnabled = GetToInstallCount() > 0;
                ContentTitle.Text = Local.LK("CoursesTitle");
                CourseTitle.Text = focusItem.Name;

                double totalsize = 0;
                int itemsCount = 0;
                // Besides summing sizes, this clears installError on every lesson and ebook, so
                // failed items become pending again.
                GetTotalInstallSize(focusItem, ref totalsize, ref itemsCount);
                // A zero total, for example when nothing is pending or no size parsed, leaves the
                // label without a size.
                string size = totalsize > 0 ? Helpers.FormatFileSize(totalsize) : "";
                installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonInstall") + " " + size);

                if (focusItem.icon.Length > 0 && mImage.Source == null)
                {
                    BitmapImage bi = Helpers.GetIcon(focusItem.icon, "default_course_icon.png");
                    mImage.Source = bi;
                }

                // The expanded tree is built only on the first show of a course with children;
                // later calls only refresh the progress shown in it.
                if (ExpandedCS.Children.Count == 0 && focusItem.m_childItems.Count > 0)
                {
                    int pages = 0;
                    ExpandedCS.Children.Add(Courses.BuildCSExpandedView(focusItem, this, new RoutedEventHandler(Item_Click), ref pages));
                }
                else
                {
                    Courses.UpdateProgresses(focusItem);
                }

                if (!focusItem.isDownloaded)
                {
                    DownloadProgress.Visibility = Visibility.Visible;
                    DownloadAndShow();
                }
                else
                {
                    DownloadProgress.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        public async Task OnClose(bool closeApp)
        {
        }
        public Page GetPage() { return this; }

        public void OnKeyDown(Key key)
        {
        }

        /// <summary>
        /// Link items open through OpenLink. Any other item is marked dirty and opened in its
        /// details page. Exceptions thrown while opening are ignored.
        /// </summary>
        private void Item_Click(object sender, RoutedEventArgs e)
        {
            var sd = sender as Button;
            ItemInfo item = (ItemInfo)sd.DataContext;
            try
            {
                if (item != null)
                {
                    if (item.type == ItemType.link)
                    {
                        OpenLink(item.url);
                    }
                    else
                    {
                        item.isDirty = true;
                        SetPage(item);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the LessonDetails view on first use and stores it on the item, so later visits
        /// reuse the same page instance.
        /// </summary>
        public static void SetPage(ItemInfo item)
        {
            if (item.view == null)
            {
                LessonDetails ld = new LessonDetails();
                ld.focusItem = item;
                item.view = ld;
            }
            MainWindow.SetPage(item.view);
        }

        /// <summary>
        /// Falls back to the packaged default course icon when the course icon fails to load.
        /// </summary>
        private void mImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/Assets/default_course_icon.png");
            bi.EndInit();
            mImage.Source = bi;
        }

        /// <summary>
        /// A lesson or ebook is pending when it is not installing, has no indexUrl and has no
        /// install error. Other item types are only descended into.
        /// </summary>
        private void m_GetToInstallCount(ItemInfo item, ref int count)
        {
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    if (!item.installInProgress && item.indexUrl.Length == 0 && !item.installError) count++;
                    break;
            }
            foreach (ItemInfo i in item.m_childItems)
            {
                m_GetToInstallCount(i, ref count);
            }
        }
        public int GetToInstallCount()
        {
            int count = 0;
            m_GetToInstallCount(focusItem, ref count);
            return count;
        }
        private void m_GetInstallInProgressCount(ItemInfo item, ref int count)
        {
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    if (item.installInProgress) count++;
                    break;
            }
            foreach (ItemInfo i in item.m_childItems)
            {
                m_GetInstallInProgressCount(i, ref count);
            }
        }
        public int GetInstallInProgressCount()
        {
            int count = 0;
            m_GetInstallInProgressCount(focusItem, ref count);
            return count;
        }

        /// <summary>
        /// Counts every lesson and ebook regardless of state; this becomes the progress bar's
        /// maximum.
        /// </summary>
        private void m_GetTotalItemsCount(ItemInfo item, ref int count)
        {
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    count++;
                    break;
            }
            foreach (ItemInfo i in item.m_childItems)
            {
                m_GetTotalItemsCount(i, ref count);
            }
        }
        public int GetTotalItemsCount()
        {
            int count = 0;
            m_GetTotalItemsCount(focusItem, ref count);
            return count;
        }

        /// <summary>
        /// Sums the sizes of lessons and ebooks that are neither installing nor have an indexUrl,
        /// and clears installError on all of them. Sizes are parsed with the invariant culture, so
        /// "2048.5" adds 2048.5. An unparsable size adds nothing, but the item is still counted in
        /// itemsCount.
        /// </summary>
        private void GetTotalInstallSize(ItemInfo item, ref double size, ref int itemsCount)
        {
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    item.installError = false;
                    if (!item.installInProgress && item.indexUrl.Length == 0)
                    {
                        try
                        {
                            size += double.Parse(item.size, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                        }
                        itemsCount++;
                    }
                    break;
            }
            foreach (ItemInfo i in item.m_childItems)
            {
                GetTotalInstallSize(i, ref size, ref itemsCount);
            }
        }

        /// <summary>
        /// Starts installs depth first until the counter reaches maxDownloadProcesses. The counter
        /// begins at the number of installs already running, so with 4 running at most 2 start in
        /// one pass. Each started item reports its progress to its LessonDetails view, which is
        /// created if missing.
        /// </summary>
        private void InstallAll(ItemInfo item, ref int downloadProcessesCount)
        {
            if (downloadProcessesCount >= maxDownloadProcesses) return;
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    if (!item.installInProgress && item.indexUrl.Length == 0 && !item.installError)
                    {
                        if (item.view == null)
                        {
                            LessonDetails ld = new LessonDetails();
                            ld.focusItem = item;
                            item.view = ld;
                        }

                        if (downloadProcessesCount < maxDownloadProcesses)
                        {
                            downloadProcessesCount++;
                            Courses.courses.InstallLessonWithProgress(item, item.view as LessonDetails);
                        }
                        else return;
                    }
                    break;
            }
            foreach (ItemInfo i in item.m_childItems)
            {
                InstallAll(i, ref downloadProcessesCount);
            }
        }

        /// <summary>
        /// Confirms with the total pending size and checks internet access. It then shows a wait
        /// dialog whose break button calls BreakInstall, and starts a first batch of installs. Any
        /// exception ends the method silently.
        /// </summary>
        private async void Button_ClickInstall(object sender, RoutedEventArgs e)
        {
            try
            {
                double totalsize = 0;
                int itemsCount = 0;
                GetTotalInstallSize(focusItem, ref totalsize, ref itemsCount);
                MessageBoxResult result = MessageBox.Show(Local.LK("LessonsListInstallAllSize") + " " + Helpers.FormatFileSize(totalsize) + "\n" + Local.LK("LessonsListInstallAllQuestion"), Local.LK("LessonsListInstallAllTitle"), MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes) return;
                if (!await Downloader.IsInternet())
                {
                    MessageBox.Show(Local.LK("LessonInstallInternetConnection"), Local.LK("LessonsListInstallAllTitle"), MessageBoxButton.OK);
                    return;
                }
                installButton.IsEnabled = false;
                ProgressBar prog = MainWindow.ShowWaitDialog(string.Format(Local.LK("LessonsListInstallAllWaitText"), App.AppName), true, new RoutedEventHandler(BreakInstall), Local.LK("LessonsListInstallAllBreakButton"), "mButtonDarkBlue");
                prog.Background = new SolidColorBrush(ItemInfo.progressBackground);
                prog.BorderBrush = new SolidColorBrush(ItemInfo.progressBackground);
                prog.Foreground = new SolidColorBrush(ItemInfo.progressColor);
                prog.Maximum = GetTotalItemsCount();
                int downloadProcessesCount = GetInstallInProgressCount();
                InstallAll(focusItem, ref downloadProcessesCount);
                // Set only after the first batch starts. Clearing it through BreakInstall ends the
                // loop within a second but does not stop installs that are already running.
                installInProgress = true;
                do
                {
                    await Task.Delay(1000);
                    downloadProcessesCount = GetInstallInProgressCount();
                    InstallAll(focusItem, ref downloadProcessesCount);
                    // Items that are neither pending nor running count as done, including those
                    // with an error or an indexUrl. With 10 items, 3 pending and 2 running, the
                    // bar shows 5 of 10.
                    prog.Value = prog.Maximum - GetToInstallCount() - downloadProcessesCount;
                }
                while (installInProgress && prog.Value < prog.Maximum);

                // Recomputing the size here clears installError again, so failed items are offered
                // on the next install-all.
                MainWindow.HideWaitDialog();
                installButton.IsEnabled = GetToInstallCount() > 0;
                totalsize = 0;
                itemsCount = 0;
                GetTotalInstallSize(focusItem, ref totalsize, ref itemsCount);
                string size = totalsize > 0 ? Helpers.FormatFileSize(totalsize) : "";
                installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonInstall") + " " + size);
            }
            catch
            {
            }
        }

        public void BreakInstall(object sender, RoutedEventArgs e)
        {
            installInProgress = false;
        }

        /// <summary>
        /// Any navigation with a URI is cancelled and passed to OpenLink; navigations without a URI
        /// go ahead.
        /// </summary>
        private void MDescr_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri != null)
            {
                e.Cancel = true;
                OpenLink(e.Uri.ToString());
            }
        }

        /// <summary>
        /// Only absolute http, https and mailto URIs are started through the shell; anything else
        /// is ignored without notice.
        /// </summary>
        private static void OpenLink(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
            {
                Process.Start(uri.AbsoluteUri);
            }
        }
    }
}
