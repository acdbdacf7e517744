// Stand-in for CefSharp.Wpf.ChromiumWebBrowser, the WPF control that hosts Chromium. It renders
// nothing: it keeps the address and settings the program gives it, so that the program's code runs.
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public string Address { get; set; }
        public BrowserSettings BrowserSettings { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
    }
}
