/*
 * Shows the list of courses, either grouped by sections or as a flat list, or an information block
 * when there is no content. OnShow rebuilds the chosen view from Courses.courses each time, and
 * OnClose empties it again. Tapping a course, or calling SetPage, creates a LessonsList for that
 * ItemInfo once, caches it on the item and navigates to it through MainWindow.SetPage.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace garteBex.Lesson
{
    /// <summary>
    /// Interaction logic for TableOfContents.xaml
    /// </summary>
    public partial class TableOfContents : Page, AppPageContent
    {
        /// <summary>
        /// Shared instance reused each time the page is shown.
        /// </summary>
        public static TableOfContents m_TableOfContents = new TableOfContents();

        public TableOfContents()
        {
            InitializeComponent();
            // Lets the XAML bind directly to members of this page.
            this.DataContext = this;
        }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            // Both lists are sized the same, leaving 20 units of margin.
            mCoursesList.Width = width - 20;
            CoursesListWithSections.Width = width - 20;
        }

        public void OnShow()
        {
            PageTitle.Text = Local.LK("CoursesTitle");
            NoContentInfo.Text = Local.LK("CoursesListNoContentinfo");
            NoContentInfo1.Text = Local.LK("CoursesListNoContentinfo1");
            NoContentInfoLink.Text = Local.LK("CoursesListNoContentinfoLink");
            NoContentInfo2.Text = Local.LK("CoursesListNoContentinfo2");

            // A count of 0 or 1 is treated as no content, which shows the information block and
            // hides both lists.
            int count = Courses.courses.m_courses.CountItems();

            NoContentInfoBlock.Visibility = count <= 1 ? Visibility.Visible : Visibility.Collapsed;

            mCoursesList.Items.Clear();

            // Both views are emptied and a full collection with finalizers is forced before
            // rebuilding, so the old item visuals can be released.
            CoursesListWithSections.Content = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();

            if (count > 1)
            {
                try
                {
                    // The sectioned view is used when at least one section exists; otherwise the
                    // flat list is built from the course items.
                    if (Courses.courses.sections.Count > 0)
                    {
                        Courses.BuildCoursesViewWithSections(CoursesListWithSections, ItemTapped);
                        CoursesListWithSections.Visibility = Visibility.Visible;
                        mCoursesList.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        Courses.BuildCoursesView(Courses.courses.m_courses, mCoursesList, ItemTapped);
                        CoursesListWithSections.Visibility = Visibility.Hidden;
                        mCoursesList.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception)
                    {

                    }
            }
            else
            {
                CoursesListWithSections.Visibility = Visibility.Hidden;
                mCoursesList.Visibility = Visibility.Hidden;
            }
        }

        public async Task OnClose(bool closeApp)
        {
            // Drops the built views and forces a collection, so a later OnShow starts from empty
            // views.
            mCoursesList.Items.Clear();
            CoursesListWithSections.Content = null;

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public Page GetPage()
        {
            return this;
        }

        public void OnKeyDown(Key key)
        {
        }

        /// <summary>
        /// The sectioned view raises this from a Border and the flat list from a ListViewItem; in
        /// both cases the DataContext holds the course's ItemInfo.
        /// </summary>
        private void ItemTapped(object sender, MouseButtonEventArgs e)
        {
            ItemInfo focus = null;

            if (sender is ListViewItem)
            {
                focus = (ItemInfo)((ListViewItem)sender).DataContext;
            }
            else if (sender is Border)
            {
                focus = (ItemInfo)((Border)sender).DataContext;
            }

            // Create the LessonsList view if it is not already created.
            if (focus.view == null)
            {
                var lessonList = new LessonsList();

                lessonList.focusItem = focus;

                focus.view = lessonList;
            }

            MainWindow.SetPage(focus.view);
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Opens the server's structure address through Process.Start.
            System.Diagnostics.Process.Start(App.currentServerAddress + "/structure");
        }

        /// <summary>
        /// Same navigation as ItemTapped, but for an item given by the caller.
        /// </summary>
        public void SetPage(ItemInfo focus)
        {
            // Create the LessonsList view if it is not already created.
            if (focus.view == null)
            {
                var lessonList = new LessonsList();

                lessonList.focusItem = focus;

                focus.view = lessonList;
            }

            MainWindow.SetPage(focus.view);
        }
    }
}
