/*
 * Loads the received assignments from the server into a tree under the shared m_assignments root,
 * keeps their scores and states in sync with the server, and builds list-box cards for them.
 * LoadAssWithProgress downloads the JSON list and starts SyncAss for each item to fetch its
 * details. It waits until every item is flagged downloaded, then runs LoadUpdateAssFun over the
 * tree. If the six JSON attempts end without returning, it reads an older XML list through
 * LoadElement and LoadAssignment instead. The static save, version and state-change methods call
 * per-assignment sync endpoints and persist the result through LessonState, while BuildAssView
 * renders one card per assignment, grouped by state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Json;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Globalization;

namespace garteBex
{
    /// <summary>
    /// Instance members work on m_assignments, and the static helpers reach that same tree through
    /// the static assignments instance, so the whole program shares one assignment tree.
    /// </summary>
    class Assignments
    {

        /// <summary>
        /// Fetches the individual-assignment JSON for one item and copies onto it the score, grade,
        /// counts, time, description, editor and upload flags, uploaded files and external
        /// resources. It returns a log fragment instead of throwing. It sets isDownloaded at the
        /// end whether it succeeded or not, which is the signal LoadAssWithProgress polls for.
        /// </summary>
        private async Task<string> SyncAss(ItemInfo course)
        {
            string logText = "";
            try
            {
                string ind_url = App.currentServerApi + "v2/assignments/individual/" + course.id;
                // The true argument selects the file name for the downloaded JSON. The read below
                // combines the same relative path with App.appDataFolder.
                string ind_Path = ItemInfo.GetAssignmentIndividualFileName(course.id, true);
                // Up to six attempts. A zero byte count or an empty file moves on to the next
                // attempt. The loop ends early only through the breaks after the external
                // resources. An exception thrown outside the inner try blocks, for example from
                // JsonValue.Parse, jumps to the outer catch and ends all attempts.
                for (int tt = 0; tt < 6; tt++)
                {
                    int ind_totalBytesRead = await Downloader.DownloadWithProgress(ind_url, ind_Path, null, -1, true);
                    // Only zero counts as no data. Any positive or negative count goes on to read
                    // whatever file is saved at the path.
                    if (ind_totalBytesRead > 0 || ind_totalBytesRead < 0)
                    {
                        string ind_data;
                        // The file is read back in full and decoded by StreamReader before
                        // parsing.
                        using (var str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ind_Path))))
                        using (var sr = new StreamReader(str))
                        {
                            ind_data = sr.ReadToEnd();
                        }
                        // An empty file parses nothing and falls through to the next attempt.
                        if (ind_data.Length > 0)
                        {
                            JsonValue ind_json = JsonValue.Parse(ind_data);

                            // Score, grade, error, check and mistake counts and total time all
                            // come from the nested score object and are kept as strings.
                            var course_score = Courses.GetNamedObject(ind_json, "score");
                            course.score = Courses.GetJSONValue(course_score, "score", false);

                            // The server gives the score as a fraction, which becomes a
                            // whole-percent string. Rounding to nine places before the cast
                            // absorbs double error: 0.29 * 100 is 28.999999999999996, which rounds
                            // to 29 instead of truncating to 28. The cast still drops real
                            // fractions, so 0.857 gives 85. An unparseable score leaves m_score at
                            // 0, so score becomes "0".
                            int m_score = 0;
                            try
                            {
                                m_score = (int)Math.Round(double.Parse(course.score, CultureInfo.InvariantCulture) * 100, 9);
                            }
                            catch { }
                            course.score = m_score.ToString();

                            course.grade = Courses.GetJSONValue(course_score, "grade", false);
                            course.errorsCount = Courses.GetJSONValue(course_score, "errors_count", false);
                            course.checksCount = Courses.GetJSONValue(course_score, "checks_count", false);
                            course.mistakesCount = Courses.GetJSONValue(course_score, "mistake_count", false);
                            course.spentTime = Courses.GetJSONValue(course_score, "total_time", false);

                            // A missing or malformed course_resource only leaves lessonDescription
                            // unchanged. The exception is swallowed here so the rest of the item
                            // still loads.
                            try
                            {
                                var course_resource = Courses.GetNamedObject(ind_json, "course_resource");
                                course.lessonDescription = Courses.GetJSONValue(course_resource, "description", false);
                            }
                            catch { }

                            // Each flag is true only for the exact string "true"; every other
                            // value gives false.
                            course.allow_to_upload_file = Courses.GetJSONValue(ind_json, "allow_to_upload_file", false) == "true";
                            course.enable_text_editor = Courses.GetJSONValue(ind_json, "enable_text_editor", false) == "true";

                            // The essay text is read only for editor-enabled assignments and is
                            // stored with its HTML stripped.
                            if (course.enable_text_editor)
                            {
                                course.essayText = Helpers.StripHTML(Courses.GetJSONValue(ind_json, "text", false));
                            }

                            if (course.allow_to_upload_file)
                            {

                                // The files collection is replaced rather than appended to, so a
                                // repeated sync rebuilds it from the server list.
                                course.files = new System.Collections.ObjectModel.Collection<FileInfo>();

                                JsonArray filesar = Courses.GetJSONArray(ind_json, "files");
                                foreach (JsonValue filev in filesar)
                                {
                                    // Each file record is tied to the assignment id, marked
                                    // Uploaded and given no local file object.
                                    FileInfo fi = new FileInfo(course.id);

                                    fi.id = Courses.GetJSONValue(filev, "file_id", true);
                                    fi.name = Courses.GetJSONValue(filev, "name", false);
                                    fi.status = FileInfoStatus.Uploaded;
                                    fi.file = null;
                                    course.files.Add(fi);
                                }
                            }

                            // A missing or malformed external_resources array lands in the catch,
                            // which still breaks. So every attempt that gets this far counts as
                            // finished.
                            try
                            {
                                JsonArray externalFiles = Courses.GetJSONArray(ind_json, "external_resources");
                                foreach (JsonValue filev in externalFiles)
                                {
                                    // Icon and resource URLs are built by appending the JSON
                                    // values to App.currentServerAddress.
                                    ExternalResourceInfo fi = new ExternalResourceInfo(course.id);

                                    fi.name = Courses.GetJSONValue(filev, "name", false);
                                    fi.icon = App.currentServerAddress + Courses.GetJSONValue(filev, "icon", false);
                                    fi.resource_url = App.currentServerAddress + Courses.GetJSONValue(filev, "resource_url", false);

                                    // The icon download is started for each resource as it is
                                    // read.
                                    fi.DownloadIcon();
                                    // The collection is created on first use and then added to,
                                    // not replaced, so resources already on the item stay in it.
                                    if (course.externalResources == null) course.externalResources = new System.Collections.ObjectModel.Collection<ExternalResourceInfo>();

                                    course.externalResources.Add(fi);
                                }
                                // This is the normal exit from the retry loop.
                                break;
                            }
                            catch { break; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported as a tagged fragment in the returned text, with ",#1:"
                // marking this method.
                logText += ",#1:" + ex.Message;
            }

            // This is set on the failure path too, so the wait loop in LoadAssWithProgress is
            // released for this item even when the sync failed.
            course.isDownloaded = true;
            return logText;
        }

        /// <summary>
        /// Rebuilds the assignment tree and returns a comma-separated log of byte counts and error
        /// fragments. The JSON endpoint is tried up to six times, and the first pass that succeeds
        /// returns at once. Only when all six end without returning is the older XML endpoint
        /// tried, again up to six times. A JSON parse failure returns immediately with the raw data
        /// in the log and skips the fallback.
        /// </summary>
        public async Task<string> LoadAssWithProgress(DownloadProcess progress)
        {
            // The true argument picks the JSON list's file name; the XML fallback below passes
            // false.
            string mcurriculumPath = ItemInfo.GetAssignmentFileName(true);

            string url = App.currentServerApi + "v2/assignments/received/";

            string logText = ",LoadAssgmts:";

            for (int tt = 0; tt < 6; tt++)
            {
                // Each attempt's byte count is appended to the log. For example, "0,0,1234," shows
                // two empty attempts before a download.
                int totalBytesRead = await Downloader.DownloadWithProgress(url, mcurriculumPath, progress, -1, true);
                logText += totalBytesRead.ToString() + ",";

                // As in SyncAss, only a zero count leads to another attempt. A negative count
                // still reads the saved file, and further down it loads the tree with download set
                // to false.
                if (totalBytesRead > 0 || totalBytesRead < 0)
                {
                    try
                    {
                        string data;
                        using (var str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, mcurriculumPath))))
                        using (var sr = new StreamReader(str))
                        {
                            data = sr.ReadToEnd();
                        }

                        JsonValue json;
                        try
                        {
                            json = JsonValue.Parse(data);
                        }
                        catch (Exception ex)
                        {
                            // Tagged #22. Returning here skips both the remaining attempts and the
                            // XML fallback, and the raw data goes into the log.
                            logText += ",#22:" + ex.Message + ", data: " + data;
                            return logText;
                        }

                        // Each element of the assignments array becomes one child of the root.
                        JsonArray ar = Courses.GetJSONArray(json, "assignments");
                        // The clear comes only after a successful parse, so an unparseable file
                        // leaves the previous tree in place.
                        m_assignments.m_childItems.Clear();
                        int pass = 0;
                        foreach (JsonValue val in ar)
                        {
                            // Each entry becomes an ItemInfo of type assignment whose parent is
                            // the root. Title and lesson title pass through Courses.Unescape.
                            ItemInfo course = new ItemInfo();
                            course.type = ItemType.assignment;
                            course.parent = m_assignments;
                            course.title = Courses.Unescape(Courses.GetJSONValue(val, "title", false));
                            course.lessonTitle = Courses.Unescape(Courses.GetJSONValue(val, "lesson_title", false));

                            JsonObject teacher = Courses.GetNamedObject(val, "teacher");
                            // This username is overwritten a few lines below by teacher_name, so
                            // the item ends up with the later value.
                            course.teacher = Courses.GetJSONValue(teacher, "username", false);

                            // The numeric state is cast straight to ASS_STATE. A non-numeric value
                            // throws, and the surrounding catch logs it as #2 before the next
                            // attempt.
                            course.stateCode = (ItemInfo.ASS_STATE)int.Parse(Courses.GetJSONValue(val, "state", false));
                            course.score = Courses.GetJSONValue(val, "score", false);
                            course.errorsCount = Courses.GetJSONValue(val, "errors_count", false);
                            course.checksCount = Courses.GetJSONValue(val, "checks_count", false);
                            course.mistakesCount = Courses.GetJSONValue(val, "mistake_count", false);

                            course.dueDate = Courses.ParseDate(Courses.GetJSONValue(val, "due_date", false));

                            // lessonId links the assignment to its lesson folder and catalogue
                            // entry. id, taken from assignment_id, is what SyncAss and the sync
                            // endpoints use.
                            course.lessonId = Courses.GetJSONValue(val, "lesson_id", false);
                            course.coursId = Courses.GetJSONValue(val, "course_id", false);
                            course.id = Courses.GetJSONValue(val, "assignment_id", false);
                            course.url = Courses.GetJSONValue(val, "lesson_url", false);
                            course.size = Courses.GetJSONValue(val, "lesson_size", false);
                            course.expired = Courses.GetJSONValue(val, "expired", false);
                            course.pages = Courses.GetJSONValue(val, "pages", false);
                            course.icon = Courses.GetJSONValue(val, "icon", false);
                            course.singleAccess = Courses.GetJSONValue(val, "assignment_is_single_access", false) == "true";
                            course.blockAfterDueDate = Courses.GetJSONValue(val, "block_after_due_date", false) == "true";

                            course.teacher = Courses.GetJSONValue(val, "teacher_name", false);
                            course.className = Courses.GetJSONValue(val, "school_class_name", false);

                            string lessonVersion = Courses.GetJSONValue(val, "lesson_version", false);
                            // A missing or non-numeric lesson_version leaves lessonVersion at its
                            // initial value. LoadUpdateAssFun compares it with the version stored
                            // in the lesson folder.
                            try
                            {
                                course.lessonVersion = int.Parse(lessonVersion);
                            }
                            catch { }

                            // A missing subject only leaves subjectName unset; the exception is
                            // swallowed.
                            try
                            {
                                JsonObject subject = Courses.GetNamedObject(val, "subject");
                                course.subjectName = Courses.GetJSONValue(subject, "name", false);
                            }
                            catch { }

                            course.description = Helpers.StripHTML(Courses.GetJSONValue(val, "description", false));


                            // When Courses knows the lesson, its url, indexUrl and size replace
                            // the values from the assignment JSON.
                            ItemInfo lesson = Courses.GetItemByID(course.lessonId);
                            if (lesson != null)
                            {
                                course.url = lesson.url;
                                course.indexUrl = lesson.indexUrl;
                                course.size = lesson.size;
                            }

                            // SyncAss is started without being awaited. Each item's detail
                            // download runs on from its first await while this loop continues, and
                            // the wait loop below is what joins them.
                            SyncAss(course);

                            m_assignments.m_childItems.Add(course);
                            // Progress is an integer percentage of the items processed. For
                            // example, the third of eight sets 3 * 100 / 8 = 37. An empty array
                            // skips the loop, so this division never runs with a zero count.
                            pass++;
                            progress.SetProgress(pass * 100 / ar.Count());
                        }

                        // Polls every 500 ms until each item's SyncAss has set isDownloaded. There
                        // is no timeout, so this lasts as long as the slowest detail sync.
                        foreach (var item in m_assignments.m_childItems)
                        {
                            while (!item.isDownloaded)
                            {
                                await Task.Delay(500);
                            }
                        }


                        progress.SetProgress(100);

                        // A negative byte count passes download false, so state and results are
                        // then read from local files instead of the server.
                        await LoadUpdateAssFun(m_assignments, totalBytesRead >= 0 );
                        
                        // Offline data is loaded, all files are synced and offline data is saved,
                        // in that order, once the tree and its per-item state are complete.
                        await ItemInfo.LoadOfflineData();
                        await ItemInfo.SyncAllFiles();
                        await ItemInfo.SaveOfflineData();

                        return logText;
                    }
                    catch (Exception ex)
                    {
                        // A #2 failure falls through to the next attempt. Items added before the
                        // failure stay in the tree until that attempt clears it.
                        logText += ",#2:" + ex.Message;
                    }
                }
            }


            // Fallback: the log marks the switch, and the older assignments endpoint is saved
            // under the file name selected by false.
            logText += ",Old Login:";
            mcurriculumPath = ItemInfo.GetAssignmentFileName(false);

            url = App.currentServerApi + "assignments";

            for (int tt = 0; tt < 6; tt++)
            {
                // The last argument is false here, unlike every JSON download in this file, which
                // passes true.
                int totalBytesRead = await Downloader.DownloadWithProgress(url, mcurriculumPath, progress, -1, false);
                logText += totalBytesRead.ToString() + ",";
                if (totalBytesRead > 0 || totalBytesRead < 0)
                {
                    try
                    {
                        string ind_data;
                        using (var str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, mcurriculumPath))))
                        using (var sr = new StreamReader(str))
                        {
                            ind_data = sr.ReadToEnd();
                        }
                        XDocument xmldoc = XDocument.Parse(ind_data);

                        // Any declaration on the parsed document gets its encoding set to utf-8; a
                        // document without a declaration is left as it is.
                        if (xmldoc.Declaration != null)
                            xmldoc.Declaration.Encoding = "utf-8";

                        // The root element must be named assignments. If it is absent, Element
                        // returns null and LoadElement throws; that is logged as #3 and the
                        // download is retried.
                        XElement element = xmldoc.Element("assignments");
                        m_assignments.m_childItems.Clear();
                        // The fallback fills the tree from attributes only. It runs no SyncAss, so
                        // no files, resources or essay text are loaded.
                        LoadElement(element, ref m_assignments);

                                await LoadUpdateAssFun(m_assignments, totalBytesRead >= 0);

                        // Success breaks out of the loop, and the log is then returned by the
                        // final return.
                        break;
                    }
                    catch (Exception ex)
                    {
                        logText += ",#3:" + ex.Message;
                    }
                }
            }
            return logText;

        }

        /// <summary>
        /// Walks the tree depth first. For each item it loads the icon; for assignments it also
        /// sets the lesson folder link, the new-version flag and the state. With download true,
        /// state and results are fetched from the server, but only for assignments whose lesson
        /// folder exists. With download false, results and state are read from local files for
        /// every assignment.
        /// </summary>
        public async Task LoadUpdateAssFun(ItemInfo courseItem, bool download)
        {
            Courses.LoadItemIcon(courseItem, download);
            // ItemType.assignment is what the loaders in this class assign to assignment items. The
            // root and any other items only get their icon loaded before recursion reaches their
            // children.
            if (courseItem.type == ItemType.assignment)
            {
                // If the lesson has been unpacked into its folder, the item opens from the local
                // index page, with the folder name passed as the id.
                string lessonFolder = ItemInfo.GetLessonFolder(courseItem.lessonId);
                if (ZipHelper.FolderExists(App.appDataFolder, lessonFolder))
                {
                    courseItem.indexUrl = "/index.html?id=" + lessonFolder;

                    try
                    {
                        string lastLessonVersion = "";
                        // lessonurl.dat holds an XML-serialized string that is compared as the
                        // installed lesson version.
                        string path = Path.GetFullPath(Path.Combine(App.appDataFolder, lessonFolder + "\\lessonurl.dat"));
                        XmlSerializer xs = new XmlSerializer(typeof(string));
                        if (File.Exists(path))
                        {
                            using (StreamReader rd = new StreamReader(path))
                            {
                                lastLessonVersion = (string)xs.Deserialize(rd);

                                // The starting value Int32.MaxValue means an unparseable stored
                                // version never flags an update. For example, stored "3" with
                                // lessonVersion 5 sets isNewLessonVersion, while stored "5" or
                                // "abc" leaves it alone. This method only ever sets the flag to
                                // true.
                                int m_lastLessonVersion = Int32.MaxValue;
                                try
                                {
                                    m_lastLessonVersion = int.Parse(lastLessonVersion);
                                }
                                catch { }

                                if (m_lastLessonVersion < courseItem.lessonVersion)
                                    courseItem.isNewLessonVersion = true;
                            }
                        }
                    }
                    catch { }

                    // Server state is downloaded only when the lesson folder exists and the caller
                    // asked for downloads.
                    if (download) await DownloadAssState(courseItem);
                }

                // The offline path runs whether or not the folder exists. LoadAssResults is async
                // void but contains no await, so it finishes before ParseAssResultsAndStates reads
                // the fields it set.
                if (!download)
                {
                    LoadAssResults(courseItem);
                    LessonState state = new LessonState();
                    
                    await state.ParseAssResultsAndStates(courseItem);
                }

            }

            // Children are handled one at a time, each awaited in turn, so calling this on the
            // root processes every assignment in tree order.
            for (int i = 0; i < courseItem.m_childItems.Count; i++)
            {
                await LoadUpdateAssFun(courseItem.m_childItems[i], download);
            }
        }


        /// <summary>
        /// Posts the item's lesson state and local state version to the state sync endpoint. On
        /// success, the version the server returns is stored in both results and the item,
        /// stateSyncStat is cleared and results is saved. A BadRequest reply deletes the local
        /// state file, and any failure leaves the local versions as they were. Both paths clear
        /// item.synchronize and return 0. A non-numeric version in the reply throws out of the
        /// method.
        /// </summary>
        public static async Task<int> SaveAssStates(ItemInfo item, LessonState results)
        {
            var content = new JsonObject();
            // The modification time is the current UTC time from Helpers.GetNowUTCTime, not a time
            // stored in the state.
            content.Add("modified_date", Helpers.GetNowUTCTime());
            content.Add("state", results.state);
            // The state version is sent as a string, whereas SaveAssResults sends its version as a
            // number.
            content.Add("version", results.stateVersion.ToString());
            string data = content.ToString();

            JWTResponse response = await JWT.PostJSONData("assignments/" + item.id + "/state/sync", data, true);
            if (!response.isSuccess)
            {
                // Only BadRequest removes the local state file; other failed replies keep it.
                if (response.statusCode == HttpStatusCode.BadRequest)
                {
                    await LessonState.DeleteStateFile(item);
                }

                item.synchronize = false;
                return 0;
            }
            JsonValue json = JsonValue.Parse(response.data);

            string m_state = Courses.GetJSONValue(json, "state");

            string m_version = Courses.GetJSONValue(json, "version");

            // int.Parse throws on a non-numeric version, which leaves stateSyncStat as it was and
            // skips the save.
            results.stateVersion = int.Parse(m_version);
            item.stateVersion = m_version;

            // Zero marks the state as synced. Save then persists results with the server's version
            // and the cleared flag.
            results.stateSyncStat = 0;
            await results.Save(item);

            item.synchronize = false;
            return 0;
        }

        /// <summary>
        /// Posts the overall and per-page results to the score sync endpoint. On success, it copies
        /// the server's results version and the posted counts and time onto the item, then saves.
        /// Failures are handled as in SaveAssStates: BadRequest deletes the local state file,
        /// synchronize is cleared and 0 is returned.
        /// </summary>
        public static async Task<int> SaveAssResults(ItemInfo item, LessonState results)
        {

            double result = 0;
            try
            {
                // scaled is a percent string turned into a fraction: "85" becomes 0.85 and is sent
                // as "0.85". N2 follows the current culture, so commas are replaced to give a dot
                // decimal separator. An unparseable scaled value is sent as "0.00".
                result = double.Parse(results.scaled, System.Globalization.CultureInfo.InvariantCulture) / 100;
            }
            catch { }
            string resstr = result.ToString("N2");


            // Total time is the sum of the page times, and pages whose time is not numeric add
            // nothing. For example, "30", "45" and "x" give 75.
            ulong total_time = 0;
            for (int tt = 0; tt < results.m_pages.Count; tt++)
            {
                try
                {
                    total_time += ulong.Parse(results.m_pages[tt].time);
                }
                catch { }
            }


            var content = new JsonObject();
            content.Add("modified_date", Helpers.GetNowUTCTime());
            // These counts and the per-page fields below are parsed without a guard, so a
            // non-numeric value throws before anything is posted.
            content.Add("checks_count", int.Parse(results.checksCount));
            content.Add("errors_count", int.Parse(results.errorsCount));
            content.Add("mistake_count", int.Parse(results.mistakesCount));
            content.Add("score", resstr.Replace(',', '.'));
            content.Add("time", total_time);
            content.Add("version", results.resultsVersion);
            var arr = new JsonArray();
            // Each page becomes one object in paginated_results. The page score only has commas
            // replaced and is otherwise sent as stored.
            for (int tt = 0; tt < results.m_pages.Count; tt++)
            {
                var res = new JsonObject();
                res.Add("mistake_count", int.Parse(results.m_pages[tt].mistake_count));
                res.Add("checks_count", int.Parse(results.m_pages[tt].checks_count));
                res.Add("score", results.m_pages[tt].score.Replace(',', '.'));
                res.Add("page_number", int.Parse(results.m_pages[tt].page_number));
                res.Add("time", int.Parse(results.m_pages[tt].time));
                res.Add("page_name", results.m_pages[tt].page_name);
                res.Add("errors_count", int.Parse(results.m_pages[tt].errors_count));
                arr.Add(res);
            }
            content.Add("paginated_results", arr);

            string data = content.ToString();


            JWTResponse response = await JWT.PostJSONData("assignments/" + item.id + "/score/sync", data, true);
            if (!response.isSuccess)
            {
                if (response.statusCode == HttpStatusCode.BadRequest)
                {
                    await LessonState.DeleteStateFile(item);
                }

                item.synchronize = false;
                return 0;
            }
            JsonValue json = JsonValue.Parse(response.data);
            string m_version = Courses.GetJSONValue(json, "version");

            // The server's version becomes the new local results version, both as the number in
            // results and as the string on the item.
            results.resultsVersion = int.Parse(m_version);
            item.resultsVersion = m_version;

            // The item's display fields take the values that were just posted, so cards show the
            // local results without another download.
            item.spentTime = results.spentTime;
            item.errorsCount = results.errorsCount;
            item.mistakesCount = results.mistakesCount;
            item.checksCount = results.checksCount;

            results.resSyncStat = 0;
            await results.Save(item);

            item.synchronize = false;
            return 0;
        }

        /// <summary>
        /// Searches the shared tree through the singleton, so it finds nothing useful until a
        /// loader has filled m_assignments.
        /// </summary>
        public static ItemInfo GetItemByID(string itemid)
        {
            return assignments.m_assignments.GetItemByID(itemid);
        }
        /// <summary>
        /// Same lookup by lesson id; checkidx is passed straight through to
        /// ItemInfo.GetItemByLessonID.
        /// </summary>
        public static ItemInfo GetItemByLessonID(string itemid, bool checkidx = false)
        {
            return assignments.m_assignments.GetItemByLessonID(itemid, checkidx);
        }

        /// <summary>
        /// Downloads the server state into the state file named from the lesson id, then the
        /// results into the score file named from the assignment id. Only then does it parse both
        /// into the item, so ParseAssResultsAndStates runs after both downloads have been awaited.
        /// </summary>
        public static async Task DownloadAssState(ItemInfo courseItem)
        {
            string url = App.currentServerApi + "v2/assignments/" + courseItem.id + "/state/sync";
            string filename = ItemInfo.GetAssServerStateFileName(courseItem.lessonId, true);
            await Downloader.DownloadWithProgress(url, filename, null, -1, true);

            await DownloadAssResults(courseItem);
            LessonState state = new LessonState();
            await state.ParseAssResultsAndStates(courseItem);
        }

        /// <summary>
        /// Downloads the score file and loads it straight into the item's fields through
        /// LoadAssResults.
        /// </summary>
        public static async Task DownloadAssResults(ItemInfo courseItem)
        {
            string url = App.currentServerApi + "v2/assignments/" + courseItem.id + "/score/sync";
            string filename = ItemInfo.GetAssScoreFileName(courseItem.id, true);
            await Downloader.DownloadWithProgress(url, filename, null, -1, true);

            LoadAssResults(courseItem);
        }


        /// <summary>
        /// Reads only the results version from the server and writes it to both the item and the
        /// LessonState. Every failure is swallowed. If the version is not numeric, the item keeps
        /// the new string while state keeps its old number.
        /// </summary>
        public static async Task GetAssResultsVersion(ItemInfo courseItem, LessonState state)
        {

            try
            {
                string url = "assignments/" + courseItem.id +
                "/score/sync";
                JWTResponse response = await JWT.GetData(url);
                if (response.isSuccess)
                {
                    JsonValue json = JsonValue.Parse(response.data);

                    courseItem.resultsVersion = Courses.GetJSONValue(json, "version");

                    state.resultsVersion = int.Parse(courseItem.resultsVersion);
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as GetAssResultsVersion, but for the state version from the state sync endpoint.
        /// </summary>
        public static async Task GetAssStateVersion(ItemInfo courseItem, LessonState state)
        {
            try
            {
                string url = "assignments/" + courseItem.id +
                "/state/sync";
                JWTResponse response = await JWT.GetData(url);
                if (response.isSuccess)
                {
                    JsonValue json = JsonValue.Parse(response.data);

                    courseItem.stateVersion = Courses.GetJSONValue(json, "version");

                    state.stateVersion = int.Parse(courseItem.stateVersion);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the saved score file, if it exists and is not empty, into the item's version,
        /// modified date, counts and score. It is declared async void but contains no await, so it
        /// runs to completion before returning. Every error is swallowed, leaving the fields set up
        /// to the failing line.
        /// </summary>
        public static async void LoadAssResults(ItemInfo courseItem)
        {
            try
            {
                string filename = ItemInfo.GetAssScoreFileName(courseItem.id, true);

                if (Courses.FileExists(filename))
                {
                    string data;
                    using (var str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, filename))))
                    using (var sr = new StreamReader(str))
                    {
                        data = sr.ReadToEnd();
                    }
                    if (data.Length > 0)
                    {
                        JsonValue json = JsonValue.Parse(data);

                        courseItem.resultsVersion = Courses.GetJSONValue(json, "version");

                        courseItem.modifiedDate = Courses.ParseDate(Courses.GetJSONValue(json, "modified_date"));
                        courseItem.mistakesCount = Courses.GetJSONValue(json, "mistake_count");
                        courseItem.checksCount = Courses.GetJSONValue(json, "checks_count");
                        courseItem.errorsCount = Courses.GetJSONValue(json, "errors_count");
                        courseItem.score = Courses.GetJSONValue(json, "score");

                        // Same conversion as in SyncAss: a fraction such as 0.29 becomes "29", and
                        // an unparseable score becomes "0".
                        int m_score = 0;
                        try
                        {
                            m_score = (int)Math.Round(double.Parse(courseItem.score, CultureInfo.InvariantCulture) * 100, 9);
                        }
                        catch { }
                        courseItem.score = m_score.ToString();
                    }
                }
            }
            catch { }
        }




        /// <summary>
        /// Maps one XML assignment element, whose data is held in hyphenated attributes, onto a new
        /// ItemInfo and adds it under parent. The whole body is guarded, so an element that throws,
        /// for example with a non-numeric state-code, is skipped and never added.
        /// </summary>
        private void LoadAssignment(XElement element, ref ItemInfo parent)
        {
            try
            {
                ItemInfo courseItem = new ItemInfo();

                courseItem.type = ItemType.assignment;
                courseItem.parent = parent;

                courseItem.title = Courses.Unescape(Courses.GetAttribute(element, "lesson-title"));
                courseItem.teacher = Courses.GetAttribute(element, "teacher");
                courseItem.stateCode = (ItemInfo.ASS_STATE)int.Parse(Courses.GetAttribute(element, "state-code"));
                courseItem.score = Courses.GetAttribute(element, "score");

                // The XML score is also treated as a fraction and stored as a whole percent, for
                // example 0.29 becomes "29" and an unparseable value becomes "0".
                int m_score = 0;
                try
                {
                    m_score = (int)Math.Round(double.Parse(courseItem.score, CultureInfo.InvariantCulture) * 100, 9);
                }
                catch { }
                courseItem.score = m_score.ToString();

                courseItem.errorsCount = Courses.GetAttribute(element, "errors-count");
                courseItem.checksCount = Courses.GetAttribute(element, "checks-count");
                courseItem.mistakesCount = Courses.GetAttribute(element, "mistake-count");

                courseItem.dueDate = Courses.ParseDate(Courses.GetAttribute(element, "due-date"));

                courseItem.lessonId = Courses.GetAttribute(element, "lesson-id");
                courseItem.coursId = Courses.GetAttribute(element, "course-id");
                courseItem.id = Courses.GetAttribute(element, "id");
                courseItem.url = Courses.GetAttribute(element, "lesson-url");
                courseItem.size = Courses.GetAttribute(element, "lesson-size");
                courseItem.expired = Courses.GetAttribute(element, "expired");
                courseItem.pages = Courses.GetAttribute(element, "pages");
                courseItem.icon = Courses.GetAttribute(element, "lesson-icon");
                // Flags are true only for the exact attribute text "true".
                courseItem.singleAccess = Courses.GetAttribute(element, "single-access") == "true";
                courseItem.blockAfterDueDate = Courses.GetAttribute(element, "block-after-due-date") == "true";



                // As in the JSON path, a lesson known to Courses supplies url, indexUrl and size.
                ItemInfo lesson = Courses.GetItemByID(courseItem.lessonId);
                if (lesson != null)
                {
                    courseItem.url = lesson.url;
                    courseItem.indexUrl = lesson.indexUrl;
                    courseItem.size = lesson.size;
                }

                parent.m_childItems.Add(courseItem);
            }
            catch { }
        }


        /// <summary>
        /// The list is two levels deep: each child of the root element is a group, and each child
        /// of a group is one assignment. Every assignment is added under the m_assignments root.
        /// </summary>
        private void LoadElement(XElement element, ref ItemInfo parent)
        {
            foreach (XElement iele in element.Elements())
            {
                foreach (XElement ele in iele.Elements())
                {
                    LoadAssignment(ele, ref m_assignments);
                }
            }
        }


        /// <summary>
        /// Asks the server to set the state to 3, then marks the item SUBMITTED and writes that
        /// code into its LessonState whatever the reply. Request failures are swallowed, so the
        /// local change is made even when the request fails. The method returns true whenever it
        /// completes.
        /// </summary>
        public static async Task<bool> SetAssStateSubmit(ItemInfo courseItem)
        {

            try
            {
                string url = "assignments/state/" +
                courseItem.id;
                JWTResponse response = await JWT.PutJSONData(url, "{\"state\":3}");
                if (response.isSuccess)
                {
                    JsonValue json = JsonValue.Parse(response.data);

                }
            }
            catch { }

            // The saved state is loaded before stateCode is set, so the rest of the stored state
            // is kept and only the code changes when it is saved.
            courseItem.stateCode = ItemInfo.ASS_STATE.SUBMITTED;
            LessonState state = new LessonState();
            await state.Load(courseItem);
            state.stateCode = courseItem.stateCode;
            await state.Save(courseItem);

            return true;
        }

        /// <summary>
        /// Moves an assignment from NOT_STARTED to ONGOING. Any other current state returns false
        /// without a request. The server is asked for state 2, and the local change and save happen
        /// whatever the reply, as in SetAssStateSubmit.
        /// </summary>
        public static async Task<bool> SetAssStateOutgoing(ItemInfo courseItem)
        {
            if (courseItem.stateCode != ItemInfo.ASS_STATE.NOT_STARTED)
                return false;

            try
            {
                string url = "assignments/state/" +
                courseItem.id;
                JWTResponse response = await JWT.PutJSONData(url, "{\"state\":2}");
                if (response.isSuccess)
                {
                    JsonValue json = JsonValue.Parse(response.data);
                }
            }
            catch { }

            courseItem.stateCode = ItemInfo.ASS_STATE.ONGOING;
            LessonState state = new LessonState();
            await state.Load(courseItem);
            state.stateCode = courseItem.stateCode;
            await state.Save(courseItem);

            return true;
        }
        /// <summary>
        /// Fills the list by walking the whole tree once for each ASS_STATE value, in the ascending
        /// order Enum.GetValues returns, so cards are grouped by state. Each pass is awaited in
        /// turn so the groups keep that order. As async void, it cannot be awaited by callers.
        /// </summary>
        public static async void BuildAssView(ListBox view, MouseButtonEventHandler eventh)
        {
            foreach (ItemInfo.ASS_STATE ast in Enum.GetValues(typeof(ItemInfo.ASS_STATE)))
            {
                await BuildAssBrickViewFun(assignments.m_assignments, view, eventh, 0, ast);
            }
        }

        /// <summary>
        /// Adds a card for root when it is an assignment in m_state, then recurses into every child
        /// with the same filter. Each card is a ListViewItem whose DataContext is the assignment
        /// and whose left-button preview event goes to eventh.
        /// </summary>
        public static async Task BuildAssBrickViewFun(ItemInfo root, ListBox view, MouseButtonEventHandler eventh, int margin, ItemInfo.ASS_STATE m_state)
        {

            if (root.type == ItemType.assignment && root.stateCode == m_state)
            {
                Border bord = new Border();
                // Submitted and completed cards get a light grey background; every other state is
                // white.
                bord.Background = new SolidColorBrush((root.stateCode == ItemInfo.ASS_STATE.SUBMITTED || root.stateCode == ItemInfo.ASS_STATE.COMPLETED) ?
                    Color.FromArgb(255, 240, 240, 240) : Color.FromArgb(255, 255, 255, 255));
                bord.BorderThickness = new Thickness(1, 1, 3, 3);
                bord.CornerRadius = new CornerRadius(3);
                bord.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 200, 200, 200));
                bord.Padding = new Thickness(4);

                Grid mgrid = new Grid();

                // The card grid has two auto-sized columns for labels and values and nine auto
                // rows. In order, the rows hold title, description, class, subject, teacher, due
                // date, component icons, state and score.
                for (int tt = 0; tt < 2; tt++)
                {
                    ColumnDefinition cc = new ColumnDefinition();
                    cc.Width = new GridLength(0, GridUnitType.Auto);
                    mgrid.ColumnDefinitions.Add(cc);
                }

                for (int tt = 0; tt < 9; tt++)
                {
                    RowDefinition rc = new RowDefinition();
                    rc.Height = new GridLength(0, GridUnitType.Auto);
                    mgrid.RowDefinitions.Add(rc);
                }

                mgrid.Width = 460;

                mgrid.DataContext = root;
                mgrid.Margin = new Thickness(4);
                mgrid.MinHeight = 70;

                // The icon comes from Helpers.GetIcon with the default assignment icon name as the
                // fallback.
                var bitmap = Helpers.GetIcon(root.icon, "default_assignment_icon.png");

                Image img = new Image();
                img.Source = bitmap;
                img.Stretch = Stretch.Uniform;
                img.VerticalAlignment = VerticalAlignment.Center;
                img.HorizontalAlignment = HorizontalAlignment.Center;
                // If the image fails to load at run time, the bundled default assignment icon
                // replaces it.
                img.ImageFailed += (sender, e) => {

                    BitmapImage bitmap2 = new BitmapImage();
                    bitmap2.BeginInit();
                    bitmap2.UriSource = new Uri("pack://application:,,,/Assets/default_assignment_icon.png");
                    bitmap2.EndInit();
                    img.Source = bitmap2;
                };


                Border rect = new Border();
                rect.Width = 80;
                rect.Height = 80;
                rect.Child = img;
                rect.Margin = new Thickness(0, 4, 2, 0);
                rect.BorderThickness = new Thickness(1);
                rect.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
                rect.Padding = new Thickness(2);
                rect.VerticalAlignment = VerticalAlignment.Top;
                rect.HorizontalAlignment = HorizontalAlignment.Right;
                rect.CornerRadius = new CornerRadius(3);
                // The 80x80 icon box sits right-aligned in column 1 and spans all nine rows.
                Grid.SetColumn(rect, 1);
                Grid.SetColumnSpan(rect, 2);
                Grid.SetRow(rect, 0);
                Grid.SetRowSpan(rect, 9);
                mgrid.Children.Add(rect);

                TextBlock title = new TextBlock();
                title.TextWrapping = TextWrapping.NoWrap;
                title.FontWeight = FontWeights.Bold;
                title.Margin = new Thickness(4, 0, 0, 0);
                title.Text = root.title;
                title.Foreground = new SolidColorBrush(ItemInfo.textColor);
                title.HorizontalAlignment = HorizontalAlignment.Left;
                title.VerticalAlignment = VerticalAlignment.Top;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                // A fixed width with ellipsis trimming keeps a long title on a single line.
                title.Width = 320;
                title.FontSize = 18;
                Grid.SetRow(title, 0);
                Grid.SetColumn(title, 0);
                Grid.SetColumnSpan(title, 2);
                mgrid.Children.Add(title);


                TextBlock descr = new TextBlock();
                descr.TextWrapping = TextWrapping.NoWrap;
                descr.MaxHeight = 20;
                descr.Margin = new Thickness(4, 0, 0, 10);
                descr.Text = root.Description;
                descr.Foreground = new SolidColorBrush(ItemInfo.textColor);
                descr.HorizontalAlignment = HorizontalAlignment.Left;
                descr.VerticalAlignment = VerticalAlignment.Center;
                descr.TextTrimming = TextTrimming.CharacterEllipsis;
                descr.Width = 320;
                descr.FontSize = 14;
                Grid.SetRow(descr, 1);
                Grid.SetColumn(descr, 0);
                Grid.SetColumnSpan(descr, 2);
                mgrid.Children.Add(descr);

                TextBlock classTitle = new TextBlock();
                classTitle.TextWrapping = TextWrapping.NoWrap;
                classTitle.Margin = new Thickness(4, 0, 0, 0);
                classTitle.Text = Local.LK("GlobalClass");
                classTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                classTitle.HorizontalAlignment = HorizontalAlignment.Left;
                classTitle.VerticalAlignment = VerticalAlignment.Center;
                classTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                classTitle.Width = 210;
                classTitle.FontSize = 15;
                Grid.SetRow(classTitle, 2);
                Grid.SetColumn(classTitle, 0);
                mgrid.Children.Add(classTitle);

                TextBlock className = new TextBlock();
                className.TextWrapping = TextWrapping.NoWrap;
                className.Margin = new Thickness(4, 0, 0, 0);
                // A missing class or subject name is shown as empty text.
                className.Text = root.className != null && root.className.Length > 0 ? root.className : "";
                className.Foreground = new SolidColorBrush(ItemInfo.textColor);
                className.HorizontalAlignment = HorizontalAlignment.Left;
                className.VerticalAlignment = VerticalAlignment.Center;
                className.TextTrimming = TextTrimming.CharacterEllipsis;
                className.Width = 210;
                className.FontSize = 15;
                className.FontWeight = FontWeights.Medium;
                Grid.SetRow(className, 2);
                Grid.SetColumn(className, 1);
                mgrid.Children.Add(className);


                TextBlock subjectTitle = new TextBlock();
                subjectTitle.TextWrapping = TextWrapping.NoWrap;
                subjectTitle.Margin = new Thickness(4, 0, 0, 0);
                subjectTitle.Text = Local.LK("GlobalSubject");
                subjectTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                subjectTitle.HorizontalAlignment = HorizontalAlignment.Left;
                subjectTitle.VerticalAlignment = VerticalAlignment.Center;
                subjectTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                subjectTitle.Width = 210;
                subjectTitle.FontSize = 15;
                Grid.SetRow(subjectTitle, 3);
                Grid.SetColumn(subjectTitle, 0);
                mgrid.Children.Add(subjectTitle);

                TextBlock subjectName = new TextBlock();
                subjectName.TextWrapping = TextWrapping.NoWrap;
                subjectName.Margin = new Thickness(4, 0, 0, 0);
                subjectName.Text = root.subjectName != null && root.subjectName.Length > 0 ? root.subjectName : "";
                subjectName.Foreground = new SolidColorBrush(ItemInfo.textColor);
                subjectName.HorizontalAlignment = HorizontalAlignment.Left;
                subjectName.VerticalAlignment = VerticalAlignment.Center;
                subjectName.TextTrimming = TextTrimming.CharacterEllipsis;
                subjectName.Width = 210;
                subjectName.FontSize = 15;
                subjectName.FontWeight = FontWeights.Medium;
                Grid.SetRow(subjectName, 3);
                Grid.SetColumn(subjectName, 1);
                mgrid.Children.Add(subjectName);


                TextBlock teacherTitle = new TextBlock();
                teacherTitle.TextWrapping = TextWrapping.NoWrap;
                teacherTitle.Margin = new Thickness(4, 0, 0, 0);
                teacherTitle.Text = Local.LK("LessonTeacher");
                teacherTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                teacherTitle.HorizontalAlignment = HorizontalAlignment.Left;
                teacherTitle.VerticalAlignment = VerticalAlignment.Center;
                teacherTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                teacherTitle.Width = 210;
                teacherTitle.FontSize = 15;
                Grid.SetRow(teacherTitle, 4);
                Grid.SetColumn(teacherTitle, 0);
                mgrid.Children.Add(teacherTitle);

                TextBlock teacherName = new TextBlock();
                teacherName.TextWrapping = TextWrapping.NoWrap;
                teacherName.Margin = new Thickness(4, 0, 0, 0);
                teacherName.Text = root.teacher.Length > 0 ? root.teacher : "";
                teacherName.Foreground = new SolidColorBrush(ItemInfo.textColor);
                teacherName.HorizontalAlignment = HorizontalAlignment.Left;
                teacherName.VerticalAlignment = VerticalAlignment.Center;
                teacherName.TextTrimming = TextTrimming.CharacterEllipsis;
                teacherName.Width = 210;
                teacherName.FontSize = 15;
                teacherName.FontWeight = FontWeights.Medium;
                Grid.SetRow(teacherName, 4);
                Grid.SetColumn(teacherName, 1);
                mgrid.Children.Add(teacherName);


                TextBlock endDateTitle = new TextBlock();
                endDateTitle.TextWrapping = TextWrapping.NoWrap;
                endDateTitle.Margin = new Thickness(4, 0, 0, 0);
                endDateTitle.Text = Local.LK("GlobalEndDate");
                endDateTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                endDateTitle.HorizontalAlignment = HorizontalAlignment.Left;
                endDateTitle.VerticalAlignment = VerticalAlignment.Center;
                endDateTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                endDateTitle.Width = 400;
                endDateTitle.FontSize = 15;
                Grid.SetRow(endDateTitle, 5);
                Grid.SetColumn(endDateTitle, 0);
                Grid.SetColumnSpan(endDateTitle, 2);
                mgrid.Children.Add(endDateTitle);

                // The due-date value cell is built inside a guard, so a formatting error leaves
                // only that cell out instead of the whole card.
                try
                {
                    TextBlock endDateName = new TextBlock();
                    endDateName.TextWrapping = TextWrapping.NoWrap;
                    endDateName.Margin = new Thickness(4, 0, 0, 0);
                    // DateTime.MinValue is shown as blank; any other date uses the current
                    // culture's general date and time pattern.
                    endDateName.Text = (root.dueDate != DateTime.MinValue) ?
                        root.dueDate.ToString("G", System.Globalization.DateTimeFormatInfo.CurrentInfo) : "";
                    endDateName.Foreground = new SolidColorBrush(ItemInfo.textColor);
                    endDateName.HorizontalAlignment = HorizontalAlignment.Left;
                    endDateName.VerticalAlignment = VerticalAlignment.Center;
                    endDateName.TextTrimming = TextTrimming.CharacterEllipsis;
                    endDateName.Width = 210;
                    endDateName.FontSize = 15;
                    endDateName.FontWeight = FontWeights.Medium;
                    Grid.SetRow(endDateName, 5);
                    Grid.SetColumn(endDateName, 1);
                    mgrid.Children.Add(endDateName);
                }
                catch { }



                TextBlock componentsTitle = new TextBlock();
                componentsTitle.TextWrapping = TextWrapping.NoWrap;
                componentsTitle.Margin = new Thickness(4, 0, 0, 0);
                componentsTitle.Text = Local.LK("GlobalComponents");
                componentsTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                componentsTitle.HorizontalAlignment = HorizontalAlignment.Left;
                componentsTitle.VerticalAlignment = VerticalAlignment.Center;
                componentsTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                componentsTitle.Width = 210;
                componentsTitle.FontSize = 15;
                Grid.SetRow(componentsTitle, 6);
                Grid.SetColumn(componentsTitle, 0);
                mgrid.Children.Add(componentsTitle);

                // right is the left margin for the next component icon. Each icon shown adds its
                // 20-pixel maximum height, so the icons line up side by side in one cell. For
                // example, a lesson with the text editor gives offsets 0 and 20, and all three
                // icons give 0, 20 and 40.
                double right = 0;

                // The library icon appears only when the assignment has a non-empty lesson id.
                if (root.lessonId != null && root.lessonId.Length > 0)
                {
                    BitmapImage bitmap2 = new BitmapImage();
                    bitmap2.BeginInit();
                    bitmap2.UriSource = new Uri("pack://application:,,,/Assets/library.png");
                    bitmap2.EndInit();

                    Image img2 = new Image();
                    img2.MaxHeight = 20;
                    img2.Source = bitmap2;
                    img2.Stretch = Stretch.Uniform;
                    img2.VerticalAlignment = VerticalAlignment.Center;
                    img2.HorizontalAlignment = HorizontalAlignment.Left;
                    img2.Margin = new Thickness(right, 0, 0, 0);
                    Grid.SetRow(img2, 6);
                    Grid.SetColumn(img2, 1);
                    mgrid.Children.Add(img2);

                    right += img2.MaxHeight;
                }

                // The attachment icon marks assignments that allow file upload.
                if (root.allow_to_upload_file)
                {
                    BitmapImage bitmap0 = new BitmapImage();
                    bitmap0.BeginInit();
                    bitmap0.UriSource = new Uri("pack://application:,,,/Assets/attachment.png");
                    bitmap0.EndInit();

                    Image img0 = new Image();
                    img0.MaxHeight = 20;
                    img0.Source = bitmap0;
                    img0.Stretch = Stretch.Uniform;
                    img0.VerticalAlignment = VerticalAlignment.Center;
                    img0.HorizontalAlignment = HorizontalAlignment.Left;
                    img0.Margin = new Thickness(right, 0, 0, 0);
                    Grid.SetRow(img0, 6);
                    Grid.SetColumn(img0, 1);
                    mgrid.Children.Add(img0);

                    right += img0.MaxHeight;
                }

                // The subject icon marks assignments with the text editor enabled.
                if (root.enable_text_editor)
                {
                    BitmapImage bitmap1 = new BitmapImage();
                    bitmap1.BeginInit();
                    bitmap1.UriSource = new Uri("pack://application:,,,/Assets/subject.png");
                    bitmap1.EndInit();

                    Image img1 = new Image();
                    img1.MaxHeight = 20;
                    img1.Source = bitmap1;
                    img1.Stretch = Stretch.Uniform;
                    img1.VerticalAlignment = VerticalAlignment.Center;
                    img1.HorizontalAlignment = HorizontalAlignment.Left;
                    img1.Margin = new Thickness(right, 0, 0, 0);
                    Grid.SetRow(img1, 6);
                    Grid.SetColumn(img1, 1);
                    mgrid.Children.Add(img1);

                    right += img1.MaxHeight;
                }




                TextBlock stateTitle = new TextBlock();
                stateTitle.TextWrapping = TextWrapping.NoWrap;
                stateTitle.Margin = new Thickness(4, 0, 0, 0);
                stateTitle.Text = Local.LK("LessonState");
                stateTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                stateTitle.HorizontalAlignment = HorizontalAlignment.Left;
                stateTitle.VerticalAlignment = VerticalAlignment.Center;
                stateTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                stateTitle.Width = 210;
                stateTitle.FontSize = 15;
                Grid.SetRow(stateTitle, 7);
                Grid.SetColumn(stateTitle, 0);
                mgrid.Children.Add(stateTitle);


                BitmapImage sbitmap2 = new BitmapImage();
                sbitmap2.BeginInit();
                // The state icon comes from GetStateIcon as a pack URI into the application's
                // Assets.
                sbitmap2.UriSource = new Uri(GetStateIcon(root.stateCode));
                sbitmap2.EndInit();

                Image simg2 = new Image();
                simg2.MaxHeight = 20;
                simg2.Source = sbitmap2;
                simg2.Stretch = Stretch.Uniform;
                simg2.VerticalAlignment = VerticalAlignment.Center;
                simg2.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetRow(simg2, 7);
                Grid.SetColumn(simg2, 1);
                mgrid.Children.Add(simg2);

                TextBlock stateName = new TextBlock();
                stateName.TextWrapping = TextWrapping.NoWrap;
                stateName.Text = GetStateText(root.stateCode);
                stateName.Foreground = new SolidColorBrush(ItemInfo.textColor);
                stateName.HorizontalAlignment = HorizontalAlignment.Left;
                stateName.VerticalAlignment = VerticalAlignment.Center;
                stateName.TextTrimming = TextTrimming.CharacterEllipsis;
                // The 22-pixel left margin places the state text just past the 20-pixel state icon
                // in the same cell.
                stateName.Margin = new Thickness(22, 0, 0, 0);
                stateName.Width = 210;
                stateName.FontSize = 15;
                stateName.FontWeight = FontWeights.Medium;
                Grid.SetRow(stateName, 7);
                Grid.SetColumn(stateName, 1);
                mgrid.Children.Add(stateName);

                TextBlock scoreTitle = new TextBlock();
                scoreTitle.TextWrapping = TextWrapping.NoWrap;
                scoreTitle.Margin = new Thickness(4, 0, 0, 0);
                scoreTitle.Text = Local.LK("LessonScoreTotal");
                scoreTitle.Foreground = new SolidColorBrush(ItemInfo.textColor);
                scoreTitle.HorizontalAlignment = HorizontalAlignment.Left;
                scoreTitle.VerticalAlignment = VerticalAlignment.Center;
                scoreTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                scoreTitle.Width = 210;
                scoreTitle.FontSize = 15;
                Grid.SetRow(scoreTitle, 8);
                Grid.SetColumn(scoreTitle, 0);
                mgrid.Children.Add(scoreTitle);


                // The score block is a third of the 460-pixel grid width, about 153 pixels. It
                // shows the grade text when grade is set and the score otherwise.
                mgrid.Children.Add(CreateProgressBlock(root, mgrid.Width / 3, root.grade));



                bord.Child = mgrid;
                ListViewItem gvi = new ListViewItem();
                gvi.Content = bord;
                // The click handler is attached to the list item, and DataContext carries the
                // assignment for the handler to read.
                gvi.PreviewMouseLeftButtonDown += eventh;
                gvi.DataContext = root;

                view.Items.Add(gvi);
            }
            // Recursion continues from every item, matched or not, so nested assignments are
            // reached too; margin grows by 20 per level.
            for (int i = 0; i < root.m_childItems.Count; i++)
            {
                await BuildAssBrickViewFun(root.m_childItems[i], view, eventh, margin + 20, m_state);
            }
        }

        /// <summary>
        /// Builds the score row: a percent label followed by a 10-pixel track of the given width,
        /// with the filled bar sized and coloured by Courses.SetProgress. A null or empty score
        /// argument falls back to root.score. The panel places itself in row 8, column 1 of the
        /// card grid.
        /// </summary>
        public static StackPanel CreateProgressBlock(ItemInfo root, double width, string score)
        {
            if (score == null || score == "") score = root.score;

            StackPanel pnlDownload = new StackPanel();
            pnlDownload.Orientation = Orientation.Horizontal;
            Grid.SetRow(pnlDownload, 8);
            Grid.SetColumn(pnlDownload, 1);

            TextBlock tbPerc = new TextBlock();
            tbPerc.TextWrapping = TextWrapping.NoWrap;
            tbPerc.Margin = new Thickness(0, 0, 4, 0);
            // The label shows the score text with " %" appended, so the percent value from the
            // loaders reads as "85 %".
            tbPerc.Text = score + " %";
            tbPerc.Foreground = new SolidColorBrush(ItemInfo.textColor);
            tbPerc.VerticalAlignment = VerticalAlignment.Center;
            tbPerc.FontSize = 15;
            tbPerc.FontWeight = FontWeights.Medium;
            pnlDownload.Children.Add(tbPerc);

            Grid progressBack = new Grid();
            progressBack.Width = width;
            progressBack.Height = 10;
            progressBack.Background = new SolidColorBrush(ItemInfo.progressBackground);

            Border progress = new Border();
            progress.Height = 10;
            // Each bar gets a name built from the assignment id, and the track width is kept on
            // its DataContext.
            progress.Name = "progr" + root.id;
            progress.DataContext = progressBack.Width;
            progress.HorizontalAlignment = HorizontalAlignment.Left;
            // An item with a non-empty indexUrl gets the download-progress colour, and any other
            // item gets the uninstalled colour. LoadUpdateAssFun sets indexUrl when the lesson
            // folder exists.
            Courses.SetProgress(progress, score, new SolidColorBrush(
                root.indexUrl.Length > 0 ? ItemInfo.downloadProgressColor : ItemInfo.progressUninstColor));
            progressBack.Children.Add(progress);

            pnlDownload.Children.Add(progressBack);


            return pnlDownload;
        }





        /// <summary>
        /// Returns the localized label for a state. Values outside the five cases give the literal
        /// "Unknown".
        /// </summary>
        public static string GetStateText(ItemInfo.ASS_STATE state)
        {
            string ret = "Unknown";
            switch (state)
            {
                case ItemInfo.ASS_STATE.NOT_STARTED:
                    ret = Local.LK("LossonStateNew");
                    break;
                case ItemInfo.ASS_STATE.ONGOING:
                    ret = Local.LK("LossonStateCurrent");
                    break;
                case ItemInfo.ASS_STATE.SUBMITTED:
                    ret = Local.LK("LossonStateSent");
                    break;
                case ItemInfo.ASS_STATE.COMPLETED:
                    ret = Local.LK("LossonStateClosed");
                    break;
                case ItemInfo.ASS_STATE.ARCHIVED:
                    ret = Local.LK("LossonStateArchived");
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns a pack URI into the Assets folder. Not started and any unlisted value use
        /// play_outline.png, ongoing uses play_black.png, and submitted, completed and archived
        /// share done.png.
        /// </summary>
        public static string GetStateIcon(ItemInfo.ASS_STATE state)
        {
            string ret = "play_outline.png";
            switch (state)
            {
                case ItemInfo.ASS_STATE.NOT_STARTED:
                    ret = "play_outline.png";
                    break;
                case ItemInfo.ASS_STATE.ONGOING:
                    ret = "play_black.png";
                    break;
                case ItemInfo.ASS_STATE.SUBMITTED:
                    ret = "done.png";
                    break;
                case ItemInfo.ASS_STATE.COMPLETED:
                    ret = "done.png";
                    break;
                case ItemInfo.ASS_STATE.ARCHIVED:
                    ret = "done.png";
                    break;
            }

            return "pack://application:,,,/Assets/" + ret;
        }

        /// <summary>
        /// Root whose child list holds the loaded assignments. Both loaders clear and refill it,
        /// and every lookup and view builder starts from it.
        /// </summary>
        public ItemInfo m_assignments = new ItemInfo();

        /// <summary>
        /// Single shared instance through which the static methods reach m_assignments.
        /// </summary>
        public static Assignments assignments = new Assignments();

    }
}
