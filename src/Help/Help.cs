/*
 * Shows a paged help screen of five image-and-text pages, with the text taken from localized
 * strings and images capped to fit the window height. OnShow fills the title and the five text
 * blocks, and CreateFormattedTextBlock turns bracket markup into normal and bold runs through
 * AddTextBlock. OnSizeChanged resizes the images, and OnKeyDown moves the FlipView between pages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace garteBex.Help
{
    /// <summary>
    /// Interaction logic for Help.xaml
    /// </summary>
    public partial class Help : Page, AppPageContent
    {
        public Help()
        {
            InitializeComponent();
            // The top strip takes its color from the shared ItemInfo value, so it matches other
            // pages that use the same value.
            TopMargin.Background = new SolidColorBrush(ItemInfo.prinono_TopLine);
        }

        /// <summary>
        /// Single shared instance built when the type first loads, so the page and its state are
        /// reused on every visit.
        /// </summary>
        public static Help m_help = new Help();

        public void OnSizeChanged(double width, double height, bool isHorizontal)
        {
            // Fixed space left for the title and text, so a height of 800 gives each image at most
            // 630.
            double offset = 170;
            Img1.MaxHeight = height - offset;
            Img2.MaxHeight = height - offset;
            Img3.MaxHeight = height - offset;
            Img4.MaxHeight = height - offset;
            Img5.MaxHeight = height - offset;
        }

        public void OnShow()
        {
            PageTitle.Text = Local.LK("HelpHeader");

            CreateFormattedTextBlock(HelpText1, Local.LK("HelpScreen1Text"));
            CreateFormattedTextBlock(HelpText2, Local.LK("HelpScreen2Text"));
            CreateFormattedTextBlock(HelpText3, Local.LK("HelpScreen3Text"));
            CreateFormattedTextBlock(HelpText4, Local.LK("HelpScreen4Text"));
            CreateFormattedTextBlock(HelpText5, Local.LK("HelpScreen5Text"));
        }

        /// <summary>
        /// Builds the bitmap from an application resource under the help assets folder, named by
        /// file.
        /// </summary>
        private void LoadImage(Image image, string file)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,,/Assets/Prinono/Help/" + file);
            bitmap.EndInit();
            image.Source = bitmap;
        }

        /// <summary>
        /// Text before a '[' is normal, text before a ']' is bold, and the trailing remainder is
        /// always normal; the brackets are dropped. "a [b] c" gives "a " normal, "b" bold and " c"
        /// normal, and adjacent brackets add empty runs.
        /// </summary>
        public static void CreateFormattedTextBlock(TextBlock text, string str)
        {
            // Clearing first lets OnShow run again without doubling the text.
            text.Inlines.Clear();
            int pos = 0;
            bool b = false;
            while (true)
            {
                int next = str.IndexOfAny(new char[] { '[', ']' }, pos);
                if (next < 0)
                {
                    AddTextBlock(text, str.Substring(pos, str.Length - pos), false);
                    return;
                }

                switch (str.ElementAt(next))
                {
                    case '[':
                        b = false;
                        break;
                    case ']':
                        b = true;
                        break;
                }

                AddTextBlock(text, str.Substring(pos, next - pos), b);

                pos = next + 1;
            }
        }

        public static void AddTextBlock(TextBlock text, string str, bool bold)
        {
            Run run = new Run() { Text = str, FontWeight = bold ? FontWeights.UltraBold : FontWeights.Normal };
            text.Inlines.Add(run);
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
            switch (key)
            {
                // Space cycles through the pages, so with five pages it goes from index 4 back to
                // 0.
                case Key.Space:
                    if (FlipView.SelectedIndex < FlipView.Items.Count - 1)
                        FlipView.SelectedIndex++;
                    else
                        FlipView.SelectedIndex = 0;
                    break;

                 // Right and Left stop at the last and first page instead of wrapping.
                 case Key.Right:
                    if (FlipView.SelectedIndex < FlipView.Items.Count - 1)
                        FlipView.SelectedIndex++;
                    break;

                 case Key.Left:
                    if (FlipView.SelectedIndex > 0)
                        FlipView.SelectedIndex--;
                    break;
            }
        }


    }
}
