/*
 * Implements a toolbar button that shows an icon and a label. Create stores the click handler,
 * sets the text and color, and loads three variants of the named icon: black for normal, blue for
 * selected, grey for disabled. Enable and Select change a flag, and UpdateState then decides which
 * icon is visible and which text color is used. Clicks reach the stored handler only while the
 * button is enabled, so Create must be called before the button can be clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace garteBex
{
  /// <summary>
  /// Interaction logic for ToolbarButton.xaml
  /// </summary>
  public partial class ToolbarButton : UserControl
  {
    private bool enabled = true;
    private bool selected = false;
    private static Color disabledForeground = Color.FromArgb(255, 200, 200, 200);
    private static Color SelectedForeground = ItemInfo.prinono_ForegroundColor;

    private RoutedEventHandler clickHandler;
    private Color foreground;

    public ToolbarButton()
    {
      InitializeComponent();
    }

    BitmapImage LoadImage(string icon)
    {
      BitmapImage bitmap = new BitmapImage();
      bitmap.BeginInit();
      // Loads from the application's resources, so icon "save-black" resolves to
      // Assets/Prinono/save-black.png.
      bitmap.UriSource = new Uri(@"pack://application:,,,/Assets/Prinono/" + icon + ".png");
      bitmap.EndInit();
      return bitmap;
    }
    public void Create(RoutedEventHandler click, string text, string icon, Color mforeground)
    {
      foreground = mforeground;
      clickHandler = click;
      AppBarButtonText.Text = text;
      // This color is also kept in foreground, so UpdateState can restore it after a disabled or
      // selected state.
      AppBarButtonText.Foreground = new SolidColorBrush(mforeground);

      IconNormal.Source = LoadImage(icon + "-black");
      IconSelected.Source = LoadImage(icon + "-blue");
      IconDisabled.Source = LoadImage(icon + "-grey");

      // Applies the current enabled and selected flags at once, so the fresh icons and text start
      // in a consistent state.
      UpdateState();
    }

    public void Enable(bool menabled)
    {
      enabled = menabled;
      UpdateState();
    }

    public void Select(bool select)
    {
      selected = select;
      UpdateState();
    }

    /// <summary>
    /// Disabled takes precedence over selected: a disabled button always shows the grey icon and
    /// grey text, whatever its selected flag.
    /// </summary>
    private void UpdateState()
    {
      if (!enabled)
      {
        IconNormal.Visibility = !enabled ? Visibility.Collapsed : Visibility.Visible;
        IconSelected.Visibility = !enabled ? Visibility.Collapsed : Visibility.Visible;
        IconDisabled.Visibility = !enabled ? Visibility.Visible : Visibility.Collapsed;
        AppBarButtonText.Foreground = new SolidColorBrush(disabledForeground);
      }
      else
      {
        IconNormal.Visibility = selected ? Visibility.Collapsed : Visibility.Visible;
        IconSelected.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        // The grey icon is hidden rather than collapsed while the button is enabled.
        IconDisabled.Visibility = Visibility.Hidden;
        AppBarButtonText.Foreground = selected ? new SolidColorBrush(SelectedForeground) : new SolidColorBrush(foreground);
      }
    }

    private void AppBarButton_Click(object sender, RoutedEventArgs e)
    {
      // A disabled button ignores the click.
      if (enabled)
        clickHandler(sender, e);
    }

  }
}
