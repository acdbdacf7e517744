/*
 * Shows one course as a page with its title, HTML description, icon, optional external link and a
 * flat list of child items, and can install all its lessons and ebooks at once. OnShow fills the
 * page from focusItem, which must be set first. UpdateView rebuilds the list, and while the course
 * is not downloaded DownloadAndShow loads it and calls OnShow again. Recursive counters over
 * focusItem and its descendants decide whether the install button is enabled and drive the
 * progress of Button_ClickInstall. Button_ClickInstall polls once a second and keeps at most six
 * installs running.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Threading.Tasks;
using System.Globalization;
using NAudio.Wave;

namespace garteBex.Lesson
{
    public partial class LessonsList : Page, AppPageContent
    {
        /// <summary>
        /// Course shown by this page; every count and install walk starts from it.
        /// </summary>
        public ItemInfo focusItem = null;

        /// <summary>
        /// Upper bound on installs running at once, checked by InstallAll before each start.
        /// </summary>
        private const int maxDownloadProcesses = 6;
        /// <summary>
        /// True while the polling loop in Button_ClickInstall should continue; BreakInstall clears
        /// it.
        /// </summary>
        private bool installInProgress = false;

        public LessonsList()
        {
            InitializeComponent();
            // Binds XAML against the page itself.
            DataContext = this;
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            // Keeps the list 20 units narrower than the page, so an 800 wide page gives a 780 wide
            // list.
            CSList.Width = width - 20;
        }

        /// <summary>
        /// Returns early, hiding the progress indicator, once the course is downloaded or a load
        /// has succeeded. Otherwise it loads the course and re-runs OnShow. If neither flag is set
        /// afterwards, OnShow comes back here and loads again.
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
                ContentTitle.Text = focusItem.Name;
                installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonInstall"));
                // A null or empty externalURL hides the external link block.
                if (focusItem.externalURL != null && focusItem.externalURL.Length > 0)
                {
                    ExternalLinkDescription.Text = Local.LK("ExternalLinkDescription");
                    ExternalLinkBlock.Visibility = Visibility.Visible;
                    ExternalLinkButton.Content = Helpers.CreateIconButtonContent("appbar.skydrive.download.png", Local.LK("ExternalLinkButton"));
                }
                else
                {
                    ExternalLinkBlock.Visibility = Visibility.Collapsed;
                }

                // The description is inserted unchanged into an HTML body with a UTF-8 charset and
                // an 11pt Calibri style. An empty description hides the browser instead.
                if (focusItem.Description.Length > 0)
                {
                    mDescr.NavigateToString("<html>\r\n" +
                                            "                            <head><style>body { font-size: 11pt; font-family: 'Calibri',sans-serif; }</style></head>\r\n" +
                                            "                            <META http-equiv=Content-Type content='text/html;charset=utf-8'>\r\n" +
                                            "                                <body>"+focusItem.Description+"</body></html>");
                }
                else
                {
                    mDescr.Visibility = Visibility.Collapsed;
                }

                // Sets the icon only when no image is shown yet.
                if (focusItem.icon.Length > 0 && mImage.Source == null)
                {
                    BitmapImage bi = Helpers.GetIcon(focusItem.icon, "default_course_icon.png");
                    mImage.Source = bi;
                }

                // Rebuilds the child list and the install button state before any download starts.
                UpdateView();

                // A course that is not yet downloaded shows the progress indicator and loads in
                // the background. OnShow runs again when the load finishes.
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
            // Hides the list while the page is closed; UpdateView makes it visible again.
            CSList.Visibility = Visibility.Collapsed;
        }
        public Page GetPage() { return this; }

        public void OnKeyDown(Key key)
        {
        }

        /// <summary>
        /// Button handler: links open through OpenLink, and other items are marked dirty and shown
        /// in their details page. Exceptions are ignored.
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
        /// Same routing as Item_Click for list items, wired to each row by BuildCSView in
        /// UpdateView.
        /// </summary>
        public void Panel_Tapped(object sender, MouseButtonEventArgs e)
        {
            var sd = sender as ListViewItem;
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
        /// Caches a LessonDetails view on the item at first use, so returning to an item shows the
        /// same page.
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
        /// Replaces a failed course icon with the packaged default; errors in the fallback are
        /// ignored.
        /// </summary>
        private void mImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri("pack://application:,,,/Assets/default_course_icon.png");
                bi.EndInit();
                mImage.Source = bi;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pending means a lesson or ebook that is not installing, has no indexUrl and has no
        /// install error.
        /// </summary>
        private void m_GetToInstallCount(ItemInfo item, ref int count)
        {
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    if (!item.installInProgress && item.indexUrl.Length == 0&&!item.installError) count++;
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
        /// <summary>
        /// Counts every lesson and ebook in the subtree, whatever its state.
        /// </summary>
        private void m_GetLessonsCount(ItemInfo item, ref int count)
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
                m_GetLessonsCount(i, ref count);
            }
        }
        public int GetLessonsCount()
        {
            int count = 0;
            m_GetLessonsCount(focusItem, ref count);
            return count;
        }
        /// <summary>
        /// Counts lessons and ebooks whose install is currently running.
        /// </summary>
        private void m_GetInstallInProgressCount(ItemInfo item, ref int count)
        {
            switch (item.type)
            {
                case ItemType.lesson:
                case ItemType.ebook:
                    if(item.installInProgress) count++;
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
        /// Provides the progress bar's maximum in Button_ClickInstall.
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
        /// Adds up invariant-culture sizes of lessons and ebooks that are neither installing nor
        /// have an indexUrl, and clears installError on every lesson and ebook. A size of "512"
        /// adds 512; an unparsable size adds nothing but still increments itemsCount.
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
        /// Depth-first walk that starts installs for pending items until the running counter
        /// reaches six. Starting from 5 running, one more install starts and the walk then returns
        /// early everywhere. The caller recounts running installs before each pass.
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
                        else  return ;
                        
                    }
                break;
            }
            foreach (ItemInfo i in item.m_childItems)
            {
                InstallAll(i, ref downloadProcessesCount);
            }
        }

        /// <summary>
        /// Asks for confirmation with the pending size, which also clears install errors, and
        /// checks network availability. It then shows a wait dialog with a break button, starts a
        /// first batch and polls once a second to refill the batch and advance the bar.
        /// </summary>
        private async void Button_ClickInstall(object sender, RoutedEventArgs e)
        {
            double totalsize = 0;
            int itemsCount = 0;
            GetTotalInstallSize(focusItem, ref totalsize, ref itemsCount);
            MessageBoxResult result = MessageBox.Show(Local.LK("LessonsListInstallAllSize")+" "+Helpers.FormatFileSize(totalsize) + "\n" + Local.LK("LessonsListInstallAllQuestion"), Local.LK("LessonsListInstallAllTitle"), MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;
            // Only checks that some network interface is up, not that a server can be reached.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show(Local.LK("LessonInstallInternetConnection"), "", MessageBoxButton.OK);
                return;
            }
            installButton.IsEnabled = false;
            ProgressBar prog = MainWindow.ShowWaitDialog(Local.LK("LessonsListInstallAllWaitText"), true, new RoutedEventHandler(BreakInstall), Local.LK("LessonsListInstallAllBreakButton"));
            prog.Maximum = GetTotalItemsCount();
            int downloadProcessesCount = GetInstallInProgressCount();
            InstallAll(focusItem, ref downloadProcessesCount);
            // Set after the first batch; BreakInstall clearing it stops new installs and ends the
            // loop, but running installs continue.
            installInProgress = true;
            do
            {
                await Task.Delay(1000);
                downloadProcessesCount = GetInstallInProgressCount();
                InstallAll(focusItem, ref downloadProcessesCount);
                // Done items are those neither pending nor running: with 8 items, 1 pending and 3
                // running, the bar shows 4.
                prog.Value = prog.Maximum - GetToInstallCount() - downloadProcessesCount;
            }
            while (installInProgress && prog.Value < prog.Maximum);
            
            MainWindow.HideWaitDialog();
            // Rebuilds the list so each item's new state shows, and re-enables the button only if
            // items remain pending.
            UpdateView();
        }

        public void UpdateView()
        {
            // Clears the list first so rebuilding does not duplicate rows.
            CSList.Items.Clear();
            Courses.BuildCSView(focusItem, CSList, new MouseButtonEventHandler(Panel_Tapped));
            CSList.Visibility = Visibility.Visible;
            installButton.IsEnabled = GetToInstallCount() > 0;
        }

        /// <summary>
        /// Break handler of the wait dialog; it only clears the loop flag.
        /// </summary>
        public void BreakInstall(object sender, RoutedEventArgs e)
        {
            installInProgress = false;
        }

        /// <summary>
        /// Cancels any navigation that has a URI and opens it through OpenLink, so the browser
        /// keeps showing the description.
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
        /// Only absolute http, https or mailto URIs reach Process.Start; other strings are ignored.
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

        /// <summary>
        /// Opens the course's external URL with the system's default program.
        /// </summary>
        private void ExternalLinkButton_Click(object sender, RoutedEventArgs e)
        {
            Helpers.OpenWithDefaultProgram(focusItem.externalURL);
        }
    }
}
