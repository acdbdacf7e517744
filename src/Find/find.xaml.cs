/*
 * Searches course content for a typed term, started by the button or by Enter. The shared course
 * data fills a result container with hyperlink-styled buttons, each wired to this page's click
 * handler. Clicking a result greys it and opens the matching lesson or assignment list. Labels are
 * localized on each show.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace garteBex.Find
{
    /// <summary>
    /// Interaction logic for Find.xaml
    /// </summary>
    public partial class Find : Page, AppPageContent
    {
    	public static Find m_Find = new Find();
    	
    	public Find()
        {
            InitializeComponent();
        }
        public void OnSizeChanged(double width, double height, bool isHorizontal) { }

        public void OnShow()
        {
            FindTitle.Text = Local.LK("FindTitle");
            SearchTextLabel.Content = Local.LK("FindPlacoholder");
            SearchButton.Content = Helpers.CreateIconButtonContent("appbar.page.search.png", Local.LK("FindButton"), false, false);
        }

        public async Task OnClose(bool closeApp) { }

		public Page GetPage()
		{
			return this;
		}

		public void OnKeyDown(Key key)
        {}
		
		void SearchButton_Click(object sender, RoutedEventArgs e)
		{
            // An empty box runs no search and leaves earlier results as they are.
            if (SearchText.Text.Length > 0)
            {
                Style hyperlinkLikeButton = FindResource("HyperlinkLikeButton") as Style;
			    // The term is passed lowercased.
			    Courses.courses.Find(FindResContainer, FindResList_Click, SearchText.Text.ToLower(), hyperlinkLikeButton);
            }
		}

        void FindResList_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // Greys the clicked result so it reads as visited.
            button.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 200, 200, 200));
            // A DataContext of another type throws here, while null reaches the check below.
            ItemInfo itemInfo = (ItemInfo)button.DataContext;
            if (itemInfo != null)
            {
                // Lessons, e-books and courses open in the lesson list and assignments in the
                // assignment list; any other type is ignored.
                if (itemInfo.type == ItemType.lesson || itemInfo.type == ItemType.ebook || itemInfo.type == ItemType.course)
                {
                    Lesson.LessonsList.SetPage(itemInfo);
                }
                else if (itemInfo.type == ItemType.assignment)
                {
                    Assignment.AssignmentsList.SetPage(itemInfo);
                }
            }
        }
        void SearchText_KeyDown(object sender, KeyEventArgs e)
        {

            // Null sender and args are harmless because the click handler uses neither.
            if (e.Key == Key.Return)
                SearchButton_Click(null, null);
        }
    }
}
