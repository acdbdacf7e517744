/*
 * Holds one page's result figures as strings and draws them as a row in a ListBox. Result and
 * ResultText turn the fractional score into a whole percent, and Name joins the page number and
 * title. BuildPageView uses these to build a bordered panel with the title, a progress bar with
 * its percent and, except in the mTalent variant, a line of error, check, mistake and time counts.
 * The row's item keeps this object as its DataContext and calls the supplied handler on a left
 * mouse press.
 */
using System;
using System.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace garteBex
{
/// <summary>
/// Fields stay raw strings and are parsed only when read: Result, ResultText and the time line in
/// BuildPageView fall back to zero when a value cannot be parsed.
/// </summary>
public class PageResults
{
    public string mistake_count;
    public string checks_count;
    public string errors_count;
    /// <summary>
    /// Fraction of the page completed, written with '.' as the decimal separator, e.g. "0.75" for
    /// 75 %.
    /// </summary>
    public string score;
    /// <summary>
    /// Duration in milliseconds as text; BuildPageView parses it with the current culture, not the
    /// invariant one.
    /// </summary>
    public string time;

    public string page_name;
    public string page_number;
    public string Name 
    {
        get
        {
            // page_number "3" and page_name "Intro" give "3. Intro".
            return page_number.ToString() + ". " + page_name;
        }
    }
    public string Result
    {
        get
        {
            int ret = 0;
            try
            {
                // score is a fraction scaled to a percent and truncated toward zero, e.g. "0.857"
                // gives 85; the product is first rounded to 9 places, so "0.57" (56.99999... in
                // binary) gives 57. The invariant culture makes '.' the decimal separator whatever the
                // user's locale. A null or unparsable score gives 0.
                ret = (int)Math.Round(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100.0, 9);
            }
            catch { }
            return ret.ToString();
        }
    }
    public string ResultText
    {
        get
        {
            int ret = 0;
            try
            {
                // Same conversion as Result with a percent sign appended, e.g. "0.5" shows as "50
                // %".
                ret = (int)Math.Round(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100.0, 9);
            }
            catch { }
            return ret.ToString() + " %";
        }
    }
    public string PageNumber 
    {
        get
        {
            return page_number;
        }
    }

    /// <summary>
    /// Builds a new row on every call and appends it to view, so calling it twice for one object
    /// adds two rows. Element names end with page_number, e.g. "progr3" and "progrVal3" for page 3.
    /// </summary>
    public void BuildPageView(ListBox view, MouseButtonEventHandler eventh)
    {

                var border = new Border() 
                { 
                    BorderThickness = new Thickness(1, 1, 1, 1), 
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255,200,200,200)),
                    Padding = new Thickness(10,10,0,10)
                };
                StackPanel panel = new StackPanel();                
                panel.DataContext = this;
                panel.Orientation = Orientation.Horizontal;
                panel.Width = Courses.panelWidth;
                panel.Margin = new Thickness(4, 0, 0, 0);
                StackPanel stackpanel = new StackPanel() { Orientation = Orientation.Vertical };
                // Name
                TextBlock titleText = new TextBlock() { FontFamily = new FontFamily("Segoe UI"), TextWrapping=TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Text = Name, Name = "name" + page_number };
                titleText.FontSize = 16;
                titleText.Foreground = new SolidColorBrush(ItemInfo.textColor);
                // Titles wider than this are cut with an ellipsis instead of wrapping.
                titleText.Width = Courses.panelWidth - 20;
                stackpanel.Children.Add(titleText);
                // Result
                StackPanel stackpanel2 = new StackPanel() { Orientation = Orientation.Horizontal };
                Grid grid1 = new Grid();
                // The bar track is 80 units narrower than the panel; its width is stored as the
                // progress border's DataContext before SetProgress is given the Result percent.
                grid1.Width = Courses.panelWidth - 80;
                grid1.Height = 10;
                grid1.Background = new SolidColorBrush(ItemInfo.progressBackground);
                Border progressBorder = new Border() { Height = 10, Name = "progr" + page_number, DataContext = grid1.Width, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                Courses.SetProgress(progressBorder, Result, new SolidColorBrush(ItemInfo.progressColor));
                grid1.Children.Add(progressBorder);
                stackpanel2.Children.Add( grid1);
                TextBlock subText = new TextBlock() { FontFamily = new FontFamily("Segoe UI"), Text = ResultText, Margin = new Thickness(10, 0, 10, 0), Name = "progrVal" + page_number };
                subText.Foreground = new SolidColorBrush(ItemInfo.textColor);
                stackpanel2.Children.Add(subText);
                stackpanel.Children.Add(stackpanel2);
                // Result text
                if (App.pridaZaVersion != pridaZaVersion.mTalent)
                {
                    // A missing or unparsable time shows as zero; e.g. "90000" is 90 seconds.
                    TimeSpan ts = TimeSpan.Zero;
                    try
                    {
                        ts = TimeSpan.FromMilliseconds(Double.Parse(time));
                    }
                    catch
                    {
                    }
                    string strTime = Local.LK("LossonDescrErrors") + " " + errors_count + 
                        ", " + Local.LK("LossonDescrChecks") + " " + checks_count +
                        ", " + Local.LK("LossonDescrMistakes") + " " + mistake_count +
                        ", " + Local.LK("LossonDescrTime") + " " + Helpers.FormatTime(ts,false)+".";
                    TextBlock resultText = new TextBlock() { FontFamily = new FontFamily("Segoe UI"), Foreground = new SolidColorBrush(Color.FromArgb(255,125,125,125)), Text = strTime, Margin = new Thickness(0, 0, 10, 0), Name = "resText" + page_number };
                    resultText.Foreground = new SolidColorBrush(ItemInfo.textColor);
                    stackpanel.Children.Add(resultText);                
                }
                panel.Children.Add(stackpanel);
                border.Child = panel;

                var it = new ListViewItem();
                it.Content = border;
                // The handler is attached to the item, whose DataContext is this object, so the
                // clicked page can be reached from the event sender.
                it.PreviewMouseLeftButtonDown += eventh;
                it.DataContext = this;
                view.Items.Add(it);
    }
}
}
