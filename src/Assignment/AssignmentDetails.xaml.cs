/*
 * Shows one assignment (the item in focusItem) as a WPF page: its main details and state, an
 * optional linked lesson with install, run and delete controls, uploaded files, external resources
 * and an essay editor. OnShow sets button captions and localized titles, then calls Init, which
 * loads the lesson state and rebuilds every section from focusItem. Init runs again after each
 * action that may change the item: installing, deleting the lesson, submitting to the teacher.
 * During an install, the page is passed as the progress receiver, so SetProgress, SetMessage and
 * OnInstallEnd drive the install block. Button captions must be set through OnShow before Init,
 * since Init only sets the install button's content.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace garteBex.Assignment
{
    public partial class AssignmentDetails : Page,  AppPageContent, DownloadProcess
    {
        /// <summary>
        /// Assignment to display; callers set it before OnShow, and Init does nothing while it is
        /// null.
        /// </summary>
        public ItemInfo focusItem = null;
        /// <summary>
        /// Reloaded for focusItem on every Init; its spentTime is the first source for the lesson's
        /// total time.
        /// </summary>
        private LessonState lessonState = new LessonState();

        /// <summary>
        /// The page is its own DataContext, so bindings in the XAML resolve against this page's
        /// members.
        /// </summary>
        public AssignmentDetails()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Rebuilds all sections from focusItem. It is async void, so callers cannot await it, and
        /// every control update below runs only after lessonState.Load completes. Rerunning it is
        /// how the page refreshes after install, delete or submit.
        /// </summary>
        private async void Init()
        {
            if (focusItem == null)
                return;

            await lessonState.Load(focusItem);

            // The install caption includes the formatted download size of the lesson.
            ResourceInfoInstall.Content = Helpers.CreateIconButtonContent(
                "appbar.page.download.png",
                Local.LK("LessonButtonInstall") + " " + Helpers.FormatFileSize(focusItem.size),
                false,
                false
            );

            // Single-access items show a notice here and also lock the essay and file upload
            // further down once content exists.
            if (focusItem.singleAccess)
            {
                MainInfoMessage.Text = Local.LK("SingleAccessMessage");
                MainInfoMessage.Visibility = System.Windows.Visibility.Visible;
            }
            else MainInfoMessage.Visibility = System.Windows.Visibility.Collapsed;

            DateTime dueDate = focusItem.dueDate;
            // DateTime.MinValue means no due date, so such items are never overdue; otherwise the
            // item is overdue once the due moment has passed.
            bool isOvertime = dueDate != DateTime.MinValue && dueDate < DateTime.Now;

            // Submitted and completed items get a light grey background on all four sections; any
            // other state stays white.
            Brush backgroundBrush = new SolidColorBrush(
               focusItem.stateCode == ItemInfo.ASS_STATE.SUBMITTED || focusItem.stateCode == ItemInfo.ASS_STATE.COMPLETED ?
               System.Windows.Media.Color.FromArgb(255, 240, 240, 240) : // #FFF0F0F0
               System.Windows.Media.Color.FromArgb(255, 255, 255, 255)   // #FFFFFFFF
            );
            Section1.Background = backgroundBrush;
            ResourceInfo.Background = backgroundBrush;
            FileInfo.Background = backgroundBrush;
            EssayInfo.Background = backgroundBrush;

            // Main info
            MainInfoTitle.Text = focusItem.title;
            MainInfoDescription.Text = focusItem.description;
            MainInfoClassTitle.Text = Local.LK("GlobalClass");
            // Class and subject fall back to an empty string when missing or empty.
            MainInfoClassValue.Text = (focusItem.className != null && focusItem.className.Length > 0) ? focusItem.className : "";
            MainInfoSubjectTitle.Text = Local.LK("GlobalSubject");
            MainInfoSubjectValue.Text = (focusItem.subjectName != null && focusItem.subjectName.Length > 0) ? focusItem.subjectName : "";
            MainInfoTeacherTitle.Text = Local.LK("LessonTeacher");
            MainInfoTeacherValue.Text = focusItem.teacher.Length > 0 ? focusItem.teacher : "";
            MainInfoEndDateTitle.Text = Local.LK("GlobalEndDate");
            // General date/time format in the current culture; left blank when there is no due
            // date.
            MainInfoEndDateValue.Text = focusItem.dueDate != System.DateTime.MinValue ? focusItem.dueDate.ToString("G", System.Globalization.DateTimeFormatInfo.CurrentInfo) : "";
            MainInfoStateTitle.Text = Local.LK("LessonState");

            ResourceInfoHeader.Text = Local.LK("AssignmentResourceTitle");

            System.Windows.Media.Imaging.BitmapImage src2 = new System.Windows.Media.Imaging.BitmapImage();
            src2.BeginInit();
            // The state icon is chosen by state code alone, even when the item is overdue.
            src2.UriSource = new Uri(Assignments.GetStateIcon(focusItem.stateCode));
            src2.EndInit();
            MainInfoStateIcon.Source = src2;

            // An overdue item reads as blocked whatever its state code says.
            MainInfoStateValue.Text = isOvertime ? Local.LK("LessonBlocked") : Assignments.GetStateText(focusItem.stateCode);
            MainInfoScoreTitle.Text = Local.LK("LessonScoreTotal");

            MainInfoScoreValue.Children.Clear();
            // Total grade shown as a 200-wide progress block; the lesson score below uses the same
            // helper with score.
            MainInfoScoreValue.Children.Add(Assignments.CreateProgressBlock(focusItem, 200, focusItem.grade));

            // Submitting is offered only while not started or ongoing and not overdue.
            MainInfoSendToTeacher.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && !isOvertime) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // A lesson section exists only when a lesson id is present; otherwise the whole
            // resource block is collapsed.
            if (focusItem.lessonId != null && focusItem.lessonId.Length > 0)
            {
                ResourceInfoIcon.Visibility = System.Windows.Visibility.Visible;
                ResourceInfo.Visibility = System.Windows.Visibility.Visible;

                // Resource info
                ResourceInfoTitle.Text = focusItem.lessonTitle;

                // Falls back to the default assignment icon when the item has no usable icon.
                System.Windows.Media.Imaging.BitmapImage src = Helpers.GetIcon(
                        focusItem.icon,
                        "default_assignment_icon.png"
                );
                ResourceInfoIcon.Source = src;
                ResourceInfoDescription.Text = focusItem.lessonDescription;
                ResourceInfoCheckCountTitle.Text = Local.LK("LessonChecks");
                ResourceInfoCheckCountValue.Text = focusItem.checksCount;
                ResourceInfoErrorsCountTitle.Text = Local.LK("LessonErrors");
                ResourceInfoErrorsCountValue.Text = focusItem.errorsCount;
                ResourceInfoMistakesCountTitle.Text = Local.LK("LessonMistakes");
                ResourceInfoMistakesCountValue.Text = focusItem.mistakesCount;
                ResourceInfoTimeTitle.Text = Local.LK("LossonTotalTime");
                // Total time is read as milliseconds: the locally loaded lesson state first, then
                // the item's own value when that gives 0 or cannot be parsed. Unparsable text
                // leaves 0 silently. For example "90000" becomes 1 minute 30 seconds.
                double totalTime = 0;
                try
                {
                    totalTime = double.Parse(lessonState.spentTime);
                }
                catch { }

                if (totalTime == 0 && focusItem.spentTime.Length > 0)
                {
                    try
                    {
                        totalTime = double.Parse(focusItem.spentTime);
                    }
                    catch { }
                }
                TimeSpan ts = TimeSpan.FromMilliseconds(totalTime);
                ResourceInfoTimeValue.Text = Helpers.FormatTime(ts, true);


                ResourceInfoScoreTitle.Text = Local.LK("LessonScore");
                ResourceInfoScoreValue.Children.Clear();
                ResourceInfoScoreValue.Children.Add(Assignments.CreateProgressBlock(focusItem, 200, focusItem.score));

                ResourceInfoStateValue.Text = "";

                // The install button shows only when the lesson is not expired, the device limit
                // is not reached, and it is not already present locally. When install is hidden,
                // run, delete and play show instead, so exactly one of the two groups is visible.
                bool installVisibility = true;
                if (focusItem.expired == "1")
                {
                    installVisibility = false;
                    ResourceInfoStateValue.Text = Local.LK("LessonExpired");
                }
                else
                {
                    if (focusItem.deviceReached)
                    {
                        ResourceInfoStateValue.Text = Local.LK("LessonDownloadReached");
                        installVisibility = false;
                    }
                }

                // A non-empty index URL with no newer lesson version counts as already installed.
                if (focusItem.indexUrl.Length > 0 && !focusItem.isNewLessonVersion)
                    installVisibility = false;

                // Re-enabled here because Button_ClickInstall disables it while an install runs.
                ResourceInfoInstall.IsEnabled = true;
                ResourceInfoInstall.Visibility = installVisibility ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                ResourceInfoStart.Visibility = !installVisibility ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                ResourceInfoDelete.Visibility = !installVisibility ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                ResourceInfoPlay.Visibility = !installVisibility ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            else
            {
                ResourceInfo.Visibility = System.Windows.Visibility.Collapsed;
            }

            // The file section appears only when uploads are allowed; upload is further limited to
            // open, non-overdue items.
            if (focusItem.allow_to_upload_file)
            {
                FileInfo.Visibility = System.Windows.Visibility.Visible;
                FileInfoUpload.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && !isOvertime) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                BuildFilesView();
            }
            else
            {
                FileInfo.Visibility = System.Windows.Visibility.Collapsed;
            }

            // External resources
            if (focusItem.externalResources != null)
            {
                // The list is rebuilt from focusItem.externalResources each time.
                ExternalResources.Visibility = System.Windows.Visibility.Visible;
                SetResources();
            }
            else
            {
                ExternalResources.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Essay info
            if (focusItem.enable_text_editor)
            {
                // Editing and saving are allowed only while the item is not started or ongoing and
                // not overdue. Save starts enabled only if there is an unsaved change from
                // earlier.
                EssayInfo.Visibility = System.Windows.Visibility.Visible;
                EssayInfoUpload.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && !isOvertime) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                EssayInfoUpload.IsEnabled = focusItem.essayTextChanged;
                EssayInfoText.IsReadOnly = (focusItem.stateCode != ItemInfo.ASS_STATE.NOT_STARTED && focusItem.stateCode != ItemInfo.ASS_STATE.ONGOING) || isOvertime;
                EssayInfoText.Text = focusItem.essayText;

                // single access files
                if (focusItem.singleAccess && focusItem.essayText.Length > 0)
                {
                    // A single-access essay that already has text is locked even if the state
                    // would allow editing.
                    EssayInfoText.IsReadOnly = true;
                    EssayInfoUpload.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                EssayInfo.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds one clickable tile (icon, optional installed badge, name) per external resource,
        /// replacing any tiles from an earlier call.
        /// </summary>
        private void SetResources()
        {
            ExternalResourcesContainer.Children.Clear();

            // Resource Info
            foreach (ExternalResourceInfo resource in focusItem.externalResources)
            {
                System.Windows.Controls.StackPanel panel = new StackPanel();
                panel.Orientation = System.Windows.Controls.Orientation.Vertical;
                panel.Margin = new System.Windows.Thickness(10);
                // If building a tile throws, the panel is still added with whatever children it
                // already has.
                try
                {
                    System.Windows.Controls.Grid iconGrid = new System.Windows.Controls.Grid();
                    System.Windows.Controls.Image icon = new System.Windows.Controls.Image();
                    System.Windows.Media.Imaging.BitmapImage src = Helpers.GetIcon(
                            resource.icon,
                            "appbar.skydrive.download.png"
                    );
                    icon.Source = src;
                    icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    icon.MaxWidth = 100;
                    icon.Margin = new System.Windows.Thickness(0, 0, 0, 6);

                    iconGrid.Children.Add(icon);

                    // Downloaded resources get an installed badge overlaid at the icon's
                    // bottom-right in the same grid cell.
                    if (resource.IsDownloaded())
                    {
                        System.Windows.Controls.Image installed = new System.Windows.Controls.Image();
                        System.Windows.Media.Imaging.BitmapImage src2 = new System.Windows.Media.Imaging.BitmapImage();
                        src2.BeginInit();
                        src2.UriSource = new Uri("pack://application:,,,/Assets/installed_lesson_icon.png");
                        src2.EndInit();
                        installed.Source = src2;
                        installed.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        installed.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        iconGrid.Children.Add(installed);
                    }

                    System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock();
                    title.Text = resource.name;
                    title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    title.TextWrapping = System.Windows.TextWrapping.Wrap;

                    panel.Children.Add(iconGrid);
                    panel.Children.Add(title);

                    // The click handler reads the resource back from DataContext instead of
                    // capturing the loop variable.
                    panel.DataContext = resource;

                    panel.MouseEnter += (sender, e) =>
                    {
                        panel.Cursor = System.Windows.Input.Cursors.Hand;
                    };

                    panel.MouseLeave += (sender, e) =>
                    {
                        panel.Cursor = System.Windows.Input.Cursors.Arrow;
                    };

                    panel.MouseDown += async (sender, e) =>
                    {
                        ExternalResourceInfo item = (ExternalResourceInfo)((StackPanel)sender).DataContext;

                        // When showing the resource reports true, the whole list is rebuilt so
                        // badges reflect the new download state.
                        if (await item.ShowResource())
                            SetResources();

                    };
                }
                catch
                {
                }

                ExternalResourcesContainer.Children.Add(panel);
            }
        }

        /// <summary>
        /// Opens the lesson browser only when the run button is visible, that is when the lesson is
        /// installed and usable; -1 is passed as the page argument.
        /// </summary>
        private void PlayResource()
        {
            if (ResourceInfoStart.Visibility == System.Windows.Visibility.Visible)
            {
                Lesson.Browser.m_Browser.Init(focusItem, -1);
                MainWindow.SetPage(Lesson.Browser.m_Browser);
            }
        }

        private void Button_ClickRun(object sender, System.Windows.RoutedEventArgs e)
        {
            this.PlayResource();
        }
        /// <summary>
        /// Without a network connection it only shows a message. Otherwise it resets and shows the
        /// progress block, disables the button, and hands this page to the install as its progress
        /// receiver; the call is not awaited, and completion arrives through OnInstallEnd.
        /// </summary>
        private async void Button_ClickInstall(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                System.Windows.MessageBox.Show(Local.LK("LessonInstallInternetConnection"), "", System.Windows.MessageBoxButton.OK);
                return;
            }

            ResourceInfoInstallText.Text = "";
            ResourceInfoInstallProgress.Value = 0;
            ResourceInfoInstall.IsEnabled = false;
            ResourceInfoInstallBlock.Visibility = System.Windows.Visibility.Visible;
            Courses.courses.InstallLessonWithProgress(focusItem, this);
        }
        /// <summary>
        /// After confirmed deletion, Init reruns so the install and run controls match the lesson's
        /// new state.
        /// </summary>
        private async void Button_ClickDeleteLesson(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(
                    Local.LK("LessonDeleteMessage"),
                    "",
                    System.Windows.MessageBoxButton.YesNo
                ) == System.Windows.MessageBoxResult.Yes)
            {
                await Courses.DeleteLesson(focusItem, null);
                Init();
            }
        }

        /// <summary>
        /// Fits text widths to the available area: 80 is taken off in horizontal layout, then 50
        /// more. For width 1000 horizontal, ownWidth is 870: lesson description 710, lesson title
        /// 694, main title and description 730 (the later assignments win), essay and message 860.
        /// </summary>
        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            double ownWidth = (isHorizontal ? width - 80 : width) - 50;
            MainInfoTitle.Width = ownWidth;
            MainInfoDescription.Width = ownWidth;
            ResourceInfoDescription.Width = ownWidth - 160;
            ResourceInfoTitle.Width = ownWidth - 160 - 16;
            MainInfoTitle.Width = ownWidth - 140;
            MainInfoDescription.Width = ownWidth - 140;

            EssayInfoText.Width = ownWidth - 10;
            MainInfoMessage.Width = ownWidth - 10;
        }

        /// <summary>
        /// Captions and colors are set here on each show, then Init fills the content, so focusItem
        /// must be set before this is called.
        /// </summary>
        public void OnShow()
        {
            MainInfoSendToTeacher.Content = Helpers.CreateIconButtonContent("appbar.cabinet.out.png", Local.LK("LessonButtonSendToTeacher"), false, false);
            ResourceInfoInstallProgress.Foreground = new SolidColorBrush(ItemInfo.progressColor);
            ResourceInfoInstallProgress.Background = new SolidColorBrush(ItemInfo.progressBackground);
            ResourceInfoStart.Content = Helpers.CreateIconButtonContent("appbar.page.edit.png", Local.LK("LessonButtonRun"), false, false);
            ResourceInfoDelete.Content = Helpers.CreateIconButtonContent("appbar.page.delete.png", Local.LK("LessonButtonDelete"), false, false);
            FileInfoUpload.Content = Helpers.CreateIconButtonContent("appbar.cloud.upload.png", Local.LK("FileUploadSelectFile"), false, false);
            FileInfoDelete.Content = Helpers.CreateIconButtonContent("delete.png", Local.LK("LessonButtonDelete"), false, false);

            FileInfoTitle.Text = Local.LK("FileUpload");
            ExternalResourcesTitle.Text = Local.LK("ExternalResources");
            EssayInfoTitle.Text = Local.LK("EssayTitle");
            EssayInfoUpload.Content = Helpers.CreateIconButtonContent("appbar.cloud.upload.png", Local.LK("EssaySave"), false, false);

            Init();
        }

        /// <summary>
        /// Closing needs no work from this page.
        /// </summary>
        public async System.Threading.Tasks.Task OnClose(bool closeApp)
        {
        }

        public Page GetPage()
        {
            return this;
        }

        /// <summary>
        /// The page does not react to keys.
        /// </summary>
        public void OnKeyDown(System.Windows.Input.Key key)
        {
        }

        /// <summary>
        /// Install finished with any result: hides the progress block and rebuilds so the button
        /// groups reflect whether the lesson is now present.
        /// </summary>
        public void OnInstallEnd(int result)
        {
            ResourceInfoInstallBlock.Visibility = System.Windows.Visibility.Collapsed;
            Init();
        }

        /// <summary>
        /// Progress value is passed straight to the bar; its range is whatever the bar is
        /// configured with.
        /// </summary>
        public void SetProgress(int value)
        {
            ResourceInfoInstallProgress.Value = value;
        }

        public void SetMessage(string text)
        {
            ResourceInfoInstallText.Text = text;
        }

        /// <summary>
        /// Gives the install code direct access to the progress bar.
        /// </summary>
        public System.Windows.Controls.ProgressBar GetProgress()
        {
            return ResourceInfoInstallProgress;
        }

        /// <summary>
        /// Lets the user pick any file, adds it to the item's list as uploading, refreshes the
        /// view, then starts the upload. The stored id is the base name plus
        /// "-year-month-day-hour-minute-second" and the original extension, with no zero padding
        /// (month 3 stays "3"). Any exception, including a failed open, is swallowed and leaves the
        /// list unchanged.
        /// </summary>
        private async void Button_ClickUploadFile(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();

                openFileDialog1.Filter = "*.*|*.*";
                openFileDialog1.Title = Local.LK("FileUploadSelectFile");

                if (openFileDialog1.ShowDialog() == true)
                {
                    System.IO.FileStream storageFile = System.IO.File.OpenRead(openFileDialog1.FileName);

                    if (storageFile != null)
                    {
                        string tmpName = System.IO.Path.GetFileNameWithoutExtension(openFileDialog1.SafeFileName) + "-" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Day.ToString() + "-" + DateTime.Now.Hour.ToString() + "-" + DateTime.Now.Minute.ToString() + "-" + DateTime.Now.Second.ToString() + System.IO.Path.GetExtension(openFileDialog1.FileName);
                        FileInfo fi = new FileInfo(focusItem.id);
                        fi.id = tmpName;
                        fi.name = openFileDialog1.SafeFileName;
                        fi.status = FileInfoStatus.Uploading;
                        fi.file = storageFile;

                        focusItem.files.Add(fi);
                        this.BuildFilesView();  // refresh view

                        ItemInfo.UploadFile(fi, focusItem);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// After confirmation, asks for deletion of every file in the item's list, not just one.
        /// </summary>
        private async void DelFile_Tapped(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(
                            Local.LK("FileUploadDeleteFileConfirmation"),
                            "",
                            System.Windows.MessageBoxButton.YesNo
                        ) != System.Windows.MessageBoxResult.Yes
            )
                return;

            if (focusItem.files != null && focusItem.files.Count > 0)
            {
                foreach (FileInfo file in focusItem.files)
                {
                    ItemInfo.DeleteFile(file, focusItem);
                }
            }
        }

        /// <summary>
        /// Shows all file names joined with no separator; the name button's DataContext ends up as
        /// the last file, which Link_Click opens. The progress indicator shows if any file is
        /// uploading or downloading.
        /// </summary>
        public void BuildFilesView()
        {
            FileInfoName.Content = "";
            FileInfoProgress.Visibility = System.Windows.Visibility.Collapsed;

            if (focusItem.files != null && focusItem.files.Count > 0)
            {
                foreach (FileInfo file in focusItem.files)
                {
                    FileInfoName.Content = FileInfoName.Content?.ToString() + file.name;
                    FileInfoName.DataContext = file;

                    if (file.status == FileInfoStatus.Uploading || file.status == FileInfoStatus.Downloading)
                    {
                        FileInfoProgress.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }

            // Deleting is offered only in not started or ongoing states and only when files exist.
            FileInfoDelete.Visibility = ((focusItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED || focusItem.stateCode == ItemInfo.ASS_STATE.ONGOING) &&
                (focusItem.files != null && focusItem.files.Count > 0)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Single-access items with a file already present lose both upload and delete.
            if (focusItem.singleAccess && focusItem.files != null && focusItem.files.Count > 0)
            {
                FileInfoUpload.Visibility = System.Windows.Visibility.Collapsed;
                FileInfoDelete.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Marks the clicked file as downloading, refreshes the view, opens it, then marks it
        /// uploaded and refreshes again.
        /// </summary>
        private async void Link_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var hl = sender as System.Windows.Controls.Button;
            FileInfo fi = (FileInfo)hl.DataContext;
            fi.status = FileInfoStatus.Downloading;
            this.BuildFilesView();

            ItemInfo.ShowFile(fi);

            fi.status = FileInfoStatus.Uploaded;
            this.BuildFilesView();

        }

        private void EssayText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Init setting the saved text is no edit.
            if (EssayInfoText.Text == focusItem.essayText) return;
            // Every real edit is written straight into focusItem and flagged as unsaved.
            focusItem.essayText = EssayInfoText.Text;
            // Saving is enabled unless the item is submitted, completed or archived.
            EssayInfoUpload.IsEnabled = !(focusItem.stateCode == ItemInfo.ASS_STATE.SUBMITTED || focusItem.stateCode == ItemInfo.ASS_STATE.COMPLETED || focusItem.stateCode == ItemInfo.ASS_STATE.ARCHIVED);
            focusItem.essayTextChanged = true;
        }

        /// <summary>
        /// Locks the editor and save button while the text is sent, then unlocks them. Save stays
        /// enabled only if the item still reports unsaved changes, and in that case the data is
        /// also stored offline.
        /// </summary>
        private async void Button_ClickEssaySave(object sender, System.Windows.RoutedEventArgs e)
        {
            EssayInfoProgress.Visibility = System.Windows.Visibility.Visible;
            EssayInfoText.IsEnabled = false;
            EssayInfoUpload.IsEnabled = false;

            await ItemInfo.AssignText(focusItem);

            EssayInfoProgress.Visibility = System.Windows.Visibility.Collapsed;
            EssayInfoText.IsEnabled = true;
            EssayInfoUpload.IsEnabled = focusItem.essayTextChanged;

            if (focusItem.essayTextChanged)
            {
                ItemInfo.SaveOfflineData();
            }
        }

        /// <summary>
        /// After confirmation, submits the item; Init reruns only on success, so state text,
        /// background and editability update.
        /// </summary>
        private async void SendToTeacher_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(Local.LK("LessonSendRes"), "", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
            {
                if (await Assignments.SetAssStateSubmit(focusItem))
                {
                    this.Init();
                }
            }
        }

        /// <summary>
        /// Clicking the lesson area behaves like the run button, including its visibility check.
        /// </summary>
        private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.PlayResource();
        }

        /// <summary>
        /// Opens the lesson browser for any item directly, at the given page (default -1), without
        /// the run-button check.
        /// </summary>
        public static void Run(ItemInfo item, int page = -1)
        {
            Lesson.Browser.m_Browser.Init(item, page);
            MainWindow.SetPage(Lesson.Browser.m_Browser);
        }
    }
}
