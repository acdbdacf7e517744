/*
 * An About page that fills its header, body text and button caption with localized strings each
 * time it is shown. Its button passes a fixed address to Process.Start. A single shared instance
 * is created when the class is first used. Its size, close and key hooks do nothing.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace garteBex.About
{
    /// <summary>
    /// Interaction logic for about.xaml
    /// </summary>
    public partial class About : Page, AppPageContent
    {
        /// <summary>
        /// Shared instance, built once when the type initializes, so its constructor runs then.
        /// </summary>
        public  static  About  m_about = new About();
        public About()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the named TopMargin element.
            TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);
            
        }
        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
        }
        public void OnShow()
        {
            // Texts are reassigned on every show, so the latest localization is picked up.
            PageTitle.Text = Local.LK("AboutHeader");
            AboutText.Text = Local.LK("AboutText");
            AboutButton.Content = Local.LK("AboutButton");

            // If the resource key is absent, the as-cast yields null and the button falls back to
            // its default style.
            AboutButton.Style = Resources["mButtonDarkBlue"] as Style;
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

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            string st= "https://publisher.example/public/terms-of-use";
            System.Diagnostics.Process.Start(st);
        }
    }
}
