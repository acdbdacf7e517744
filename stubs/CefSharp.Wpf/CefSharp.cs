// Stand-in for CefSharp (namespace CefSharp), which embeds the Chromium renderer and is not served
// by any registry here. It is not a browser: it holds only the types and members that pridaZa
// calls, so that the program's code builds and runs; no page is loaded or rendered.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        // A switch without a value.
        public void Add(string name)
        {
            Add(name, "1");
        }
    }

    public class CefSettings
    {
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
    }

    public static class Cef
    {
        // No Chromium to start.
        public static bool Initialize(CefSettings settings)
        {
            // CefSharp's Initialize starts the browser process and returns false when that fails;
            // this one returns true every time and reads nothing from the settings or their
            // command-line switches.
            return true;
        }
    }

    public enum CefState
    {
        Default,
        Enabled
    }

    public class BrowserSettings
    {
        /// <summary>
        /// autoDispose is ignored here, while in CefSharp it decides whether the settings are
        /// disposed once the browser has been created.
        /// </summary>
        public BrowserSettings(bool autoDispose)
        {
        }

        public CefState FileAccessFromFileUrls { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        void Register(string name, object objectToBind, bool isAsync, BindingOptions options);
    }

    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        // No page here to bind the object into.
        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
        }
    }

    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public enum TransitionType
    {
        LinkClicked
    }

    public enum PostDataElementType
    {
        Empty,
        Bytes
    }

    public interface IPostDataElement
    {
        PostDataElementType Type { get; }
        byte[] Bytes { get; }
    }

    public interface IPostData : IDisposable
    {
        IList<IPostDataElement> Elements { get; }
    }

    public interface IRequest
    {
        string Url { get; }
        string Method { get; }
        TransitionType TransitionType { get; }
        IPostData PostData { get; }
    }

    public interface IResponse
    {
    }

    public interface IResponseFilter
    {
    }

    public interface IResourceRequestHandler
    {
    }

    public interface IAuthCallback
    {
    }

    public interface IRequestCallback : IDisposable
    {
    }

    public interface ISelectClientCertificateCallback : IDisposable
    {
    }

    public interface ISslInfo
    {
    }

    public class Cookie
    {
    }

    public enum CefReturnValue
    {
        Continue
    }

    public enum CefErrorCode
    {
    }

    public enum WindowOpenDisposition
    {
    }

    public enum CefTerminationStatus
    {
    }

    public enum UrlRequestStatus
    {
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath);
        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status);
        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string Url { get; set; }
    }

    public static class WebBrowserExtensions
    {
        // No renderer here: there are no developer tools to show and no script to run.
        public static void ShowDevTools(IWebBrowser browser)
        {
        }

        /// <summary>
        /// In CefSharp this runs the script in the browser's main frame; here neither overload does
        /// anything or reports an error, so callers see no effect.
        /// </summary>
        public static void ExecuteScriptAsync(IWebBrowser browser, string script)
        {
        }

        public static void ExecuteScriptAsync(IWebBrowser browser, string methodName, params object[] args)
        {
        }
    }
}
