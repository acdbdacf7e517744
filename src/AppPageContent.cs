/*
 * Contract for pages the app hosts: lifecycle and input callbacks, plus GetPage returning the WPF
 * Page to display.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace garteBex
{
    public interface AppPageContent
    {
        void OnShow();
        Task OnClose(bool closeApp = false);
        void OnSizeChanged(double width, double height,bool isHorizontal);
        Page GetPage();
        void OnKeyDown(Key key);
    };
}
