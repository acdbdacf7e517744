// Small working replacement for Gu.Wpf.FlipView.FlipView, which no registry here serves: an items
// control that shows only its selected item. No flip animation and no swipe.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Gu.Wpf.FlipView
{
    public class FlipView : Selector
    {
        static FlipView()
        {
            // The items lie on top of each other; only the selected one is visible.
            ItemsPanelProperty.OverrideMetadata(typeof(FlipView), new FrameworkPropertyMetadata(new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)))));
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ShowSelected();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            ShowSelected();
        }

        private void ShowSelected()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                UIElement container = ItemContainerGenerator.ContainerFromIndex(i) as UIElement;
                if (container != null)
                    container.Visibility = i == SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
