/*
 * Shows the detail page for one course item (a lesson or a plain file): its name, size, icon,
 * saved results and the install, run and delete actions. A caller sets focusItem and then calls
 * OnShow, which runs Init. Init configures the buttons from the item's flags and starts
 * LoadResults, which downloads resources if needed, loads the per-page state into lessonState and
 * fills the result blocks. During installation the page is the DownloadProcess that Courses
 * reports to through SetProgress, SetMessage and OnInstallEnd, and these mirror the state onto the
 * matching named elements in the parent list view. Run, Delete and PageTapped hand lessons to the
 * shared Browser page or act on the local file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace garteBex.Lesson
{
    /// <summary>
    /// Логика взаимодействия для LessonDetails.xaml
    /// </summary>
    public partial class LessonDetails : Page, AppPageContent, DownloadProcess
    {
        /// <summary>
        /// The item the page shows. Init does nothing while it is null, so it must be set before
        /// OnShow.
        /// </summary>
        public ItemInfo focusItem = null;
        static int tryCount = 0;
        /// <summary>
        /// Holds per-page results for focusItem. LoadResults reloads it on every Init and gives it
        /// pagesList to build the rows.
        /// </summary>
        LessonState lessonState = new LessonState();
        public LessonDetails()
        {
            // The page is its own DataContext, so XAML bindings resolve against its public members
            // such as focusItem.
            this.DataContext = this;
            InitializeComponent();
            TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);
            TopMargin1.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);
        }

        /// <summary>
        /// Fills the results area for courseItem. The awaits run in order: icon first, then a
        /// resource download when the item is not yet downloaded, then the state load, so m_pages
        /// is complete before anything is counted.
        /// </summary>
        private async Task LoadResults(ItemInfo courseItem)
        {
            await Courses.LoadItemIcon(courseItem, true);
            // Init passes focusItem as courseItem, so the icon loaded above is the one read here.
            var bitmapImage = Helpers.GetIcon(focusItem.icon, "default_course_icon.png");
            cmImage.Source = bitmapImage;

            if (!courseItem.isDownloaded)
            {
                await Courses.DownloadItemResources(courseItem, false);
            }
            await lessonState.Load(courseItem);            

            UpdateProgress.Visibility = Visibility.Collapsed;  
            // DateTime.MinValue means the item has no saved results. The result blocks and the
            // delete button are then hidden.
            if (focusItem.modifiedDate != DateTime.MinValue)
            {
                pagesRes.Visibility = lessonState.m_pages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                delButton.Visibility = lessonState.m_pages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                cmScoreTxt.Text = Local.LK("LessonScore");
                double totalTime = 0;
                int errorsCount = 0;
                int checksCount = 0;
                int mistakesCount = 0;
                double score = 0;
                // With page rows, the score is the mean of the page results while time and the
                // three counters are sums. A page whose value does not parse adds nothing but
                // still counts in the divisor: results "80", "60" and "x" give 140 / 3 ≈ 46.7.
                if (lessonState.m_pages.Count > 0)
                {
                    for (int t = 0; t < lessonState.m_pages.Count; t++)
                    {
                        try
                        {
                            score += Double.Parse(lessonState.m_pages[t].Result);
                        }
                        catch { }

                        try
                        {
                            totalTime += Double.Parse(lessonState.m_pages[t].time);
                        }
                        catch { }

                        try
                        {
                            errorsCount += Int32.Parse(lessonState.m_pages[t].errors_count);
                        }
                        catch { }

                        try
                        {
                            checksCount += Int32.Parse(lessonState.m_pages[t].checks_count);
                        }
                        catch { }

                        try
                        {
                            mistakesCount += Int32.Parse(lessonState.m_pages[t].mistake_count);
                        }
                        catch { }
                    }
                    score /= lessonState.m_pages.Count;
                }
                else
                {
                    // Without page rows the totals come from item-level fields. The lesson state's
                    // spentTime wins, and courseItem.spentTime is tried only when that parse
                    // throws. Values that fail to parse stay at zero.
                    try
                    {
                        totalTime = Double.Parse(lessonState.spentTime);
                    }
                    catch 
                    {
                        try
                        {
                            totalTime = Double.Parse(courseItem.spentTime);
                        }
                        catch { }
                    }
                    try
                    {
                        score = Double.Parse(focusItem.score);
                    }
                    catch { }
                    try
                    {
                        errorsCount = Int32.Parse(focusItem.errorsCount);
                    }
                    catch { }
                    try
                    {
                        checksCount = Int32.Parse(focusItem.checksCount);
                    }
                    catch { }
                    try
                    {
                        mistakesCount = Int32.Parse(focusItem.mistakesCount);
                    }
                    catch { }
                }

                cmProgressRing.Visibility = Visibility.Collapsed;

                // The text shows the item's ResultPercent while the bar takes the score computed
                // above.
                cmScoreVal.Text = focusItem.ResultPercent;
                cmScoreProg.Foreground = new SolidColorBrush(ItemInfo.progressColor);
                cmScoreProg.Background = new SolidColorBrush(ItemInfo.progressBackground);
                cmScoreProg.Value = score;

                cmErrorsCountTxt.Text = Local.LK("LessonErrors");
                cmErrorsCountVal.Text = errorsCount.ToString();
                cmErrorsCountVal.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);

                cmChecksCountTxt.Text = Local.LK("LessonChecks");
                cmChecksCountVal.Text = checksCount.ToString();
                cmChecksCountVal.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);

                cmMistakesCountTxt.Text = Local.LK("LessonMistakes");
                cmMistakesCountVal.Text = mistakesCount.ToString();
                cmMistakesCountVal.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);

                cmmDateTxt.Text = Local.LK("LessonDate");
                cmmTotalTime.Text = Local.LK("LossonTotalTime"); 
                // Times are treated as milliseconds: 90000 becomes a TimeSpan of 1 minute 30
                // seconds before formatting.
                TimeSpan ts = TimeSpan.FromMilliseconds(totalTime);
                cmmTotalTimeVal.Text = Helpers.FormatTime(ts, true);
                cmmTotalTimeVal.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                // "G" is the general pattern of the current culture, short date plus long time.
                cmmDateVal.Text = focusItem.modifiedDate.ToString("G", System.Globalization.DateTimeFormatInfo.CurrentInfo);
                cmmDateVal.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                // Each row built here gets PageTapped as its mouse handler, which opens the lesson
                // at that row's page.
                lessonState.BuildView(pagesList, new MouseButtonEventHandler(PageTapped));
                // The first result block is hidden for the mTalent value of App.pridaZaVersion. In
                // this branch the second block is always shown.
                ResultsBlock1.Visibility = App.pridaZaVersion == pridaZaVersion.mTalent ? Visibility.Collapsed : Visibility.Visible;
                ResultsBlock2.Visibility = Visibility.Visible;
            }
            else
            {
                ResultsBlock1.Visibility = ResultsBlock2.Visibility = delButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Re-reads the flags of focusItem into the controls. OnShow, OnInstallEnd and both delete
        /// handlers call it so the page matches the item after each change.
        /// </summary>
        public void Init()
        {
            if (focusItem == null) return;
            delButton.Content = Helpers.CreateIconButtonContent("appbar.page.delete.png", Local.LK("LessonButtonDeleteScore"), false, false);
            delResButton.Content = Helpers.CreateIconButtonContent("delete.png", Local.LK("LessonButtonDelete"), false, false);
            pagesRes.Text = Local.LK("LessonDeatilScore");
            LessDescr.Text = focusItem.Name;
            // Items with resourceType "file" get the get/open labels, and others get the
            // install/run labels.
            installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", focusItem.resourceType == "file" ? Local.LK("ResourceGetButton") : Local.LK("LessonButtonInstall"), false, false);
            runButton.Content = Helpers.CreateIconButtonContent("appbar.page.edit.png", focusItem.resourceType == "file" ? Local.LK("ResourceOpenButton") : Local.LK("LessonButtonRun"), false, false);            
            cmSize.Text = Local.LK("LessonSize") + " " + Helpers.FormatFileSize(focusItem.size);
            // LoadResults is started without await, so the button setup below finishes first and
            // the result blocks fill in once its downloads and loads complete.
            LoadResults(focusItem);
            installProgress.Foreground = new SolidColorBrush(ItemInfo.downloadProgressColor);
            installProgress.Background = new SolidColorBrush(ItemInfo.downloadProgressBackground);
            // Alpha 0 makes the progress block's border transparent.
            installProgBlock.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0,0,0));
            installProgress.Height = 10;

            // Install is offered unless the item is expired ("1"), or it is already present
            // (non-empty indexUrl) and no newer version exists. When the device limit is reached,
            // the install sub-block is hidden and the size line shows a notice instead.
            var isInstallable = true;
            if (focusItem.expired == "1")
            {
                isInstallable = false;
            }
            else
            {
                if (focusItem.deviceReached)
                {
                    cmSize.Visibility = Visibility.Visible;
                    cmSize.Text = Local.LK("LessonDownloadReached");
                    installSubblock.Visibility = Visibility.Collapsed;
                }
            }
            runButton.Visibility = focusItem.isNewLessonVersion ? Visibility.Collapsed : Visibility.Visible;
            delButton.IsEnabled = true;
            delResButton.IsEnabled = true;
            // A newer version hides Run and turns the install button into a red update button that
            // shows the download size.
            if (focusItem.isNewLessonVersion)
            {
                installButton.Style = this.Resources["mButtonRed"] as Style;
                installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonUpdate") + " " + Helpers.FormatFileSize(focusItem.size), false, false);
            }
            if (focusItem.indexUrl.Length > 0 && !focusItem.isNewLessonVersion)// Проверка существования старой версии
                isInstallable = false;
            // While an install runs, the progress block stays visible and the install button stays
            // disabled, so reopening the page cannot start a second install.
            if (focusItem.installInProgress)
            {
                installProgBlock.Visibility = Visibility.Visible;
                installButton.IsEnabled = false;
            }
            else
            {
                installButton.IsEnabled = true;
            }
            if (focusItem.type == ItemType.file)// Файл, а не урок
            {
                delButton.Visibility = Visibility.Collapsed;
            }
            cmInstall.Visibility = isInstallable ? Visibility.Visible : Visibility.Collapsed;
            // A non-empty indexUrl marks the item as present locally, which is what shows the run
            // block.
            cmRun.Visibility = focusItem.indexUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            // Leaves 20 units of the page width as margin beside the page list.
            pagesList.Width = width - 20;
        }

        public void OnShow()
        {
            Init();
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

        /// <summary>
        /// Called when an install finishes. A positive result hides the progress block; otherwise
        /// it stays visible with its last message. Init then re-enables the buttons disabled in
        /// Button_ClickInstall.
        /// </summary>
        public void OnInstallEnd(int result)
        {
            if (result > 0)
                installProgBlock.Visibility = Visibility.Collapsed;
            focusItem.installInProgress = false;
            Init();
            InstallProgress.Visibility = Visibility.Collapsed;
            // The parent list names its row elements by a prefix plus the item id ("progrVal",
            // "progr", "name"). Each element is looked up and updated only when found.
            AppPageContent curPage = focusItem.GetParentView();
            if (curPage != null)
            {
                var elem = LogicalTreeHelper.FindLogicalNode(curPage.GetPage(), "progrVal" + focusItem.id);
                if (elem != null)
                {
                    (elem as TextBlock).Text = focusItem.ResultPercent;
                    (elem as TextBlock).FontWeight = FontWeights.Bold;
                    (elem as TextBlock).Foreground = new SolidColorBrush(focusItem.indexUrl.Length > 0 ? ItemInfo.installedTextColor : ItemInfo.textColor);
                }
                elem = LogicalTreeHelper.FindLogicalNode(curPage.GetPage(), "progr" + focusItem.id);
                if (elem != null)
                {
                    Border bo = elem as Border;
                    if (bo != null)
                    {
                        Courses.SetProgress(bo, focusItem.score, new SolidColorBrush(focusItem.indexUrl.Length > 0 ? ItemInfo.downloadProgressColor : ItemInfo.progressUninstColor));
                    }
                }
                elem = LogicalTreeHelper.FindLogicalNode(curPage.GetPage(), "name" + focusItem.id);
                if (elem != null)
                {
                    if (result > 0)
                    {
                        (elem as TextBlock).FontWeight = FontWeights.Bold;
                        (elem as TextBlock).Foreground = new SolidColorBrush(ItemInfo.installedTextColor);
                    }
                }
            }
            // Sets isDirty on the parent item after every install end, whatever the result.
            focusItem.parent.isDirty = true;
        }

        /// <summary>
        /// Receives install progress as a percentage. The parent list row is updated only while
        /// that list is the current main page. This page's own bar and label update every time, so
        /// 35 shows as "35 %".
        /// </summary>
        public void SetProgress(int value)
        {
            AppPageContent curPage = focusItem.GetParentView();
            if (MainWindow.m_MainPage.currentPage == curPage)
            { 
                var elem = LogicalTreeHelper.FindLogicalNode(curPage.GetPage(), "progr" + focusItem.id);
                if (elem != null)
                {
                    Border bo = elem as Border;
                    if (bo != null)
                    {
                        Courses.SetProgress(bo, value.ToString(), new SolidColorBrush(ItemInfo.progressInstallColor));
                    }
                }
                elem = LogicalTreeHelper.FindLogicalNode(curPage.GetPage(), "progrVal" + focusItem.id);
                if (elem != null)
                {
                    (elem as TextBlock).Text = value.ToString() + " %";
                }
            }
            InstallProgress.Visibility = Visibility.Visible;
            installProgress.Value = value;
            installProgVal.Text = value.ToString() + " %";
        }

        public void SetMessage(String text)
        {
            installMessage.Text = text;
        }

        public ProgressBar GetProgress()
        {
            return installProgress;
        }

        /// <summary>
        /// Without a network the user is told and nothing starts. Otherwise the install, delete and
        /// result-delete buttons stay disabled until OnInstallEnd runs Init again, and progress
        /// flows back through this page as the DownloadProcess.
        /// </summary>
        private async void Button_ClickInstall(object sender, RoutedEventArgs e)
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() == false)
            {
                MessageBox.Show(Local.LK("LessonInstallInternetConnection"), "", MessageBoxButton.OK);
                return;
            }
            installButton.IsEnabled = false;
            delButton.IsEnabled = false;
            delResButton.IsEnabled = false;
            installProgBlock.Visibility = Visibility.Visible;
            Courses.courses.InstallLessonWithProgress(focusItem, this);
        }

        private async void Button_ClickRun(object sender, RoutedEventArgs e)
        {
            Run(focusItem);
        }

       

        /// <summary>
        /// Files open from App.appDataFolder under the item id plus the title's extension, so id
        /// "42" and title "notes.pdf" give "42.pdf"; errors while opening are swallowed. Lessons
        /// open in the shared Browser page at page, where -1 is the default used by the Run button.
        /// </summary>
        public async static void Run(ItemInfo focusItem, int page = -1)
        {
            if (focusItem.type == ItemType.file)// Файл, а не урок
            {
                try
                {
                    string tmpPath = focusItem.id + Path.GetExtension(focusItem.title);
                    Helpers.OpenWithDefaultProgram(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));
                }
                catch { }
            }
            else 
            {
                Browser.m_Browser.Init(focusItem, page);
                await MainWindow.SetPage(Browser.m_Browser); 
            }
        }

        /// <summary>
        /// Asks for confirmation and returns false on No. For a file, a failed delete also returns
        /// false, and a successful one clears indexUrl so Init no longer shows Run. Lessons are
        /// deleted by Courses.DeleteLesson behind a wait dialog whose progress bar is handed to it.
        /// </summary>
        public static async Task<bool> Delete(ItemInfo focusItem)
        {
            if (MessageBox.Show(Local.LK("LessonDeleteMessage"), Local.LK("LessonButtonDelete"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (focusItem.type == ItemType.file)// Файл, а не урок
                {
                    try
                    {
                        string tmpPath = focusItem.id + Path.GetExtension(focusItem.title);
                        File.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));
                        focusItem.indexUrl = "";
                    }
                    catch { return false; }
                }
                else
                {
                    ProgressBar prog = MainWindow.ShowWaitDialog(Local.LK("DeleteResourceWaitDialog"));
                    await Courses.DeleteLesson(focusItem, prog);
                    MainWindow.HideWaitDialog();
                }
                // The method returns true when the user confirmed and the file, if any, was deleted.
                return true;
            }
            return false;
        }

        private async void Button_ClickDeleteLesson(object sender, RoutedEventArgs e)
        {
            // After a delete, Init redraws from the changed item, and the parent row's name loses
            // the bold installed style that OnInstallEnd gave it.
            if (await Delete(focusItem))
            {
                Init();
                AppPageContent parentView = focusItem.GetParentView();
                if (parentView != null)
                {
                    var elem = LogicalTreeHelper.FindLogicalNode(parentView.GetPage(), "name" + focusItem.id);
                    if (elem != null)
                    {
                        (elem as TextBlock).FontWeight = FontWeights.Normal;
                        (elem as TextBlock).Foreground = new SolidColorBrush(ItemInfo.textColor);
                    }
                }
            }
        }

        /// <summary>
        /// After confirmation the saved results are removed, the page is rebuilt, and the parent
        /// row's bar and percentage are refreshed from the item's new score. Without a parent view
        /// nothing further is touched.
        /// </summary>
        private async void Button_ClickDelResults(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Local.LK("LessonDelResults"), Local.LK("LessonButtonDeleteScore"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                await Courses.DeleteResults(focusItem);
                Init();
                AppPageContent parentView = focusItem.GetParentView();
                if (parentView == null) return;
                var elem = LogicalTreeHelper.FindLogicalNode(parentView.GetPage(), "progr" + focusItem.id);
                Border bor = (elem as Border);
                if (bor != null)
                {
                    Courses.SetProgress(bor,  focusItem.score, null);
                }
                elem = LogicalTreeHelper.FindLogicalNode(parentView.GetPage(), "progrVal" + focusItem.id);
                if (elem != null)
                    (elem as TextBlock).Text = focusItem.ResultPercent;
            }
        }
        /// <summary>
        /// Rows built by lessonState.BuildView carry a PageResults as DataContext. Its page_number
        /// is one-based, so page "3" opens the browser at index 2.
        /// </summary>
        private async void PageTapped(object sender, MouseButtonEventArgs e)
        {
            ListViewItem gv = sender as ListViewItem;
            PageResults item = (PageResults)gv.DataContext;
            Browser.m_Browser.Init(focusItem, int.Parse(item.page_number) - 1);
            await MainWindow.SetPage(Browser.m_Browser);
        }
    }
}
