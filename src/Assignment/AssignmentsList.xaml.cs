/*
 * A WPF page that lists assignments and opens a detail page when one is tapped. A single static
 * instance is created eagerly. OnShow localizes the texts, registers this page as the view of the
 * shared assignments root, shows the empty-state text when that root has no children, and rebuilds
 * the list with ItemTapped as its tap handler. OnSizeChanged adapts the title size, list width and
 * the panel orientation that the XAML reads through ItemsPanelOrientation.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace garteBex.Assignment
{
    /// <summary>
    /// Interaction logic for AssignmentsList.xaml
    /// </summary>
    public partial class AssignmentsList : Page, AppPageContent, INotifyPropertyChanged
    {
        public static AssignmentsList m_AssignmentsList = new AssignmentsList();
        public event PropertyChangedEventHandler PropertyChanged;

        Orientation gridOrientation = Orientation.Vertical;


        public AssignmentsList()
        {
            InitializeComponent();
            // Binding to the page itself lets the XAML read ItemsPanelOrientation.
            DataContext = this;
            TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);

        }
        public Orientation ItemsPanelOrientation { get { return gridOrientation; } }

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            // For example, a width of 650 gives size 25, while 700 gives 56.
            AssTitle.FontSize = (width < 700) ? 25 : 56;
            gridOrientation = isHorizontal ? Orientation.Horizontal : Orientation.Vertical;
            // Raising this notification is what makes the bound items panel pick up the new
            // orientation.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("ItemsPanelOrientation"));
            // Keeps a 20-unit margin, so a width of 800 gives a list width of 780.
            mAssList.Width = width - 20;
        }


        public void OnShow()
        {
            AssTitle.Text = Local.LK("AssignmentsListTitle");
            NoContentInfo.Text = Local.LK("AssignmentsListNoContentinfo");

            Assignments.assignments.m_assignments.view = this;

            NoContentInfo.Visibility = Assignments.assignments.m_assignments.m_childItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Clears the old entries so the rebuild starts from an empty list.
            mAssList.Items.Clear();
            Assignments.BuildAssView(mAssList,ItemTapped);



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

        public void ItemTapped(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            ListViewItem sen = sender as ListViewItem;
            // Expects the sender to be a ListViewItem whose DataContext is an ItemInfo.
            ItemInfo focusItem = (ItemInfo)sen.DataContext;
            SetPage(focusItem);

        }
        public static void SetPage(ItemInfo item)
        {

            // The detail page is created once per item and stored in item.view, so later taps
            // reuse it.
            if (item.view == null) // Inits chapter view
            {
                AssignmentDetails assignment = new AssignmentDetails();
                assignment.focusItem = item;
                item.view = assignment;
            }

            MainWindow.SetPage(item.view);
        }
    }

}
