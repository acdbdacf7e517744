/*
 * Shows one assignment, held in focusItem, as a page of cards: main info, the linked lesson
 * resource, an uploaded-file area and an essay editor. The caller sets focusItem; OnShow fills
 * button labels and then calls Init, which awaits the lesson state and sets every card's text,
 * colours and visibility from the item's fields and state code. Install, delete, submit and
 * install-end handlers call Init again so the cards match the changed item. Lesson installs report
 * back through the DownloadProcess callbacks on this page. Essay edits and file uploads change
 * focusItem directly, so the page and the item share that state.
 */
using CefSharp;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static garteBex.Lesson.Browser;
using System.IO;

namespace garteBex.Assignment
{
    /// <summary>
    /// Логика взаимодействия для AssignmentDetails.xaml
    /// </summary>
    public partial class AssignmentDetails_Prinono : Page, AppPageContent, DownloadProcess
    {
        public ItemInfo focusItem = null;
        private LessonState lessonState = new LessonState();
        public AssignmentDetails_Prinono()
        {
            InitializeComponent();
            // Runs after InitializeComponent because TopMargin only exists once the XAML is
            // loaded.
            TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);
            // Lets XAML bindings on this page resolve against the page's own members.
            this.DataContext = this;
        }
        private async void Init()
        {
            // With no assignment set, the page keeps whatever it showed before.
            if (focusItem == null) return;

            // Must finish before the resource card is built, since m_pages and spentTime are read
            // from the loaded lesson state below.
            await lessonState.Load(focusItem);

            // Default install label; it is replaced with an update label further down when a newer
            // lesson version exists.
            ResourceInfoInstall.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonInstall") + " " + Helpers.FormatFileSize(focusItem.size), false, false);

            if(focusItem.singleAccess)
            {
                MainInfoMessage.Text = Local.LK("SingleAccessMessage");
                MainInfoMessage.Visibility = Visibility.Visible;
            }

            // A dueDate of DateTime.MinValue means no deadline, so such an item is never overdue.
            bool isOvertime = (focusItem.dueDate != DateTime.MinValue && focusItem.dueDate < DateTime.Now);
            // Submitted or completed assignments get a light grey background on all four cards;
            // every other state stays white.
            Brush fullGrayCardBackground = new SolidColorBrush((focusItem.stateCode == ItemInfo.ASS_STATE.SUBMITTED || focusItem.stateCode == ItemInfo.ASS_STATE.COMPLETED) ? Color.FromArgb(255, 240, 240, 240) : Color.FromArgb(255, 255, 255, 255));
            bSection1.Background = fullGrayCardBackground;
            bResourceInfo.Background = fullGrayCardBackground;
            bFileInfo.Background = fullGrayCardBackground;
            bEssayInfo.Background = fullGrayCardBackground;
            

            MainInfoTitle.Text = focusItem.title;
            MainInfoDescription.Text = focusItem.description;
            MainInfoClassTitle.Text = Local.LK("GlobalClass");
            MainInfoClassValue.Text = (focusItem.className != null && focusItem.className.Length > 0) ? focusItem.className : "";
            MainInfoSubjectTitle.Text = Local.LK("GlobalSubject");
            MainInfoSubjectValue.Text = (focusItem.subjectName != null && focusItem.subjectName.Length > 0) ? focusItem.subjectName : "";
            MainInfoTeacherTitle.Text = Local.LK("LessonTeacher");
            MainInfoTeacherValue.Text = (focusItem.teacher.Length > 0) ? focusItem.teacher : "";
            MainInfoEndDateTitle.Text = Local.LK("GlobalEndDate");
            MainInfoEndDateValue.Text = (focusItem.dueDate != DateTime.MinValue) ? focusItem.dueDate.ToString("G", System.Globalization.DateTimeFormatInfo.CurrentInfo) : "";


            MainInfoElements.Text = Local.LK("GlobalComponents");
            // These three markers mirror the cards built below: the lesson card needs a lessonId,
            // the file card needs upload rights, the essay card needs the text editor.
            MainInfoElementsLibrary.Visibility = (focusItem.lessonId != null && focusItem.lessonId.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
            MainInfoElementsAttachment.Visibility = focusItem.allow_to_upload_file ? Visibility.Visible : Visibility.Collapsed;
            MainInfoElementsSubject.Visibility = focusItem.enable_text_editor ? Visibility.Visible : Visibility.Collapsed;

            // BitmapImage only accepts UriSource between BeginInit and EndInit.
            BitmapImage icon1 = new BitmapImage();
            icon1.BeginInit();
            icon1.UriSource = new Uri(Assignments.GetStateIcon(focusItem.stateCode));
            icon1.EndInit();
            MainInfoStateIcon.Source = icon1;

            // An overdue item shows the blocked text instead of its real state.
            MainInfoStateValue.Text = isOvertime ? Local.LK("LessonBlocked") : Assignments.GetStateText(focusItem.stateCode);

            MainInfoScoreTitle.Text = Local.LK("LessonScore");
            // A non-empty grade wins over the raw score; e.g. grade "4" shows 4, while an empty
            // grade with score "80" shows 80. If parsing fails the bar shows 0.
            double gScore = 0;
            try
            {
                if(focusItem.grade == null || focusItem.grade == "")
                    gScore = double.Parse(focusItem.score);
                else
                    gScore = double.Parse(focusItem.grade);
            }
            catch { }
            MainInfoScoreValue.SetBar(gScore, Color.FromArgb(255, 167, 202, 231), ItemInfo.prinono_Blue, ItemInfo.prinono_Red, 5, 35, true, false);


            // Submitting is offered only while the assignment is not started or ongoing and its
            // deadline has not passed.
            MainInfoSendToTeacher.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && !isOvertime) ? Visibility.Visible : Visibility.Collapsed;

            if (focusItem.lessonId != null && focusItem.lessonId.Length > 0)
            {                
                ResourceInfoIcon.Visibility = Visibility.Visible;
                ResourceInfo.Visibility = Visibility.Visible;

                ResourceInfoTitle.Text = focusItem.lessonTitle;
                BitmapImage icon = Helpers.GetIcon(focusItem.icon, "default_assignment_icon.png");
                ResourceInfoIcon.Source = icon;
                ResourceInfoDescription.Text = focusItem.lessonDescription;
                ResourceInfoDescription.Visibility = ResourceInfoDescription.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

                double totalTime = 0;
                int errorsCount = 0;
                int checksCount = 0;
                int mistakesCount = 0;
                int score = 0;                

                // With per-page results the totals are summed over pages and the page list is
                // shown; otherwise single totals come from the item itself. Each parse has its own
                // try, so one bad field leaves the others counted.
                if(lessonState.m_pages.Count > 0)
                {                  
                    for(int i=0;i< lessonState.m_pages.Count; i++)
                    {
                        try { totalTime += double.Parse(lessonState.m_pages[i].time); }
                        catch { }
                        try { errorsCount += int.Parse(lessonState.m_pages[i].errors_count); }
                        catch { }
                        try { checksCount += int.Parse(lessonState.m_pages[i].checks_count); }
                        catch { }
                        try { mistakesCount += int.Parse(lessonState.m_pages[i].mistake_count); }
                        catch { }
                    }
                    ResourceInfoDetailedResultBlock.Visibility = Visibility.Visible;
                    // Builds the page list; each entry's tap goes to PageTapped.
                    lessonState.BuildView(pagesList, new MouseButtonEventHandler(PageTapped));
                }
                else
                {
                    // Falls back to the item's own spentTime only when the lesson state's value
                    // does not parse.
                    try { totalTime = double.Parse(lessonState.spentTime); }
                    catch {
                        try { totalTime = double.Parse(focusItem.spentTime); }
                        catch { }
                    }
                    try { errorsCount = int.Parse(focusItem.errorsCount); }
                    catch { }
                    try { checksCount = int.Parse(focusItem.checksCount); }
                    catch { }
                    try { mistakesCount = int.Parse(focusItem.mistakesCount); }
                    catch { }
                    ResourceInfoDetailedResultBlock.Visibility = Visibility.Collapsed;
                }
                // int.Parse accepts only whole numbers, so a score such as "80.5" leaves this bar
                // at 0.
                try { score = int.Parse(focusItem.score); }
                catch { }

                ResourceInfoCheckCountTitle.Text = Local.LK("LessonChecks");
                ResourceInfoCheckCountValue.Text = checksCount.ToString();
                ResourceInfoCheckCountValue.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                ResourceInfoErrorsCountTitle.Text = Local.LK("LessonErrors");
                ResourceInfoErrorsCountValue.Text = errorsCount.ToString();
                ResourceInfoErrorsCountValue.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                ResourceInfoMistakesCountTitle.Text = Local.LK("LessonMistakes");
                ResourceInfoMistakesCountValue.Text = mistakesCount.ToString();
                ResourceInfoMistakesCountValue.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                ResourceInfoTimeTitle.Text = Local.LK("LossonTotalTime");
                ResourceInfoDetailedResult.Text = Local.LK("LessonDeatilScore");
                // The summed time is taken as milliseconds; pages with times "1500" and "2500"
                // give 4000 ms, shown as four seconds.
                TimeSpan ts = TimeSpan.FromMilliseconds(totalTime);
                ResourceInfoTimeValue.Text = Helpers.FormatTime(ts, true);
                ResourceInfoTimeValue.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                ResourceInfoScoreTitle.Text = Local.LK("LessonScore");
                ResourceInfoScoreValue.SetBar(score, ItemInfo.progressBackground, ItemInfo.progressColor, ItemInfo.prinono_Red, 5, 35, true, false);
                // The state row starts hidden and empty; it is shown only for the expired or
                // device-limit cases below.
                ResourceInfoStateValue.Text = "";
                ResourceInfoStateTitle.Text = Local.LK("LessonState");
                ResourceInfoStateTitle.Visibility = Visibility.Collapsed;
                ResourceInfoStateValue.Visibility = Visibility.Collapsed;
                ResourceInfoStateValue.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);


                bool installVisibility = true;
                // An expired lesson (expired equal to "1") shows the expired text in the state
                // row; otherwise a reached device limit shows its own text.
                if (focusItem.expired == "1")
                {
                    installVisibility = false;
                    ResourceInfoStateValue.Text = Local.LK("LessonExpired");
                    ResourceInfoStateTitle.Visibility = Visibility.Visible;
                    ResourceInfoStateValue.Visibility = Visibility.Visible;
                }
                else
                {
                    if (focusItem.deviceReached == true)
                    {
                        ResourceInfoStateValue.Text = Local.LK("LessonDownloadReached");
                        ResourceInfoStateTitle.Visibility = Visibility.Visible;
                        ResourceInfoStateValue.Visibility = Visibility.Visible;
                        installVisibility = false;
                    }
                }

                // Install is shown unless the lesson already has an indexUrl and no newer version,
                // in which case the start, delete and play buttons show instead.
                if (focusItem.indexUrl.Length > 0 && focusItem.isNewLessonVersion == false) installVisibility = false; else installVisibility = true;

                // Re-enables both buttons that Button_ClickInstall disabled, since Init runs again
                // once an install ends.
                ResourceInfoDelete.IsEnabled = true;
                ResourceInfoInstall.IsEnabled = true;
                ResourceInfoInstall.Visibility = installVisibility ? Visibility.Visible : Visibility.Collapsed;
                ResourceInfoStart.Visibility = !installVisibility ? Visibility.Visible : Visibility.Collapsed;
                ResourceInfoDelete.Visibility = !installVisibility ? Visibility.Visible : Visibility.Collapsed;
                ResourceInfoPlay.Visibility = !installVisibility ? Visibility.Visible : Visibility.Collapsed;

                // A newer version turns the install button red with an update label, and delete
                // stays visible next to it.
                if (focusItem.isNewLessonVersion)
                {
                    ResourceInfoInstall.Style = Resources["mButtonRed"] as Style;
                    ResourceInfoInstall.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonUpdate") + " " + Helpers.FormatFileSize(focusItem.size), false, false);
                    ResourceInfoDelete.Visibility = Visibility.Visible;
                }

           
            }
            else
            {
                // Without a linked lesson the whole resource card is hidden.
                bResourceInfo.Visibility = Visibility.Collapsed;
            }


            if (focusItem.allow_to_upload_file == true)
            {
                FileInfo.Visibility = Visibility.Visible;
                // Upload follows the same rule as submitting: not started or ongoing, and not
                // overdue.
                FileInfoUpload.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && !isOvertime) ? Visibility.Visible : Visibility.Collapsed;
                BuildFilesView();
            }
            else
            {
                bFileInfo.Visibility = Visibility.Collapsed;
            }

            if (focusItem.enable_text_editor == true)
            {
                EssayInfo.Visibility = Visibility.Visible;
                EssayInfoUpload.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && !isOvertime) ? Visibility.Visible : Visibility.Collapsed;
                // Save is enabled only when the item's text has unsaved changes.
                EssayInfoUpload.IsEnabled = focusItem.essayTextChanged;
                // The text is read-only in any other state or once overdue.
                EssayInfoText.IsReadOnly = (focusItem.stateCode != ItemInfo.ASS_STATE.NOT_STARTED && focusItem.stateCode != ItemInfo.ASS_STATE.ONGOING) || isOvertime;
                EssayInfoText.Text = focusItem.essayText;
                // A single-access assignment that already has essay text is locked, and its save
                // button is hidden.
                if (focusItem.singleAccess && focusItem.essayText.Length > 0)
                {
                    EssayInfoText.IsReadOnly = true;
                    EssayInfoUpload.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                bEssayInfo.Visibility = Visibility.Collapsed;
            }
        }


        private void PlayResource()
        {
            // Start is visible only when Init judged the lesson installed, so clicks on an
            // uninstalled lesson do nothing.
            if(ResourceInfoStart.Visibility == Visibility.Visible) 
                Run(focusItem);
        }
        /// <summary>
        /// Opens the shared browser page on the item; the default page of -1 is passed through when
        /// no page is chosen.
        /// </summary>
        public static void Run(ItemInfo item, int page = -1)
        {
            m_Browser.Init(item, page);
            MainWindow.SetPage(m_Browser);
        }
        private void Button_ClickRun(object sender, RoutedEventArgs e)
        {
            PlayResource();
        }
        private async void Button_ClickInstall(object sender, RoutedEventArgs e)
        {
            // Without a network connection the user is told so and no install starts.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                string message = Local.LK("LessonInstallInternetConnection");
                System.Windows.MessageBox.Show(message, "", System.Windows.MessageBoxButton.OK);
                return;
            }

            // Resets and shows the progress block, and disables install and delete so a second
            // install or a delete cannot start during this one.
            ResourceInfoInstallText.Text = "";
            ResourceInfoInstallProgress.Value = 0;
            ResourceInfoInstall.IsEnabled = false;
            ResourceInfoInstallBlock.Visibility = Visibility.Visible;
            ResourceInfoDelete.IsEnabled = false;

            // This page is passed as the DownloadProcess, so progress arrives through SetProgress,
            // SetMessage and OnInstallEnd.
            Courses.courses.InstallLessonWithProgress(focusItem, this);
        }


        private async void Button_ClickDeleteLesson(object sender, RoutedEventArgs e)
        {
            string message = Local.LK("AssignmentDeleteMessage");
            if (System.Windows.MessageBox.Show(message, "", System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // After the lesson is removed, Init redraws the card so install replaces start and
                // delete.
                await Courses.DeleteLesson(focusItem, null);
                Init();
            }
        }


        /// <summary>
        /// Sizes are taken from the width less a 40-pixel margin; a width of 1000 gives cards of
        /// 960, titles of 800, the lesson title 784 and the essay box 930.
        /// </summary>
        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            double w = width - 40;
            this.MainInfoTitle.Width = w - 160;
            this.MainInfoDescription.Width = w - 160;
            this.ResourceInfoDescription.Width = w - 160;
            this.ResourceInfoTitle.Width = w - 160 - 16;
            this.EssayInfoText.Width = w - 30;
            this.MainInfoMessage.Width = w - 10;
            this.pagesList.Width = (w - 10);
            this.bSection1.Width = w;
            this.bResourceInfo.Width = w;
            this.bFileInfo.Width = w;
            this.bEssayInfo.Width = w;
        }

        public void OnShow()
        {
            // Localized labels and progress colours are set before Init so the first drawing
            // already uses them.
            this.MainInfoSendToTeacher.Content = Helpers.CreateIconButtonContent("appbar.cabinet.out.png", Local.LK("LessonButtonSendToTeacher"), false, false);
            this.ResourceInfoInstallProgress.Foreground = new SolidColorBrush(ItemInfo.downloadProgressColor);
            this.ResourceInfoInstallProgress.Background = new SolidColorBrush(ItemInfo.downloadProgressBackground);
            this.ResourceInfoInstallProgress.BorderBrush = new SolidColorBrush(ItemInfo.downloadProgressBorder);
            this.ResourceInfoInstallText.Foreground = new SolidColorBrush(ItemInfo.downloadProgressColor);
            this.ResourceInfoInstallBlock.BorderBrush = new SolidColorBrush(ItemInfo.downloadProgressColor);

            ResourceInfoStart.Content = Helpers.CreateIconButtonContent("appbar.page.edit.png", Local.LK("LessonButtonRun"), false, false);
            ResourceInfoHeader.Text = Local.LK("AssignmentResourceTitle");
            AssTitle.Text = Local.LK("AssignmentsListTitle");
            ResourceInfoDelete.Content = Helpers.CreateIconButtonContent("appbar.page.delete.png", Local.LK("LessonButtonDelete"), false, false);
            FileInfoUpload.Content = Helpers.CreateIconButtonContent("appbar.cloud.upload.png", Local.LK("FileUploadSelectFile"), false, false);
            FileInfoDelete.Content = Helpers.CreateIconButtonContent("delete.png", Local.LK("LessonButtonDelete"), false, false);
            FileInfoTitle.Text = Local.LK("FileUpload");
            EssayInfoTitle.Text = Local.LK("EssayTitle");
            EssayInfoUpload.Content = Helpers.CreateIconButtonContent("appbar.cloud.upload.png", Local.LK("EssaySave"), false, false);

            Init();
        }

        /// <summary>
        /// Nothing needs to be released when the page closes.
        /// </summary>
        public async System.Threading.Tasks.Task OnClose(bool closeApp)
        {
            
        }
        public async System.Threading.Tasks.Task OnClose()
        {
            
        }
        public Page GetPage()
        {
            return this;
        }
        public void OnKeyDown(Key key) { }

        /// <summary>
        /// A positive result hides the whole install block; otherwise only the bar is hidden and
        /// the last message stays visible. Init then redraws the lesson card.
        /// </summary>
        public void OnInstallEnd(int result)
        {
            if (result > 0)
                ResourceInfoInstallBlock.Visibility = Visibility.Collapsed;
            else
                ResourceInfoInstallProgress.Visibility = Visibility.Collapsed;
            Init();
        }
        public void SetProgress(int value)
        {
            // The bar may have been hidden by an earlier failed install, so it is shown again with
            // each update.
            ResourceInfoInstallProgress.Visibility = Visibility.Visible;
            ResourceInfoInstallProgress.Value = value;
        }
        public void SetMessage(string text)
        {
            this.ResourceInfoInstallText.Text = text;
        }
        public ProgressBar GetProgress()
        {
            return this.ResourceInfoInstallProgress;
        }
        /// <summary>
        /// Any failure while picking or opening the file is swallowed and nothing is added.
        /// </summary>
        private async void Button_ClickUploadFile(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Filter = "*.*|*.*";
                dialog.Title = Local.LK("FileUploadSelectFile");
                if (dialog.ShowDialog() == true)
                {
                    // The stream stays open because it is handed to the FileInfo for the upload.
                    FileStream file = File.OpenRead(dialog.FileName);
                    if (file != null)
                    {
                        // Date and time parts are not zero-padded, so report.pdf picked at 9:05:07
                        // gets an id ending in -9-5-7.pdf after the date parts.
                        string tmpName = System.IO.Path.GetFileNameWithoutExtension(dialog.SafeFileName) + "-" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "-" + DateTime.Now.Hour + "-" + DateTime.Now.Minute + "-" + DateTime.Now.Second + System.IO.Path.GetExtension(dialog.FileName);

                        // This FileInfo takes the assignment id and carries the upload id, the
                        // display name, a status and the open stream.
                        FileInfo fi = new FileInfo(focusItem.id);
                        fi.id = tmpName;
                        fi.name = dialog.SafeFileName;
                        fi.status = FileInfoStatus.Uploading;
                        fi.file = file;
                        // The file is listed and the view rebuilt before UploadFile so the
                        // progress indicator shows while uploading.
                        focusItem.files.Add(fi);
                        BuildFilesView();
                        ItemInfo.UploadFile(fi, focusItem);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// After confirmation every file in the list is passed to DeleteFile; this handler does not
        /// rebuild the file view itself.
        /// </summary>
        private async void DelFile_Tapped(object sender, RoutedEventArgs e)
        {
            string message = Local.LK("FileUploadDeleteFileConfirmation");
            if (System.Windows.MessageBox.Show(message, "", System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (focusItem.files != null && focusItem.files.Count > 0)
                {
                    foreach (FileInfo fi in focusItem.files)
                    {
                        ItemInfo.DeleteFile(fi, focusItem);
                    }
                }
            }
        }
        /// <summary>
        /// Resets the name and progress first, then appends each file's name with no separator;
        /// DataContext ends up as the last file in the list. Progress shows if any file is
        /// uploading or downloading.
        /// </summary>
        public void BuildFilesView()
        {
            FileInfoName.Content = "";
            FileInfoProgress.Visibility = Visibility.Collapsed;
            if (focusItem.files != null && focusItem.files.Count > 0)
            {                
                foreach (FileInfo fi in focusItem.files)
                {
                    FileInfoName.Content += fi.name;
                    FileInfoName.DataContext = fi;

                    if(fi.status == FileInfoStatus.Uploading || fi.status == FileInfoStatus.Downloading)
                    {
                        FileInfoProgress.Visibility = Visibility.Visible;
                    }
                }
            }
            // Delete is offered only while not started or ongoing and at least one file exists.
            FileInfoDelete.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && focusItem.files != null && focusItem.files.Count > 0) ? Visibility.Visible : Visibility.Collapsed;

            // Single-access assignments with a file allow neither another upload nor a delete.
            if(focusItem.singleAccess && focusItem.files != null && focusItem.files.Count > 0)
            {
                FileInfoUpload.Visibility = Visibility.Collapsed;
                FileInfoDelete.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Marks the clicked file as downloading and redraws, opens it, then marks it uploaded and
        /// redraws again.
        /// </summary>
        private async void Link_Click(object sender, RoutedEventArgs e)
        {
            Button hl = sender as Button;
            FileInfo fi = (FileInfo)hl.DataContext;
            fi.status = FileInfoStatus.Downloading;
            BuildFilesView();
            ItemInfo.ShowFile(fi);
            fi.status = FileInfoStatus.Uploaded;
            BuildFilesView();
        }


        /// <summary>
        /// Copies each edit into the item and flags it changed; save is enabled unless the state is
        /// submitted, completed or archived.
        /// </summary>
        private void EssayText_TextChanged(object sender, TextChangedEventArgs e)
        {
            focusItem.essayText = EssayInfoText.Text;
            EssayInfoUpload.IsEnabled = !(focusItem.stateCode == ItemInfo.ASS_STATE.SUBMITTED || focusItem.stateCode == ItemInfo.ASS_STATE.COMPLETED || focusItem.stateCode == ItemInfo.ASS_STATE.ARCHIVED);
            focusItem.essayTextChanged = true;
        }

        /// <summary>
        /// Text and save are disabled while AssignText runs; afterwards save follows the item's
        /// changed flag, and if that flag is still set the data is stored offline.
        /// </summary>
        private async void Button_ClickEssaySave(object sender, RoutedEventArgs e)
        {
            EssayInfoProgress.Visibility = Visibility.Visible;
            EssayInfoText.IsEnabled = false;
            EssayInfoUpload.IsEnabled = false;
            await ItemInfo.AssignText(focusItem);
            EssayInfoProgress.Visibility = Visibility.Collapsed;
            EssayInfoText.IsEnabled = true;
            EssayInfoUpload.IsEnabled = focusItem.essayTextChanged;
            if(focusItem.essayTextChanged == true)
            {
                ItemInfo.SaveOfflineData();
            }
        }

        /// <summary>
        /// After confirmation the state is set to submitted, and the page is redrawn only when that
        /// call returns true.
        /// </summary>
        private async void SendToTeacher_Click(object sender, RoutedEventArgs e)
        {
            string message = Local.LK("LessonSendRes");
            if (System.Windows.MessageBox.Show(message, "", System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (await Assignments.SetAssStateSubmit(focusItem))
                {
                    Init();
                }
            }
        }


        /// <summary>
        /// Clicking the grid behaves like the start button.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PlayResource();
        }

        /// <summary>
        /// page_number is 1-based and the browser takes a 0-based page, so tapping page "3" opens
        /// page 2.
        /// </summary>
        private async void PageTapped(object sender, MouseButtonEventArgs e)
        {
            ListViewItem gv = sender as ListViewItem;
            PageResults item = (PageResults)gv.DataContext;
            m_Browser.Init(focusItem, Int32.Parse(item.page_number) - 1);
            await MainWindow.SetPage(m_Browser);
        }

    }
}
