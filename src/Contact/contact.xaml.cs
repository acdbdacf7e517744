/*
 * Fills the page's title, body text and button with localized strings each time it is shown, and
 * opens a web contact page when the button is clicked. The other page callbacks do nothing, and
 * one shared instance is kept in a static field.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace garteBex.Contact
{
    /// <summary>
    /// Interaction logic for Contact.xaml
    /// </summary>
    public partial class Contact : Page, AppPageContent
    {
        public static Contact m_contact = new Contact();

        public Contact()
        {
            InitializeComponent();
        }
        public void OnSizeChanged(double width, double height, bool isHorizontal) { }

        public void OnShow()
        {
            PageTitle.Text = Local.LK("ContactHeader");
            ContactText.Text = Local.LK("ContactText");
            ContactButton.Content = Local.LK("ContactButton");
            // The style comes from the page's own resources, and the cast gives null if that entry
            // is not a Style.
            ContactButton.Style = Resources["mButtonDarkBlue"] as Style;
        }

        public async Task OnClose(bool closeApp) { }

        public Page GetPage()
		{
			return this;
		}

		public void OnKeyDown(Key key)
        {}

        void ContactButton_Click(object sender, RoutedEventArgs e)
		{
            string target = "https://support.example/public/contact-us";
            System.Diagnostics.Process.Start(target);
		}
    }
}
