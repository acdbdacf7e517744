/*
 * Shows one lesson or file item with its saved results and its install, run and delete controls.
 * OnShow sets the localized captions and calls Init, which fills the text fields, starts
 * LoadResults without waiting for it, and picks which buttons show from the item's flags.
 * LoadResults gets the icon, downloads resources if needed, loads lessonState and totals the
 * results per page. During an install, Courses.courses calls SetProgress, SetMessage and
 * OnInstallEnd on this page, which also update the parent list's elements named "progr",
 * "progrVal" and "name" followed by the item id. focusItem must be set before OnShow.
 */
namespace garteBex.Lesson {
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.IO;
    using System.Windows.Input;
	using System.Windows.Media.Animation;
	using System.IO.Compression;
	using System.Globalization;
	using System.Windows.Threading;

	public partial class LessonDetails_PrinonoFenrorix : Page, AppPageContent, DownloadProcess {

		/// <summary>
		/// Every method reads this item; Init does nothing while it is null.
		/// </summary>
		public ItemInfo focusItem = null;
		/// <summary>
		/// Kept across Init calls and reloaded by each LoadResults; its m_pages list drives the
		/// totals and the per-page list.
		/// </summary>
		LessonState lessonState = new LessonState();
		static int tryCount = 0;

		public LessonDetails_PrinonoFenrorix() {
			this.DataContext = this;
			InitializeComponent();
		}

		/// <summary>
		/// GetIcon reads focusItem.icon, so it only matches courseItem because Init passes
		/// focusItem. The icon is loaded before it is read, and missing resources are downloaded
		/// before lessonState.Load reads them.
		/// </summary>
		async Task LoadResults(ItemInfo courseItem) {
			await Courses.LoadItemIcon(courseItem, true);
			BitmapImage icon = Helpers.GetIcon(focusItem.icon, "default_course_icon.png");
			cmImage.Source = icon;

			if (!courseItem.isDownloaded) {
					await Courses.DownloadItemResources(courseItem, false);
			}
			await lessonState.Load(courseItem);
			UpdateProgress.Visibility = System.Windows.Visibility.Collapsed;

			// show results
			if (focusItem.modifiedDate != DateTime.MinValue) {
				// add pages with results
				//			parse pages list
				pagesRes.Visibility = lessonState.m_pages.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
				// The delete-results button appears only when per-page results exist.
				delButton.Visibility = lessonState.m_pages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
				cmmDateVal.Text = focusItem.modifiedDate.ToString("G", 
					DateTimeFormatInfo.CurrentInfo);

				cmScoreTxt.Text = Local.LK("LessonScore");

				double totalTime = 0;
				int errorsCount = 0;
				int checksCount = 0;
				int mistakesCount = 0;
				double score = 0;

				// Each field is parsed in its own try, so one unreadable value adds nothing and
				// the rest still count. The score is averaged over all pages, including unparsable
				// ones: Results "80", "x", "60" give (80+0+60)/3 ≈ 46.7. Times and counts are
				// summed.
				if (lessonState.m_pages.Count > 0) {
					for (int tt = 0; tt < lessonState.m_pages.Count; tt++) {
						try {
							score += double.Parse(lessonState.m_pages[tt].Result);
						} catch { }
						try {
							totalTime += double.Parse(lessonState.m_pages[tt].time);
						} catch { }
						try {
							errorsCount += int.Parse(lessonState.m_pages[tt].errors_count);
						} catch { }
						try {
							checksCount += int.Parse(lessonState.m_pages[tt].checks_count);
						} catch { }
						try {
							mistakesCount += int.Parse(lessonState.m_pages[tt].mistake_count);
						} catch { }
					}
					score /= lessonState.m_pages.Count;
				} else {
					// With no pages, lesson-level values are used: time comes from
					// lessonState.spentTime, or courseItem.spentTime if that fails to parse.
					// Counts come from the item's strings and stay 0 when unreadable.
					try {
						totalTime = double.Parse(lessonState.spentTime);
					} catch {
						try {
							totalTime = double.Parse(courseItem.spentTime);
						} catch { }
					}
					try {
						score = double.Parse(focusItem.score);
					} catch { }

					try {
						errorsCount = int.Parse(focusItem.errorsCount);
					} catch { }
					try {
						checksCount = int.Parse(focusItem.checksCount);
					} catch { }
					try {
						mistakesCount = int.Parse(focusItem.mistakesCount);
					} catch { }
				}

				cmProgressRing.Visibility = System.Windows.Visibility.Collapsed;

				// update view
				cmScoreVal.Text = focusItem.ResultPercent;
				// The bar takes the score computed here, while the text above it shows the item's
				// own ResultPercent.
				cmScoreProg.Foreground = new SolidColorBrush(ItemInfo.progressColor);
				cmScoreProg.Background = new SolidColorBrush(ItemInfo.progressBackground);
				cmScoreProg.Value = score;

				cmErrorsCountTxt.Text = Local.LK("LessonErrors");
				cmErrorsCountVal.Text = errorsCount.ToString();
				cmChecksCountTxt.Text = Local.LK("LessonChecks");
				cmChecksCountVal.Text = checksCount.ToString();
				cmMistakesCountTxt.Text = Local.LK("LessonMistakes");
				cmMistakesCountVal.Text = mistakesCount.ToString();
				cmmDateTxt.Text = Local.LK("LessonDate");
				cmmTotalTime.Text = Local.LK("LossonTotalTime");

				// The total time is read as milliseconds, so 90000 becomes 1 minute 30 seconds.
				TimeSpan ts = TimeSpan.FromMilliseconds(totalTime);
				cmmTotalTimeVal.Text = Helpers.FormatTime(ts, true);

				// Fills pagesList; tapping an entry goes to PageTapped, which opens that page in
				// the browser.
				lessonState.BuildView(pagesList, PageTapped);

				// results
				if (App.pridaZaVersion != pridaZaVersion.mTalent) {
					// The first results block is hidden only for the mTalent build.
					ResultsBlock1.Visibility = System.Windows.Visibility.Visible;
				} else {
					ResultsBlock1.Visibility = System.Windows.Visibility.Collapsed;
				}
				ResultsBlock2.Visibility = System.Windows.Visibility.Visible;
			} else {
				// No saved results: nothing of an earlier item or of deleted results stays shown.
				ResultsBlock1.Visibility = ResultsBlock2.Visibility = delButton.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Called again after an install ends and after deletions, so every control it sets is
		/// reset from focusItem's current state.
		/// </summary>
		public void Init() {
			if (focusItem == null) return;

			LessDescr.HorizontalAlignment = HorizontalAlignment.Center;
			LessDescr.Text = Local.LK("CoursesTitleFENRORIX");
			LessonTitle.Text = focusItem.Name;
			ParentTitle.Text = focusItem.parent.Name;
			// DateTime.MinValue marks a missing due date and gives empty text.
			Validity.Text = focusItem.dueDate != DateTime.MinValue ? focusItem.dueDate.ToString("G",
				DateTimeFormatInfo.CurrentInfo) : "";

			// The description is put inside a small HTML document with a UTF-8 meta tag and a
			// Calibri 11pt style. The block is hidden when the description is empty.
			mDescr.NavigateToString(@"<html>
                            <head><style>body { font-size: 11pt; font-family: 'Calibri',sans-serif; }</style></head>
                            <META http-equiv=Content-Type content='text/html;charset=utf-8'>
                                <body>" + focusItem.description + "</body></html>");
			mDescrBlock.Visibility = focusItem.description.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

			// File resources get a plain "get" caption; lessons show the install caption followed
			// by the formatted size.
			installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", focusItem.resourceType == "file" ?
				Local.LK("ResourceGetButton") : Local.LK("LessonButtonInstall") + " " + Helpers.FormatFileSize(focusItem.size), false, false);
			runButton.Content = Helpers.CreateIconButtonContent("appbar.page.edit.png", focusItem.resourceType == "file" ?
				Local.LK("ResourceOpenButton") : Local.LK("LessonButtonRun"), false, false);

			// Not awaited: Init goes on at LoadResults' first await, and the results fill in later
			// on the UI thread.
			LoadResults(focusItem);

			installProgress.Foreground = new SolidColorBrush(ItemInfo.downloadProgressColor);
			installProgress.Background = new SolidColorBrush(ItemInfo.downloadProgressBackground);
			installProgress.BorderBrush = new SolidColorBrush(ItemInfo.downloadProgressBorder);

			installMessage.Foreground = new SolidColorBrush(ItemInfo.downloadProgressColor);
			installProgVal.Foreground = new SolidColorBrush(ItemInfo.downloadProgressColor);
			installProgBlock.BorderBrush = new SolidColorBrush(ItemInfo.downloadProgressColor);
			installProgVal.Visibility = System.Windows.Visibility.Collapsed;

			// install
			bool installIsVisible = true;
			// Expired items ("1") never show install, and items whose device was reached hide only
			// the sub-block. Installed items (non-empty indexUrl) hide install unless a newer
			// version exists.
			if (focusItem.expired == "1") {
				installIsVisible = false;
			} else {
				if (focusItem.deviceReached) {
					installSubblock.Visibility = System.Windows.Visibility.Collapsed;
                }
			}
			if (focusItem.indexUrl.Length > 0 && !focusItem.isNewLessonVersion)
				installIsVisible = false;

			// If the page is reopened during an install, the progress block stays visible and the
			// install button stays disabled.
			if (focusItem.installInProgress) {
				installProgBlock.Visibility = System.Windows.Visibility.Visible;
				installButton.IsEnabled = false;
			} else {
				installButton.IsEnabled = true;
			}
			runButton.Visibility = focusItem.isNewLessonVersion ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			delButton.IsEnabled = true;
			delResButton.IsEnabled = true;
			// A newer version replaces the install caption with a red "update" button showing the
			// size, and hides the run button.
			if (focusItem.isNewLessonVersion) {
				installButton.Style = (Style)Resources["mButtonRed"];
				installButton.Content = Helpers.CreateIconButtonContent("appbar.page.download.png", Local.LK("LessonButtonUpdate") +
					" " + Helpers.FormatFileSize(focusItem.size), false, false);
			}
			if (focusItem.type == ItemType.file) {
				delButton.Visibility = System.Windows.Visibility.Collapsed;
			}
			cmInstall.Visibility = installIsVisible ? Visibility.Visible : Visibility.Collapsed;
			// Run shows only for an installed item with no pending update.
			cmRun.Visibility = focusItem.indexUrl.Length > 0 && !focusItem.isNewLessonVersion ? Visibility.Visible : Visibility.Collapsed;
		}
		public void OnSizeChanged(double width, double height, bool isHorizontal) {
			// Leaves margins of 20 and 30 inside the given width.
			pagesList.Width = width - 20;
			LessonTitle.Width = width - 30;
		}

		/// <summary>
		/// Captions are set before Init so they follow the current language each time the page is
		/// shown.
		/// </summary>
		public void OnShow() {
			delButton.Content = Helpers.CreateIconButtonContent("appbar.page.delete.png", Local.LK("LessonButtonDeleteScore"), false, false);
			delResButton.Content = Helpers.CreateIconButtonContent("delete.png", Local.LK("LessonButtonDelete"), false, false);
			pagesRes.Text = Local.LK("LessonDeatilScore");
			TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);

			Init();
		}

		public async Task OnClose(bool closeApp) {
		}

		public Page GetPage() {
			return this;
		}

		public void OnKeyDown(System.Windows.Input.Key key) {
		}


		//
		// download process
		//
		public void OnInstallEnd(int result) {
			// A result above zero means success and hides the progress block; otherwise it stays
			// visible with its message.
			if (result > 0) installProgBlock.Visibility = System.Windows.Visibility.Collapsed;

			// Cleared before Init so Init enables the install button again.
			focusItem.installInProgress = false;
			Init();

			InstallProgress.Visibility = System.Windows.Visibility.Collapsed;

			// update items
			AppPageContent page = focusItem.GetParentView();
			if (page != null) {
				// The parent list names its elements by a prefix plus the item id, so they are
				// found by name in its logical tree.
				object o = System.Windows.LogicalTreeHelper.FindLogicalNode(page.GetPage(), "progrVal" + focusItem.id);
				if (o != null) {
					((TextBlock)o).Text = focusItem.ResultPercent;
					((TextBlock)o).FontWeight = FontWeights.Bold;
					((TextBlock)o).Foreground = new SolidColorBrush(focusItem.indexUrl.Length > 0 ? ItemInfo.installedTextColor : ItemInfo.textColor);
				}
				o = System.Windows.LogicalTreeHelper.FindLogicalNode(page.GetPage(), "progr" + focusItem.id);
				{
					Border bor = o as Border;
					if (bor != null) {
						Courses.SetProgress(bor, focusItem.score,
							new SolidColorBrush(focusItem.indexUrl.Length > 0 ? ItemInfo.downloadProgressColor :
							ItemInfo.progressUninstColor));
					}
				}
				o = System.Windows.LogicalTreeHelper.FindLogicalNode(page.GetPage(), "name" + focusItem.id);
				if (o != null && result > 0) {
					((TextBlock)o).FontWeight = FontWeights.Bold;
					((TextBlock)o).Foreground = new SolidColorBrush(ItemInfo.installedTextColor);
				}
			}
			// Marks the parent so it knows its contents changed.
			focusItem.parent.isDirty = true;
		}

		public void SetProgress(int value) {
			AppPageContent page = focusItem.GetParentView();
			// The parent list's bar and percent are updated only while that list is the current
			// page; this page's own bar is always updated.
			if (MainWindow.m_MainPage.currentPage == page) {
				object o = System.Windows.LogicalTreeHelper.FindLogicalNode(page.GetPage(), "progr" + focusItem.id);
				if (o != null) {
					Border bor = o as Border;
					if (bor != null) {
						Courses.SetProgress(bor, value.ToString(), new SolidColorBrush(ItemInfo.progressInstallColor));
					}
				}
				o = System.Windows.LogicalTreeHelper.FindLogicalNode(page.GetPage(), "progrVal" + focusItem.id);
				if (o != null) ((TextBlock)o).Text = value.ToString() + " %";
			}

			InstallProgress.Visibility = System.Windows.Visibility.Visible;
			installProgress.Value = value;
			installProgVal.Text = value.ToString() + " %";
		}

		public void SetMessage(string text) {
			installMessage.Text = text;
		}

		public ProgressBar GetProgress() {
			return installProgress;
		}

		//
		// handlers
		//
		private async void Button_ClickInstall(object sender, RoutedEventArgs e) {
			// Checked before any button is disabled, so with no network the page stays as it was.
			if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) {
				MessageBox.Show(Local.LK("LessonInstallInternetConnection"), "", MessageBoxButton.OK);
				return;
			}
			// These buttons are enabled again by Init when OnInstallEnd runs.
			installButton.IsEnabled = false;
			installProgBlock.Visibility = System.Windows.Visibility.Visible;
			delButton.IsEnabled = false;
			delResButton.IsEnabled = false;

			// This page is passed as the DownloadProcess that receives progress; the call is not
			// awaited.
			Courses.courses.InstallLessonWithProgress(focusItem, this);
		}

		private async void Button_ClickRun(object sender, RoutedEventArgs e) {
			Run(focusItem);
		}

		/// <summary>
		/// A page of -1 is the default passed to Browser.Init. Files live in appDataFolder as the
		/// id plus the title's extension: id "42" with title "notes.pdf" opens "42.pdf". Failures
		/// are ignored.
		/// </summary>
		public static async void Run(ItemInfo focusItem, int page = -1) {
			// run as file
			if (focusItem.type == ItemType.file) {
				try {
					string tmpPath = focusItem.id + Path.GetExtension(focusItem.title);
					Helpers.OpenWithDefaultProgram(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));
				} catch { }
			} else {
				Browser.m_Browser.Init(focusItem, page);
				await MainWindow.SetPage(Browser.m_Browser);
			}
		}

		private async void Button_ClickDeleteLesson(object sender, RoutedEventArgs e) {
			if (MessageBox.Show(Local.LK("LessonDeleteMessage"), Local.LK("LessonButtonDelete"),
				MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
				// delete file in files view
				if (focusItem.type == ItemType.file) {
					// Uses the same id plus extension path as Run. Clearing indexUrl marks the
					// file as not installed, so Init hides run. If the delete fails, the method
					// returns without refreshing.
					try {
						string tmpPath = focusItem.id + Path.GetExtension(focusItem.title);
						File.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));
						focusItem.indexUrl = "";
					} catch { return; }
				} else {
					// The wait dialog's progress bar is passed to DeleteLesson and the dialog is
					// hidden once it finishes.
					ProgressBar prog = MainWindow.ShowWaitDialog(Local.LK("DeleteResourceWaitDialog"), false);
					await Courses.DeleteLesson(focusItem, prog);
					MainWindow.HideWaitDialog();
				}
              	// Refreshes this page, then sets the item's name in the parent list back to normal
              	// weight and colour.
              	Init();
				AppPageContent parentView = focusItem.GetParentView();
          		if (parentView != null) {
              		object o = System.Windows.LogicalTreeHelper.FindLogicalNode(parentView.GetPage(), "name" + focusItem.id);
              		if (o != null) {
                  		((TextBlock)o).FontWeight = FontWeights.Normal;
						((TextBlock)o).Foreground = new SolidColorBrush(ItemInfo.textColor);
                  	}
              }
			}
		}

		private async void Button_ClickDelResults(object sender, RoutedEventArgs e) {
			if (MessageBox.Show(Local.LK("LessonDelResults"), Local.LK("LessonButtonDeleteScore"),
				MessageBoxButton.YesNo) == MessageBoxResult.Yes) {

				// After the results are deleted, Init reloads this page and the parent list's bar
				// and percent are refreshed from focusItem.
				await Courses.DeleteResults(focusItem);
				Init();
				AppPageContent parentView = focusItem.GetParentView();
				// With no parent view, only this page is refreshed.
				if (parentView == null) return;
				object o = System.Windows.LogicalTreeHelper.FindLogicalNode(parentView.GetPage(), "progr" + focusItem.id);
				Border bor = o as Border;
				if (bor != null) {
					Courses.SetProgress(bor, focusItem.score);
				}
				o = System.Windows.LogicalTreeHelper.FindLogicalNode(parentView.GetPage(), "progrVal" + focusItem.id);
				if (o != null) ((TextBlock)o).Text = focusItem.ResultPercent;
			}
		}

		private async void PageTapped(object sender, MouseButtonEventArgs e) {
			ListViewItem gv = sender as ListViewItem;
			PageResults item = (PageResults)gv.DataContext;
			// page_number is 1-based and Browser takes a 0-based index, so "3" opens index 2.
			Browser.m_Browser.Init(focusItem, int.Parse(item.page_number) - 1);
			await MainWindow.SetPage(Browser.m_Browser);
		}
	}
}
