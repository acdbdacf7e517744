/*
 * Collapsible panel with a clickable header and chevron icon that hosts a caller-supplied
 * StackPanel. Init measures the body once and keeps its full height in Body.DataContext. Clicking
 * the header or the icon flips the visible flag, swaps the chevron and animates Body.Height
 * between zero and that stored height. After each animation the bodies of enclosing panels are
 * re-measured so nested panels make room.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace garteBex
{
    public partial class mExpander : UserControl
    {
        bool bodyVisible = true;
        public mExpander()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When bodyLinkActive is false, the header link is disabled and the icon and body are
        /// collapsed, so the panel shows only its header text.
        /// </summary>
        public void Init(string headerText, Color headerForeground, Color headerBackground, bool startVisible, StackPanel body, bool bodyLinkActive)
        {
            this.Header.Background = new SolidColorBrush(headerBackground);

            this.HeaderText.Text = headerText;
            this.HeaderText.Foreground = new SolidColorBrush(headerForeground);
            this.bodyVisible = startVisible;
            

            this.Body.Child = body;

            // The body is measured with unlimited space before it is rendered, which gives its
            // natural height; 12 is added as padding, matching UpdateContentSize.
            body.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            body.Arrange(new Rect(body.DesiredSize));
            body.UpdateLayout();
            double bodyHeight = body.ActualHeight + 12;
            
            // Фиксируем окончательный размер, чтобы не прыгало
            this.Body.Height = this.bodyVisible ? bodyHeight : 0;
            // The animation reads this value back as a double, so Init must run before the first
            // toggle.
            this.Body.DataContext = bodyHeight;

            this.HeaderHyperlink.IsEnabled = bodyLinkActive;
            this.Icon.Visibility = bodyLinkActive? Visibility.Visible : Visibility.Collapsed;
            this.Body.Visibility = bodyLinkActive ? Visibility.Visible : Visibility.Collapsed;
            this.HeaderText.FontWeight = bodyLinkActive ? FontWeights.Medium : FontWeights.Normal;

            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            if (this.bodyVisible)
                bi.UriSource = new Uri("pack://application:,,,/Assets/transport.chevron.up.png");
            else
                bi.UriSource = new Uri("pack://application:,,,/Assets/transport.chevron.down.png");
            bi.EndInit();
            Icon.Source = bi;
        }

        private void Header_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel();
        }

        void ShowPanel()
        {
            this.bodyVisible = !bodyVisible;
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            if (this.bodyVisible)
                bi.UriSource = new Uri("pack://application:,,,/Assets/transport.chevron.up.png");
            else
                bi.UriSource = new Uri("pack://application:,,,/Assets/transport.chevron.down.png");
            bi.EndInit();
            Icon.Source = bi;

            // The animation is not awaited, so ShowPanel returns at once.
            AnimatePanel();
        }

        /// <summary>
        /// Runs twelve frames about 10 ms apart. For a stored height of 120 the step is 10:
        /// expanding sets heights 0, 10, … 110 and then 120, while collapsing counts down from 120
        /// to 10 and then sets 0. A stored height of 0 gives step 0 and skips the loop rather than
        /// spinning.
        /// </summary>
        async Task AnimatePanel()
        {
            // Анимация высоты
            double bodyHeight = (double)Body.DataContext;
            double step = bodyHeight/12;
            for (double offset = 0; offset < bodyHeight; offset += step)
            {
                if (bodyVisible)
                {
                    Body.Dispatcher.Invoke(() => {
                        Body.Height = offset;
                    });
                }
                else
                {
                    Body.Dispatcher.Invoke(() => {
                        Body.Height = (bodyHeight - offset);
                    });
                }
                await Task.Delay(10);
            }
            if (bodyVisible)
            {
                Body.Dispatcher.Invoke(() =>
                {
                    Body.Height = bodyHeight;
                    UpdateContentSize(false);
                });
            }
            else
            {
                Body.Dispatcher.Invoke(() =>
                {
                    Body.Height = 0;
                    UpdateContentSize(true);
                });
            }
        }

        // http://stackoverflow.com/questions/8096915/can-i-determine-the-size-of-an-wpf-element-before-it-rendered
        // Это после агнимации пересчитываем размер блока
        void UpdateContentSize(bool dir)
        {
            // Starts from Body's parent, skipping this control's own Body, and walks up to the
            // root, re-measuring every ancestor Border named "Body", which is how an enclosing
            // panel of this kind names its body.
            DependencyObject visualTreeItem = VisualTreeHelper.GetParent(Body) as DependencyObject;
            while (visualTreeItem != null)
            {
                Border parentBorder = visualTreeItem as Border;
                if (parentBorder != null)
                {
                    if (parentBorder.Name == "Body")
                    {
                        StackPanel body = parentBorder.Child as StackPanel;

                        body.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        body.Arrange(new Rect(body.DesiredSize));
                        body.UpdateLayout();
                        // After collapsing (dir true) the desired height is used, otherwise the
                        // arranged height; the new value is also stored as that ancestor's
                        // animation target.
                        parentBorder.Height = (dir ? body.DesiredSize.Height : body.ActualHeight) + 12;
                        parentBorder.DataContext = parentBorder.Height;
                    }
                }
                visualTreeItem = VisualTreeHelper.GetParent(visualTreeItem);
            }

        }

        private void Icon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowPanel();
        }
    }
}
