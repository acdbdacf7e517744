/*
 * Hosts lesson content in an embedded Chromium view and handles that view's requests.
 * NavigateBrowser builds a local iframe.html URL whose query describes the item, the view mode and
 * whether it is read-only. The page talks back in two ways: JSON messages to ScriptNotify, and
 * POSTs to file URLs, which GetResourceRequestHandler writes as state files under the app data
 * folder. OnClose and Reload raise waitForSaveState, blank or reload the page, and poll until a
 * save clears the flag; OnClose then uses closeType to choose a follow-up navigation. The page can
 * also ask for microphone audio, which is recorded to an in-memory WAV, capped at about 16
 * seconds, encoded to MP3 and sent back as a base64 data URI. Static and callback paths all reach
 * the page through the single shared instance m_Browser.
 */
using CefSharp;
using CefSharp.Wpf;
using NAudio.Lame;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Json;
using System.Windows.Threading;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Net.Http;
using System.IO.Compression;
using NAudio.WindowsMediaFormat;

namespace garteBex.Lesson
{
    public partial class Browser : Page, AppPageContent, IRequestHandler
    {
        /// <summary>
        /// The one shared instance. NavigateToItem, OnBeforeBrowse, ScriptNotify and the recording
        /// callback use it and its Dispatcher instead of whichever instance raised them.
        /// </summary>
        public static Browser m_Browser = new Browser();

        /// <summary>
        /// Raised by OnClose and Reload before the page is left or reloaded. Lowered by
        /// GetResourceRequestHandler after a POSTed save, or when handling the POST throws. The
        /// waiting loops poll it at most 50 times at 100 ms, so they give up after about 5 seconds.
        /// </summary>
        public static bool waitForSaveState = false;

        private ItemInfo focusItem = null;
        /// <summary>
        /// One-shot page target: NavigateBrowser puts it into the URL as gopageid and then clears
        /// it, so it applies to a single navigation.
        /// </summary>
        private string gotoPageID = "";
        /// <summary>
        /// Set by NavigateBrowser from the item's state. When true, OnClose and Reload don't wait
        /// for a save, and OnClose skips its follow-up navigation.
        /// </summary>
        private bool previewOnly = false;
        /// <summary>
        /// Stored by OnSizeChanged but read only when NavigateBrowser builds the next URL, so an
        /// orientation change takes effect on the next navigation.
        /// </summary>
        private bool isHorizontal = true;

        public Browser()
        {
            InitializeComponent();

            try
            {
                // Lesson pages load from file URLs and reach other local files, so both file-URL
                // access switches are enabled.
                var setting = new BrowserSettings(false);
                setting.FileAccessFromFileUrls = CefState.Enabled;
                setting.UniversalAccessFromFileUrls = CefState.Enabled;
                courseView.BrowserSettings = setting;
                // With this page as request handler, the navigation, cookie, certificate and POST
                // decisions below apply to every request the view makes.
                courseView.RequestHandler = this;
                courseView.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                // Legacy binding exposes the object to page script under this name without an
                // explicit bind call from the page.
                courseView.JavascriptObjectRepository.Register("pridaZaChromium", new AsyncBoundObject(), true, BindingOptions.DefaultBinder);

                courseView.FrameLoadEnd += (sender, args) =>
                {
                    // Only main-frame loads of a real page announce the platform; subframes and
                    // the about:blank used when closing are skipped.
                    if (args.Frame.IsMain)
                    {
                        if (args.Url != "about:blank")
                            InvokePlatform();
                    }
                };

            }
            catch (Exception ex)
            {
                // A failed setup is reported, but the page is still built with whatever settings
                // were applied before the exception.
                MessageBox.Show("Init browser error: "+ex.Message);
            }
        }

        /// <summary>
        /// Width and height are ignored; only the orientation flag is kept.
        /// </summary>
        public void OnSizeChanged(double width, double height, bool m_isHorizontal)
        {
            isHorizontal = m_isHorizontal;
        }

        public void OnShow()
        {
            ReadOnlyMessageText.Text = Local.LK("AssignmentReadOnlyMessage");
            WorkLink.Text = Local.LK("BrowserFenrorixHeaderExport");
            FileLink.Text = Local.LK("BrowserFenrorixHeaderFiles");
 
            // The extra toolbar shows only for the mTalent version, and the top toolbar is always
            // collapsed here.
            if (App.pridaZaVersion == pridaZaVersion.mTalent)
                telveMexToolbar.Visibility = Visibility.Visible;
            else telveMexToolbar.Visibility = Visibility.Collapsed;

            FenrorixTopToolbar.Visibility = Visibility.Collapsed;
        }

        public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
        /// <summary>
        /// Blanking the address unloads the lesson. Unless the item is read-only, the method then
        /// polls for GetResourceRequestHandler to clear waitForSaveState before acting on
        /// closeType. The wait dialog covers the whole sequence.
        /// </summary>
        public async Task OnClose(bool closeApp)
        {
            MainWindow.ShowWaitDialog(Local.LK("SyncLessonsMsg"), false);
            await Task.Delay(40);
            waitForSaveState = true;
            courseView.Address = "about:blank";
            if (!previewOnly)
            {
                for (int maxWait = 0; maxWait < 50 && waitForSaveState; maxWait++)
                    await Task.Delay(100);

                // closeType picks the destination after the save. 0 goes nowhere. 1 (WorkLink) and
                // 2 (FileLink) open the lesson view for this item and its parent. 3 (footer URL)
                // opens the same view at its footer. 4 (cross-resource message) opens the stored
                // crossPageLink if one is set. For example, item "7" under parent "3" gives the
                // server address + "/lesson/view/7/next/~courses~3".
                switch (closeType)
                {
                    case 1:
                    case 2:
                        JWT.AutoLog2mCourser(App.currentServerAddress + "/lesson/view/" + focusItem.id + "/next/~courses~" + focusItem.parent.id);
                        break;
                    case 3:
                        JWT.AutoLog2mCourser(App.currentServerAddress + "/lesson/view/" + focusItem.id + "/next/~courses~" + focusItem.parent.id + "#footer");
                        break;
                    case 4:
                        if (crossPageLink != null)
                        {
                            JWT.CrossPage(crossPageLink);
                        }
                        break;

                }
            }

            await Task.Delay(500);
            MainWindow.HideWaitDialog();
        }

        public Page GetPage()
        {
            return this;
        }

        public void OnKeyDown(Key key)
        {
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body on the UI thread and blocks the caller until it
        /// finishes, so script-message handlers can call this. The id is tried as item id, then
        /// resource id, lesson id and original id, and the first hit wins; an unknown id does
        /// nothing. An item without an index URL goes to the lessons list instead of the browser.
        /// </summary>
        public static void NavigateToItem(string itemid, string page = "")
        {
            m_Browser.Dispatcher.Invoke(new Action(() => {
                ItemInfo item = Courses.GetItemByID(itemid);
                if (item == null) item = Courses.GetItemByResourceID(itemid);
                if (item == null) item = Courses.GetItemByLessonID(itemid);
                if (item == null) item = Courses.GetItemByOriginalID(itemid);
                if (item != null)
                {
                    m_Browser.focusItem = item;
                    m_Browser.gotoPageID = page;
                    if (m_Browser.focusItem.indexUrl.Length == 0)
                    {
                        LessonsList.SetPage(m_Browser.focusItem);
                    }
                    else
                    {
                        m_Browser.NavigateBrowser();
                    }
                }
            }));
        }

        /// <summary>
        /// A null item is stored but nothing loads. The default pageno of -1 adds no gopage
        /// parameter.
        /// </summary>
        public void Init(ItemInfo m_focusItem, int pageno = -1)
        {
            focusItem = m_focusItem;
            if (focusItem == null) return;
            NavigateBrowser(pageno);
        }

        /// <summary>
        /// waitForSaveState is raised before re-navigating. previewOnly is read after
        /// NavigateBrowser has set it, so the wait follows the read-only state of the reloaded
        /// item. The dialog then stays up another 1.5 s.
        /// </summary>
        public async void Reload()
        {
            MainWindow.ShowWaitDialog(Local.LK("SyncLessonsMsg"), false);
            await Task.Delay(40);
            waitForSaveState = true;
            NavigateBrowser();
            if (!previewOnly)
            {
                for (int maxWait = 0; maxWait < 50 && waitForSaveState; maxWait++)
                    await Task.Delay(100);
            }

            await Task.Delay(1500);
            MainWindow.HideWaitDialog();
        }

        /// <summary>
        /// Holds 0–4 as read by OnClose. Every NavigateBrowser and CloseBrowser resets it to 0, so
        /// a close without a chosen target leads nowhere else.
        /// </summary>
        int closeType = 0;

        /// <summary>
        /// Does nothing unless this page is the current one.
        /// </summary>
        public async Task CloseBrowser()
        {
            if (MainWindow.m_MainPage.currentPage != this)
                return;

            closeType = 0;
            await MainWindow.SetPage(focusItem.view);
        }

        public void NavigateBrowser(int pageno = -1)
        {
            try
            {
                // Each view-mode button is enabled only when its mode isn't the current one.
                MainWindow.m_MainPage.AppBarNormalViewEnable(App.currentViewMode != App.VIEW_MODE_NORMAL);
                MainWindow.m_MainPage.AppBarDoubleView1Enable(App.currentViewMode != App.VIEW_MODE_DOUBLE1);
                MainWindow.m_MainPage.AppBarDoubleView2Enable(App.currentViewMode != App.VIEW_MODE_DOUBLE2);

                string id;
                string statefile;
                // Assignments load from the folder of their lesson id with the assignment state
                // file; everything else uses the resource id and the lesson state file.
                if (focusItem.type == ItemType.assignment)
                {
                    id = ItemInfo.GetLessonFolder(focusItem.lessonId);
                    statefile = ItemInfo.GetAssStateFileNameWithoutFolder();
                }
                else
                {
                    id = ItemInfo.GetLessonFolder(focusItem.resourceID);
                    statefile = ItemInfo.GetLessonStateFileNameWithoutFolder();
                }

                closeType = 0;
                // Clearing these keeps a close type or cross link from the previous lesson from
                // acting after this one.
                crossPageLink = null;
                string html = App.appDataFolder.Replace('\\', '/') + "/iframe.html?id=" + id + "&amp;statefile=" + statefile.Replace('\\', '/') + "&amp;";

                switch (App.pridaZaVersion)
                {
                    case pridaZaVersion.mTalent:
                        html += "fullScreen=1&amp;phone=1&amp;";
                        break;
                    case pridaZaVersion.eucionica:
                        html += "fullScreen=2&amp;";
                        break;
                }

                // gopageid and gopage are added only when set. For example, pageno 4 with no page
                // id adds "gopage=4&amp;" before itemid.
                html += (gotoPageID != "" ? "gopageid=" + gotoPageID + "&amp;" : "") + (pageno >= 0 ? "gopage=" + pageno.ToString() + "&amp;" : "") + "itemid=" + focusItem.id + "&amp;bookmode=" + App.currentViewMode.ToString() + (!isHorizontal ? "&amp;" : "");

                if (focusItem.pages!=null && focusItem.pages.Length>0)
                    html += "&pages=" + focusItem.pages;
                html += "&amp;root="+ App.appDataFolder.Replace('\\', '/');
                html += "&amp;isStudent=" + (App.user_is_school_student ? "true" : "false");
                html += "&amp;isTeacher=" + (App.user_is_school_teacher ? "true" : "false");
                // Uses the parent's id, or the item's own id when the parent's id is empty.
                html += "&amp;collectionid=" + (focusItem.parent.id.Length>0 ? focusItem.parent.id : focusItem.id);
                html += "&amp;username="+App.userLogin;
                gotoPageID = "";
                // Runs before the address is set, so the page loads the rewritten main.xml.
                ParseWrongAddons(id + @"\pages\main.xml");
                if (focusItem.resources.Count > 0)
                {
                    // Each linked resource becomes a pair of strings. Resources on pages 3 and 5
                    // with lesson ids L1 and L2 give resources=[["3","L1"],["5","L2"]].
                    html += "&resources=[";
                    for (int i = 0; i < focusItem.resources.Count; i++)
                    {
                        if (i > 0) html += ",";
                        html += "[\"" + focusItem.resources[i].pageindex + "\",\"" + focusItem.resources[i].lessonid + "\"]";
                    }
                    html += "]";
                    html += "&extratxt=" + Local.LK("BrowserExtraRes");
                }

                // DateTime.MinValue marks "no due date", so only a date that is set and already
                // passed counts as overdue.
                bool isOverDue = focusItem.dueDate != DateTime.MinValue && focusItem.dueDate < DateTime.Now;

                // Read-only applies to an assignment that is submitted, completed or archived, to
                // any overdue item, and to a single-access item already begun. It adds preview=1
                // and shows the banner.
                if ((focusItem.type == ItemType.assignment && (focusItem.stateCode == ItemInfo.ASS_STATE.SUBMITTED || focusItem.stateCode == ItemInfo.ASS_STATE.COMPLETED
                    || focusItem.stateCode == ItemInfo.ASS_STATE.ARCHIVED)) || isOverDue
                    || (focusItem.singleAccess && focusItem.stateCode != ItemInfo.ASS_STATE.NOT_STARTED))
                {
                    html += "&preview=1";
                    previewOnly = true;
                    ReadOnlyMessage.Visibility = Visibility.Visible;
                }
                else
                {
                    previewOnly = false;
                    ReadOnlyMessage.Visibility = Visibility.Collapsed;
                }

                // Setting Address starts the navigation. Any exception above is swallowed, which
                // leaves the previous page in place.
                courseView.Address = html;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rewrites the lesson's main.xml under the app data folder to blank out attribute values
        /// that contain the listed address fragment. Each match is removed up to the surrounding
        /// double quotes, and the file is rewritten as UTF-8 after every removal. A missing or
        /// unreadable file is ignored.
        /// </summary>
        private void ParseWrongAddons(string path)
        {
            try
            {
                string content=null;
                string filePath = Path.GetFullPath(Path.Combine(App.appDataFolder + @"\" + path, ""));
                using (FileStream f = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    using (StreamReader file = new StreamReader(f))
                    {
                        content = file.ReadToEnd();
                    }
                }
                if (content != null)
                {
                    string[] badAddres = { "//www.lorepo.com/public" };
                    foreach (string bad in badAddres)
                    {
                        int n;
                        // Each pass removes one occurrence, so the search repeats on the updated
                        // content.
                        while ((n = content.IndexOf(bad)) > 0)
                        {
                            int sa = n;
                            int so = n;
                            while (sa > 0 && content[sa] != '"') sa--;
                            while (so < content.Length - 1 && content[so] != '"') so++;
                            if (sa > 0)
                            {
                                // Substring(0, sa + 1) keeps the opening quote and Substring(so)
                                // starts at the closing one. For example, a="x…fragment…y" becomes
                                // a="".
                                string newstring = content.Substring(0, sa + 1) + content.Substring(so);
                                File.Delete(filePath);
                                StreamWriter newmainFile = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
                                newmainFile.Write(newstring);
                                newmainFile.Close();
                                content = newstring;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the developer tools only once the control is initialized.
        /// </summary>
        public void ShowDevTools()
        {
            if (courseView.IsInitialized)
                WebBrowserExtensions.ShowDevTools(courseView);

        }

        private void CourseView_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
        }

        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }

        /// <summary>
        /// Returning true cancels the navigation inside Chromium; false lets it proceed.
        /// </summary>
        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            if (!request.Url.StartsWith("file:"))
            {
                if (request.Url.IndexOf("fenrorixfooter") >= 0)
                {
                    // A URL carrying the footer marker leaves the lesson with closeType 3. SetPage
                    // is marshalled to the UI thread through the shared instance.
                    closeType = 3;
                    m_Browser.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.SetPage(focusItem.view);
                    }));
                    return true;
                }
                else if (request.Url.IndexOf("devtools") >= 0)
                {
                    return false;
                }
                else if (request.Url.StartsWith("http:") || request.Url.StartsWith("https:"))
                {
                    // Only a web address goes to the system's browser; the lesson stays open.
                    System.Diagnostics.Process.Start(request.Url);
                    return true;
                }
                // Any other scheme stays with Chromium, which hands an unknown protocol to
                // OnProtocolExecution, and that refuses it.
                return false;
            }
            else
            {
                if (request.TransitionType == TransitionType.LinkClicked && request.Url.StartsWith("file:///"))
                {
                    string path = request.Url.Substring(8);
                    path = System.Net.WebUtility.UrlDecode(path);
                    path = path.Replace('/', '\\');
                    if (File.Exists(path))
                    {
                        Helpers.OpenWithDefaultProgram(path);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Every resource load continues unchanged.
        /// </summary>
        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// Disposing the callback unused and returning false cancels the request, so a page with a
        /// certificate error doesn't load.
        /// </summary>
        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {

            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {

        }

        /// <summary>
        /// Both cookie callbacks return false, so the view neither stores nor sends cookies.
        /// </summary>
        public bool CanSetCookie(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, CefSharp.Cookie cookie)
        {

            return false;
        }

        public bool CanGetCookies(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {

            return false;
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {

            return false;
        }

        /// <summary>
        /// Storage quota requests are declined.
        /// </summary>
        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {

        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, ref string newUrl)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        /// <summary>
        /// Null means responses pass through unfiltered.
        /// </summary>
        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {

            return null;
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        /// <summary>
        /// No client certificate is chosen; the callback is disposed unused.
        /// </summary>
        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            callback.Dispose();
            return false;
        }

        private void AppBarBack_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Back();
        }

        /// <summary>
        /// The path from the last cross-resource message. OnClose opens it only when closeType is
        /// 4, and NavigateBrowser clears it.
        /// </summary>
        string crossPageLink = null;

        /// <summary>
        /// Single quotes become double quotes before parsing, so messages written with single
        /// quotes parse, but any apostrophe inside a value changes too. The type is matched
        /// lowercased. Unknown types and parse failures are shown with the raw message.
        /// </summary>
        public void ScriptNotify(string str)
        {
            try
            {
                JsonValue doc = JsonValue.Parse(str.Replace('\'', '"'));
                string dtype = Courses.GetJSONValue(doc, "type");
                string target = Courses.GetJSONValue(doc, "target");

                switch (dtype.ToLower())
                {
                    case "__cross_resource_event__":
                        // Here target is itself JSON. Its path is stored, closeType becomes 4 and
                        // the page is left, so OnClose then opens that path.
                        JsonValue doc2 = JsonValue.Parse(target);
                        crossPageLink = Courses.GetJSONValue(doc2, "path");
                        closeType = 4;
                        m_Browser.Dispatcher.Invoke(new Action(() =>
                        {
                            MainWindow.SetPage(focusItem.view);
                        }));
                        break;
                    case "crosslesson":
                        doc = JsonValue.Parse(target);
                        string lessonID = Courses.GetJSONValue(doc, "lessonID");
                        string pageID = Courses.GetJSONValue(doc, "page");
                        // Falls back to courseID when lessonID is empty. An empty page means no
                        // page target.
                        if (lessonID.Length == 0)
                            lessonID = Courses.GetJSONValue(doc, "courseID");

                        NavigateToItem(lessonID, pageID);
                        break;
                    case "mediarecord":
                        RecordProcess(target);
                        break;
                    case "mediastop":
                        StopRecordAudio();
                        break;
                    case "platform":
                        InvokePlatform();
                        break;
                    case "goto_next_lesson_in_course":
                        GotoNextResourceFromCourse();
                        break;
                    default:
                        MessageBox.Show("Unknown command: " + dtype);
                        break;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error #1: " + e.Message + ": " + str);
            }
        }

        /// <summary>
        /// Moves to the item after the current one. First it looks among the parent's children and
        /// takes the next sibling if there is one.
        /// </summary>
        public void GotoNextResourceFromCourse()
        {
            try
            {
                if (focusItem.parent != null)
                {
                    for (int i = 0; i < focusItem.parent.m_childItems.Count; i++)
                    {
                        if (focusItem.parent.m_childItems[i] == focusItem)
                        {
                            if (i < focusItem.parent.m_childItems.Count - 1)
                            {
                                NavigateToItem(focusItem.parent.m_childItems[i + 1].id);
                                return;
                            }
                        }
                    }
                    // Failing that, it treats the parent's children as groups and scans their
                    // children in order. With groups A=[a1,a2] and B=[b1], focusing a2 sets find,
                    // and the loop then yields b1. Empty groups are skipped, and nothing happens
                    // after the very last item.
                    bool find = false;
                    foreach (ItemInfo item in focusItem.parent.m_childItems)
                    {
                        for (int i = 0; i < item.m_childItems.Count; i++)
                        {
                            if (find)
                            {
                                NavigateToItem(item.m_childItems[i].id);
                                return;
                            }
                            if (item.m_childItems[i] == focusItem)
                            {
                                if (i < item.m_childItems.Count - 1)
                                {
                                    NavigateToItem(item.m_childItems[i + 1].id);
                                    return;
                                }
                                else find = true;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls the page's global pridaZaMessage with a platform message carrying garteBex. Any
        /// exception is swallowed.
        /// </summary>
        private void InvokePlatform()
        {
            try
            {
                WebBrowserExtensions.ExecuteScriptAsync(courseView, "pridaZaMessage('{\"type\":\"platform\",\"value\":\"garteBex\"}');");
            }
            catch
            {
            }
        }


        void RecordProcess(string id)
        {
            Record(id);
        }

        void StopRecordAudio()
        {
            StopRecording();
        }


        /// <summary>
        /// Builds a WaveFileReader over the whole in-memory buffer. It must run after Cleanup has
        /// disposed the writer, which writes the final WAV header lengths the reader depends on.
        /// </summary>
        public void ConvertToMP3()
        {
            try
            {
                byte[] bytes = writerStream.GetBuffer();

                using (var wavStream = new MemoryStream(bytes))
                using (var reader = new WaveFileReader(wavStream))
                {
                    // setup a Windows Media Audio Profile manager
                    var profileManager = WM.CreateProfileManager();

                    try
                    {
                        using (var outStream = new MemoryStream())
                        {
                            // The 8 is passed as the MP3 bit rate.
                            using (LameMP3FileWriter mp3 = new LameMP3FileWriter(outStream, reader.WaveFormat, 8))
                            {
                                int read;
                                // Reads one second at a time: 11025 × 2 = 22050 bytes for the
                                // format CreateWaveInDevice sets.
                                byte[] buffer = new byte[reader.WaveFormat.AverageBytesPerSecond];
                                read = reader.Read(buffer, 0, buffer.Length);
                                while (read > 0)
                                {
                                    mp3.Write(buffer, 0, read);
                                    read = reader.Read(buffer, 0, buffer.Length);
                                }
                            }
                            // The writer is closed first, so its last frames are in; ToArray
                            // takes only the bytes written.
                            var conBytes = outStream.ToArray();
                            string base64 = Convert.ToBase64String(conBytes);

                            // The recording's id is the target and the MP3 is a data URI. Any
                            // failure above is swallowed, so the page then receives no recording
                            // message.
                            string message = "{\"type\":\"recording\",\"target\":\"" + recordID + "\",\"value\":\"data:audio/mp3; base64,"+base64+"\"}";

                            WebBrowserExtensions.ExecuteScriptAsync(courseView, "pridaZaMessage", message);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Ignored while a recording's stream still exists, so only one recording runs at a time.
        /// The device is created on demand because Cleanup discards it after each recording.
        /// </summary>
        public void Record(string id)
        {
            if (writerStream != null)
                return;

            writerStream = new MemoryStream();

            recordID = id;
            isStopped = false;
            if (captureDevice == null)
                captureDevice = CreateWaveInDevice();

            writer = new WaveFileWriter(writerStream, captureDevice.WaveFormat);

            captureDevice.StartRecording();
        }

        bool isStopped = false;
        /// <summary>
        /// isStopped turns a second stop into a no-op, as when the time cap and a mediastop message
        /// both fire. The order is: stop the device, finalize the WAV, convert it, then release the
        /// stream so the next Record can start.
        /// </summary>
        public void StopRecording()
        {
            if (isStopped || captureDevice == null)
                return;
            isStopped = true;
            try
            {
                captureDevice?.StopRecording();

                Cleanup();
                ConvertToMP3();

                writerStream.Dispose();
                writerStream = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// "?" until the first Record call; echoed back as the target of the recording message.
        /// </summary>
        string recordID = "?";
        IWaveIn captureDevice = null;
        WaveFileWriter writer = null;
        MemoryStream writerStream = null;


        /// <summary>
        /// Device -1 at 11025 Hz, 16-bit mono gives 22050 bytes per second of audio.
        /// </summary>
        private IWaveIn CreateWaveInDevice()
        {
            var waveIn = new WaveIn() { DeviceNumber = -1 };

            waveIn.WaveFormat = new WaveFormat(11025, 16, 1);

            waveIn.DataAvailable += OnDataAvailable;
            waveIn.RecordingStopped += OnRecordingStopped;
            return waveIn;
        }


        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            writer.Write(e.Buffer, 0, e.BytesRecorded);
            // Whole seconds from the bytes written so far. 340000 bytes gives 15 and recording
            // continues; at 352800 bytes it reaches 16 and stops, capping recordings at about 16
            // seconds.
            int secondsRecorded = (int)(writer.Length / writer.WaveFormat.AverageBytesPerSecond);
            if (secondsRecorded > 15) // 15 seconds
            {
                m_Browser.StopRecording();
            }
        }

        /// <summary>
        /// Fires when the device stops. The writer may already be null after Cleanup, which
        /// FinalizeWaveFile tolerates.
        /// </summary>
        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            FinalizeWaveFile();
        }

        /// <summary>
        /// Safe to call twice: the null-conditional skips a writer that is already gone. Disposing
        /// the writer writes the final WAV header lengths.
        /// </summary>
        private void FinalizeWaveFile()
        {
            writer?.Dispose();
            writer = null;
        }

        private void Cleanup()
        {
            if (captureDevice != null)
            {
                captureDevice.Dispose();
                captureDevice = null;
            }
            FinalizeWaveFile();
        }

        private int SelectInDevice()
        {
            IEnumerable<WaveInCapabilities> sources = Enumerable
                .Range(-1, WaveIn.DeviceCount + 1)
                .Select(n => WaveIn.GetCapabilities(n))
                .ToArray();

            var deviceNumber = 0;

            return deviceNumber;
        }

        /// <summary>
        /// Sets closeType 1 before leaving, so OnClose opens the lesson view; FileLink_Click does
        /// the same with 2.
        /// </summary>
        private void WorkLink_Click(object sender, RoutedEventArgs e)
        {
            closeType = 1;
            MainWindow.SetPage(focusItem.view);
        }

        private void FileLink_Click(object sender, RoutedEventArgs e)
        {
            closeType = 2;
            MainWindow.SetPage(focusItem.view);
        }



        /// <summary>
        /// Always returns null, so requests keep default handling; this is only the hook where
        /// POSTed saves are written. Only the first byte element of a POST is used.
        /// waitForSaveState is lowered for any such POST whose URL is longer than 7 characters,
        /// even when nothing is written.
        /// </summary>
        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            try
            {
                if (request.Method == "POST")
                {
                    using (var pd = request.PostData)
                    {
                        if (pd != null)
                        {
                            IList<IPostDataElement> elements = pd.Elements;

                            foreach (var ele in elements)
                            {
                                if (ele.Type == PostDataElementType.Bytes)
                                {
                                    if (request.Url.Length > 7)
                                    {

                                        string neturl = request.Url.Substring(7);

                                        string[] components = neturl.Split('?');
                                        if (components.Length > 1)
                                        {
                                            if (components[1].Substring(0, 6) == "itemid")
                                            {
                                                string[] itemidcomp = components[1].Split('&');
                                                string[] itemid = itemidcomp[0].Split('=');

                                                string[] uploadfolder = itemidcomp[1].Split('=');

                                                string uploadpath = uploadfolder[1] + '\\' + components[0].TrimEnd('/');

                                                string filename = WebUtility.UrlDecode(uploadpath);
                                                string filePath = Path.GetFullPath(Path.Combine(App.appDataFolder, filename));
                                                // A path that resolves outside the app data folder
                                                // is not written, though the flag is still lowered.
                                                if (IsInsideFolder(App.appDataFolder, filePath))
                                                {
                                                    using (FileStream f = File.Open(filePath, FileMode.Create, FileAccess.Write))
                                                    {
                                                        f.Write(ele.Bytes, 0, Enumerable.Count(ele.Bytes));
                                                    }

                                                    // The results update runs on the thread pool and is
                                                    // waited on, so this callback blocks until it
                                                    // finishes.
                                                    Task<bool> r = Task.Run(async () => {return await Courses.courses.UpdateItemResults(itemid[1]);});
                                                    r.Wait();
                                                }
                                            }
                                        }
                                        Browser.waitForSaveState = false;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                Console.WriteLine("Browser: " + request.Url);
            }
            catch
            {
                // A save that failed is not waited for.
                Browser.waitForSaveState = false;
            }

            return null;
        }

        /// <summary>
        /// Checks whether fullPath lies within baseFolder. Appending a separator keeps "C:\data2\x"
        /// from counting as inside "C:\data". The comparison ignores case, and an empty base means
        /// the current folder.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// This overload also declines to supply credentials.
        /// </summary>
        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }


    }
}
