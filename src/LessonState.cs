/*
 * Keeps one course item's locally stored progress (counters, score, an opaque state string,
 * version numbers and per-page results) and reconciles it with server copies saved on disk. Load
 * reads an XML file under App.appDataFolder, chosen by the item's type, and Save writes the same
 * shape back. The two Parse methods first call Load, then read the downloaded state and score
 * files, trying JSON first and an older XML layout second. They compare versions and sync statuses
 * to decide whether to push local data through Courses or Assignments or to adopt the server data
 * and Save it. Almost every file or parse error is caught and dropped, so callers see only the
 * fields set before the failure.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Media.Animation;
using System.Json;

namespace garteBex
{
    public class LessonState
    {
        /// <summary>
        /// Set only by Load after it reads a results element; a missing file or a parse error
        /// leaves it false.
        /// </summary>
        public bool isLoaded;
        /// <summary>
        /// Round-trips through the results element; both Parse methods overwrite it with
        /// courseItem.id right after loading.
        /// </summary>
        public string itemid;
        /// <summary>
        /// The Parse methods store whole seconds since 1970-01-01 here as text, while ResetResults
        /// stores the current date in the current culture's format.
        /// </summary>
        public string time;
        /// <summary>
        /// Counters stay as the text found in the files and are copied onto ItemInfo unchanged;
        /// nothing here does arithmetic on them.
        /// </summary>
        public string spentTime;
        public string checksCount;
        public string errorsCount;
        /// <summary>
        /// Starts as "0", and Load also turns an empty attribute into "0", so it has a value before
        /// any load and when the attribute is absent.
        /// </summary>
        public string mistakesCount = "0";
        /// <summary>
        /// Score as a whole-number percentage string: a server score of 0.85 becomes "85" in the
        /// Parse methods.
        /// </summary>
        public string scaled;
        /// <summary>
        /// Opaque text that is passed along unchanged; it is taken from the server only when the
        /// server side wins the version comparison.
        /// </summary>
        public string state;
        /// <summary>
        /// Sync status: 0 after construction, 1 after ResetResults, 2 when Load finds no attribute.
        /// The Parse methods push local data when it is 1, or when it is 2 and the server version
        /// is lower than the local one.
        /// </summary>
        public int resSyncStat;
        /// <summary>
        /// Same rule as resSyncStat, applied to state and stateVersion instead of results.
        /// </summary>
        public int stateSyncStat;
        /// <summary>
        /// Saved as its integer value and restored by casting, so the enum's numeric values must
        /// stay fixed for existing files to load correctly.
        /// </summary>
        public ItemInfo.ASS_STATE stateCode;
        /// <summary>
        /// stateVersion and resultsVersion are the local versions compared with the server files'
        /// "version" values; they change only when server data is adopted or a file is loaded.
        /// </summary>
        public int stateVersion;
        public int resultsVersion;

        /// <summary>
        /// Per-page results in file order. Load and the Parse methods clear and refill it, and
        /// ParseAssResultsAndStates can swap in a new collection, so anything holding the old
        /// reference keeps the old pages.
        /// </summary>
        public ObservableCollection<PageResults> m_pages;

        /// <summary>
        /// With both statuses and both versions at 0, a Parse call adopts any server copy whose
        /// version is zero or more, because neither push condition can hold.
        /// </summary>
        public LessonState()
        {
            isLoaded = false;
            resSyncStat = stateSyncStat = 0;
            stateCode = ItemInfo.ASS_STATE.NOT_STARTED;
            m_pages = new ObservableCollection<PageResults>();
        }

        /// <summary>
        /// Clears every counter to "0", empties state and pages, and mirrors the zeroes onto
        /// m_course. Setting both sync statuses to 1 makes the next Parse call push these cleared
        /// values instead of taking the server's. Nothing is written to disk here, so Save must
        /// follow to persist the reset.
        /// </summary>
        public void ResetResults(ItemInfo m_course)
        {
            time = DateTime.Now.ToString();
            spentTime = "0";
            checksCount = "0";
            errorsCount = "0";
            mistakesCount = "0";
            scaled = "0";
            state = "";
            resSyncStat = stateSyncStat = 1;

            m_course.score = scaled;
            m_course.checksCount = checksCount;
            m_course.errorsCount = errorsCount;
            m_course.mistakesCount = mistakesCount;

            m_pages.Clear();
        }

        /// <summary>
        /// Empties the list box, then lets each page add its own entries through
        /// PageResults.BuildPageView in collection order, passing eventh to each one. Call it again
        /// after the pages change, because the view is not bound to m_pages.
        /// </summary>
        public void BuildView(ListBox view, MouseButtonEventHandler eventh)
        {
            view.Items.Clear();
            for (int i = 0; i < m_pages.Count; ++i)
            {
                m_pages[i].BuildPageView(view, eventh);
            }
        }

        /// <summary>
        /// Removes the same file that Load and Save use for this item. Any error, such as a missing
        /// folder or a locked file, is swallowed. The method contains no await, so it finishes
        /// synchronously.
        /// </summary>
        public static async Task DeleteStateFile(ItemInfo courseItem)
        {
            try
            {
                string stateFilename;

                // Assignments use the assignment file keyed by lessonId; all others use the lesson
                // file keyed by resourceID.
                if (courseItem.type == ItemType.assignment)
                    stateFilename = ItemInfo.GetAssStateFileName(courseItem.lessonId);
                else
                    stateFilename = ItemInfo.GetLessonStateFileName(courseItem.resourceID);

                // File.Delete does not throw when the file itself is absent, so deleting twice is
                // harmless.
                File.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, stateFilename)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pages are cleared first, so after a failure the collection is empty or holds only the
        /// pages read before the error. String fields take whatever GetAttribute returns, while the
        /// numeric fields keep their previous values when their attribute is empty.
        /// </summary>
        public async Task Load(ItemInfo courseItem)
        {
            m_pages.Clear();
            string stateFilename;

            if (courseItem.type == ItemType.assignment)
                stateFilename = ItemInfo.GetAssStateFileName(courseItem.lessonId);
            else
                stateFilename = ItemInfo.GetLessonStateFileName(courseItem.resourceID);

            try
            {
                string m_path = Path.GetFullPath(Path.Combine(App.appDataFolder, stateFilename));
                // No file means nothing has been stored yet: every field stays as it was and
                // isLoaded stays false.
                if (Courses.FileExists(m_path))
                {
                    using (FileStream stream = File.OpenRead(m_path))
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        string data = sr.ReadToEnd();

                        // Malformed XML throws here, and the catch below leaves every field
                        // unchanged.
                        XDocument xmldoc = XDocument.Parse(data);
                        // This only changes the in-memory declaration; nothing is written back to
                        // the file.
                        if (xmldoc.Declaration != null)
                            xmldoc.Declaration.Encoding = "utf-8";


                        // The root must be the results element that Save writes; any other root is
                        // skipped without error and isLoaded stays false.
                        XElement results = xmldoc.Element("results");
                        if (results != null)
                        {
                            itemid = Courses.GetAttribute(results, "itemid");
                            time = Courses.GetAttribute(results, "time");
                            spentTime = Courses.GetAttribute(results, "spentTime");
                            checksCount = Courses.GetAttribute(results, "checksCount");
                            errorsCount = Courses.GetAttribute(results, "errorsCount");
                            mistakesCount = Courses.GetAttribute(results, "mistakesCount");
                            if (mistakesCount == "")
                                mistakesCount = "0";
                            scaled = Courses.GetAttribute(results, "scaled");
                            state = Courses.GetAttribute(results, "state");

                            string ss = Courses.GetAttribute(results, "stateVersion");
                            // A non-numeric value throws, which ends the load with the fields read
                            // so far already set.
                            if (ss.Length > 0)
                                stateVersion = int.Parse(ss);

                            ss = Courses.GetAttribute(results, "stateCode");
                            if (ss.Length > 0)
                                stateCode = (ItemInfo.ASS_STATE)int.Parse(ss);

                            ss = Courses.GetAttribute(results, "resultsVersion");
                            if (ss.Length > 0)
                                resultsVersion = int.Parse(Courses.GetAttribute(results, "resultsVersion"));

                            ss = Courses.GetAttribute(results, "stateSyncStat");
                            // Files without sync attributes get status 2, where the higher version
                            // wins.
                            if (ss.Length > 0)
                                stateSyncStat = int.Parse(ss);
                            else
                                stateSyncStat = 2;

                            ss = Courses.GetAttribute(results, "resSyncStat");
                            if (ss.Length > 0)
                                resSyncStat = int.Parse(ss);
                            else
                                resSyncStat = 2;

                            // Mirrored onto the item so its counters show the loaded values even
                            // when no server data is adopted later.
                            courseItem.checksCount = checksCount;
                            courseItem.errorsCount = errorsCount;
                            courseItem.mistakesCount = mistakesCount;
                            courseItem.score = scaled;

                            XElement pages = results.Element("pages");
                            if (pages != null)
                            {
                                int mistakes = 0;
                                foreach (XElement contact in pages.Elements("page"))
                                {
                                    PageResults page = new PageResults();
                                    page.mistake_count = Courses.GetAttribute(contact, "mistake_count");
                                    // A page without a mistake count adds nothing; a non-numeric
                                    // one throws, and the catch then ends loading with pages read
                                    // so far kept and isLoaded still false.
                                    if (page.mistake_count.Length > 0)
                                        mistakes += int.Parse(page.mistake_count);
                                    page.checks_count = Courses.GetAttribute(contact, "checks_count");
                                    page.errors_count = Courses.GetAttribute(contact, "errors_count");
                                    page.score = Courses.GetAttribute(contact, "score");
                                    page.time = Courses.GetAttribute(contact, "time");
                                    page.page_name = Courses.GetAttribute(contact, "page_name");
                                    page.page_number = Courses.GetAttribute(contact, "page_number");

                                    m_pages.Add(page);
                                }
                            }

                            isLoaded = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes the fields as attributes of a results element, with one page child per entry
        /// inside a pages element, which is the layout Load reads. It returns without writing when
        /// the item's lesson folder is absent from App.appDataFolder. Assignments use lessonId for
        /// both the file and the folder, and other items use resourceID.
        /// </summary>
        public async Task Save(ItemInfo courseItem)
        {
            string lessonFolder;
            string stateFilename;

            if (courseItem.type == ItemType.assignment)
            {
                stateFilename = ItemInfo.GetAssStateFileName(courseItem.lessonId);
                lessonFolder = ItemInfo.GetLessonFolder(courseItem.lessonId);
            }
            else
            {
                stateFilename = ItemInfo.GetLessonStateFileName(courseItem.resourceID);
                lessonFolder = ItemInfo.GetLessonFolder(courseItem.resourceID);
            }

            if (!ZipHelper.FolderExists(App.appDataFolder, lessonFolder))
                return;

            try
            {
                // FileMode.Create replaces any earlier file completely, so pages no longer in
                // m_pages disappear from disk.
                using (FileStream fs = File.Open(Path.GetFullPath(Path.Combine(App.appDataFolder, stateFilename)), FileMode.Create, FileAccess.Write))
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    // Needed for the FlushAsync call below, because an XmlWriter created without
                    // Async throws from its async methods.
                    settings.Async = true;

                    using (XmlWriter writer = XmlWriter.Create(fs, settings))
                    {
                        writer.WriteStartElement("results");

                        // Load reads attributes by name, so their order here does not matter.
                        writer.WriteAttributeString("itemid", itemid);
                        writer.WriteAttributeString("time", time);
						writer.WriteAttributeString("spentTime", spentTime);
						writer.WriteAttributeString("checksCount", checksCount);
                        writer.WriteAttributeString("errorsCount", errorsCount);
                        writer.WriteAttributeString("mistakesCount", mistakesCount);
                        writer.WriteAttributeString("scaled", scaled);
                        // Integers and the enum are written as plain decimal text that Load parses
                        // back with int.Parse.
                        writer.WriteAttributeString("stateVersion", stateVersion.ToString());
                        writer.WriteAttributeString("resultsVersion", resultsVersion.ToString());
                        writer.WriteAttributeString("state", state);
                        writer.WriteAttributeString("stateCode", ((int)stateCode).ToString());
                        writer.WriteAttributeString("resSyncStat", resSyncStat.ToString());
                        writer.WriteAttributeString("stateSyncStat", stateSyncStat.ToString());

                        writer.WriteStartElement("pages");

                        for (int i = 0; i < m_pages.Count; ++i)
                        {
                            writer.WriteStartElement("page");

                            writer.WriteAttributeString("checks_count", m_pages[i].checks_count);
                            writer.WriteAttributeString("errors_count", m_pages[i].errors_count);
                            writer.WriteAttributeString("mistake_count", m_pages[i].mistake_count);
                            writer.WriteAttributeString("page_name", m_pages[i].page_name);
                            writer.WriteAttributeString("page_number", m_pages[i].page_number);
                            writer.WriteAttributeString("score", m_pages[i].score);
                            writer.WriteAttributeString("time", m_pages[i].time);

                            writer.WriteEndElement();
                        }

                        // Closes pages and then results; WriteEndDocument closes anything still
                        // open.
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        await writer.FlushAsync();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        //--------------------------------------------------------------
        //Parse lesson results and states and save them to the system
        //-------------------------------------------------------------
        public async Task ParseLessonResultsAndStates(ItemInfo courseItem, bool synchronize)
        {
            // Runs two independent stages, server state and then server results, each inside its
            // own try so that a failure in one does not stop the other.
            string m_state = null;
            // Loading first makes the local versions and sync statuses available before they are
            // compared with the server files.
            await Load(courseItem);
            this.itemid = courseItem.id;

            /*
             * Parse server state
             */
            if (courseItem.indexUrl.Length > 0)
                try
                {
                    // The state stage runs only when indexUrl is non-empty. The JSON file is tried
                    // first, and any exception from it, including a missing file or bad JSON,
                    // falls through to the older XML file.
                    try
                    {
                        using (FileStream stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetLessonServerStateFileName(courseItem.resourceID, true)))))
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            string data = sr.ReadToEnd();
                            // An empty JSON file leaves m_state null, so nothing is compared below
                            // and the XML file is not tried.
                            if (data.Length > 0)
                            {
                                JsonValue json = JsonValue.Parse(data);
                                m_state = Courses.GetJSONValue(json, "state", false);

                                // The version is stored on the item as text and parsed only at the
                                // comparison below.
                                courseItem.stateVersion = Courses.GetJSONValue(json, "version", false);
                            }
                        }
                    }
                    catch
                    {
                        // If this file is missing as well, the exception reaches the outer catch
                        // and the state stage ends with nothing changed.
                        using (FileStream stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetLessonServerStateFileName(courseItem.resourceID, false)))))
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            string data = sr.ReadToEnd();
                            XDocument xmldoc = XDocument.Parse(data);
                            if (xmldoc.Declaration != null)
                                xmldoc.Declaration.Encoding = "utf-8";

                            // Older files may use either a lesson root or an ebook root; lesson is
                            // checked first.
                            XElement lesson = xmldoc.Element("lesson");
                            if (lesson == null)
                                lesson = xmldoc.Element("ebook");
                            if (lesson != null)
                            {
                                XElement m_xmlstate = lesson.Element("state");
                                if (m_xmlstate != null)
                                {
                                    string version = Courses.GetAttribute(m_xmlstate, "version");
                                    courseItem.stateVersion = version;
                                    // XElement.Value joins all text inside the state element,
                                    // including text in any nested elements.
                                    m_state = m_xmlstate.Value;
                                }
                            }
                        }
                    }


                    if (m_state != null)
                    {
                        // A missing or non-numeric version throws here, and the outer catch
                        // swallows it.
                        int m_stateVersion = int.Parse(courseItem.stateVersion);
                        // Example with local stateVersion 5 and stateSyncStat 2: a server version
                        // of 3 pushes the local state, while 5 or 7 replaces state and
                        // stateVersion with the server's. With status 1 the local state is pushed
                        // whatever the versions. With status 0 and a server version below 5,
                        // neither branch runs.
                        if ((stateSyncStat == 1) || ((stateSyncStat == 2) && (m_stateVersion < stateVersion)))
                        {
                            courseItem.synchronize = true;
                            await Courses.SaveLessonStates(courseItem, this);
                        }
                        else if (m_stateVersion >= stateVersion)
                        {
                            state = m_state;
                            stateVersion = m_stateVersion;

                            // Saving right away means the next Load starts from the adopted server
                            // version.
                            await Save(courseItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                }

            //--------------------------------
            //Parse results 
            //--------------------------------
            try
            {
                // Set only when the JSON attempt throws. A JSON file that simply does not exist
                // skips both the JSON reading and the XML reading.
                bool fallback = false;
                try
                {
                    string pp = Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetLessonScoreFileName(courseItem.id, true)));
                    if (File.Exists(pp))
                    {
                        using (FileStream stream = File.OpenRead(pp))
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            string data = sr.ReadToEnd();
                            // An empty file leaves everything as loaded and does not trigger the
                            // fallback.
                            if (data.Length > 0)
                            {
                                JsonValue json = JsonValue.Parse(data);

                                string m_version = Courses.GetJSONValue(json, "version", false);

                                string m_checksCount = Courses.GetJSONValue(json, "checks_count", false);
                                string m_errorsCount = Courses.GetJSONValue(json, "errors_count", false);
                                string m_mistakesCount = Courses.GetJSONValue(json, "mistake_count", false);

                                string score = Courses.GetJSONValue(json, "score", false);
                                string m_spentTime = Courses.GetJSONValue(json, "total_time", false);

                                int m_iscaled = 0;
                                try
                                {
                                    // The server score is a fraction in invariant format: "0.85"
                                    // becomes 85.0, rounds to 85 and is stored as "85". A missing
                                    // or unparsable score leaves 0.
                                    m_iscaled = (int)Math.Round(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100, 9);
                                }
                                catch
                                {
                                }

                                string m_scaled = m_iscaled.ToString();

                                string dateStr = Courses.GetJSONValue(json, "modified_date", false);
                                DateTime date = Courses.ParseDate(dateStr);
                                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                // Whole seconds from 1970-01-01 to the modified date: a date one
                                // day later gives 864000000000 ticks, which divided by 10000000 is
                                // 86400. The Ticks values are subtracted directly, so the date's
                                // Kind is not taken into account.
                                string m_time = ((ulong)(date.Ticks - epoch.Ticks) / 10000000).ToString();

                                // A missing or non-numeric version throws here and sends control
                                // to the XML fallback.
                                int m_resultsVersion = int.Parse(m_version);
                                // Same choice as in the state stage: push local results when
                                // resSyncStat is 1, or when it is 2 and the server version is
                                // lower; otherwise adopt the server's results when their version
                                // is at least the local one.
                                if ((resSyncStat == 1) || ((resSyncStat == 2) && (m_resultsVersion < resultsVersion)))
                                {
                                    courseItem.synchronize = true;
                                    await Courses.SaveLessonResults(courseItem, this);
                                }
                                else if (m_resultsVersion >= resultsVersion)
                                {
                                    // Pages are cleared before the server pages are read and
                                    // before the counters below are replaced.
                                    m_pages.Clear();

                                    JsonArray ar = null;
                                    try
                                    {
                                        // A missing or unreadable paginated_results array is
                                        // ignored and leaves the page list empty.
                                        ar = Courses.GetJSONArray(json, "paginated_results");
                                    }
                                    catch
                                    {
                                    }

                                    if (ar != null)
                                        foreach (JsonValue val in ar)
                                        {
                                            PageResults page = new PageResults();
                                            page.mistake_count = Courses.GetJSONValue(val, "mistake_count", false);
                                            page.checks_count = Courses.GetJSONValue(val, "checks_count", false);
                                            page.errors_count = Courses.GetJSONValue(val, "errors_count", false);
                                            page.score = Courses.GetJSONValue(val, "score", false);
                                            page.time = Courses.GetJSONValue(val, "time", false);
                                            page.page_name = Courses.GetJSONValue(val, "page_name", false);
                                            page.page_number = Courses.GetJSONValue(val, "page_number", false);

                                            m_pages.Add(page);
                                        }

                                    // Counters, version and time are replaced only after every
                                    // server page has been read.
                                    time = m_time;
                                    scaled = m_scaled;
                                    errorsCount = m_errorsCount;
                                    mistakesCount = m_mistakesCount;
                                    checksCount = m_checksCount;
                                    resultsVersion = m_resultsVersion;
                                    spentTime = m_spentTime;

                                    courseItem.checksCount = checksCount;
                                    courseItem.errorsCount = errorsCount;
                                    courseItem.mistakesCount = mistakesCount;
                                    courseItem.score = scaled;
                                    courseItem.spentTime = spentTime;
                                    // Saved only for items with an indexUrl; otherwise the adopted
                                    // values stay in memory and on courseItem.
                                    if (courseItem.indexUrl.Length > 0)
                                        await Save(courseItem);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception in the JSON attempt, including one from the awaited calls,
                    // leads to the XML attempt, even when some fields were already replaced.
                    fallback = true;
                }

                if (fallback)
                {
                    //parsing old version file
                    using (FileStream stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetLessonScoreFileName(courseItem.id, false)))))
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        // The older layout uses hyphenated attribute names and name and number for
                        // page labels. If the file is missing, the exception goes to the outer
                        // catch.
                        string data = sr.ReadToEnd();
                        XDocument xmldoc = XDocument.Parse(data);
                        if (xmldoc.Declaration != null)
                            xmldoc.Declaration.Encoding = "utf-8";

                        XElement lesson = xmldoc.Element("lesson");
                        if (lesson == null)
                            lesson = xmldoc.Element("ebook");
                        if (lesson != null)
                        {
                            string m_version = Courses.GetAttribute(lesson, "version");
                            string m_checksCount = Courses.GetAttribute(lesson, "checks-count");
                            string m_errorsCount = Courses.GetAttribute(lesson, "errors-count");

                            string score = Courses.GetAttribute(lesson, "score");
                            string m_spentTime = Courses.GetAttribute(lesson, "time");

                            int m_iscaled = 0;
                            try
                            {
                                // Same scaling as the JSON path: "0.5" is stored as "50".
                                m_iscaled = (int)Math.Round(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100, 9);
                            }
                            catch
                            {
                            }

                            string m_scaled = m_iscaled.ToString();

                            string dateStr = Courses.GetAttribute(lesson, "modified-date");
                            DateTime date = Courses.ParseDate(dateStr);
                            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            string m_time = ((ulong)(date.Ticks - epoch.Ticks) / 10000000).ToString();

                            int m_resultsVersion = int.Parse(m_version);
                            if ((resSyncStat == 1) || ((resSyncStat == 2) && (m_resultsVersion < resultsVersion)))
                            {
                                courseItem.synchronize = true;
                                await Courses.SaveLessonResults(courseItem, this);
                            }
                            else if (m_resultsVersion >= resultsVersion)
                            {
                                m_pages.Clear();

                                // In this layout pages are direct children of the root element,
                                // not wrapped in a pages element.
                                foreach (XElement contact in lesson.Elements("page"))
                                {
                                    PageResults page = new PageResults();
                                    page.mistake_count = Courses.GetAttribute(contact, "mistake-count");
                                    page.checks_count = Courses.GetAttribute(contact, "checks-count");
                                    page.errors_count = Courses.GetAttribute(contact, "errors-count");
                                    page.score = Courses.GetAttribute(contact, "score");
                                    page.time = Courses.GetAttribute(contact, "time");
                                    page.page_name = Courses.GetAttribute(contact, "name");
                                    page.page_number = Courses.GetAttribute(contact, "number");

                                    m_pages.Add(page);
                                }

                                // Adopted values replace the local ones and are mirrored on
                                // courseItem, just as in the JSON path.
                                time = m_time;
                                scaled = m_scaled;
                                errorsCount = m_errorsCount;
                                checksCount = m_checksCount;
                                resultsVersion = m_resultsVersion;
                                spentTime = m_spentTime;

                                courseItem.checksCount = checksCount;
                                courseItem.errorsCount = errorsCount;
                                courseItem.score = scaled;
                                courseItem.spentTime = spentTime;
                                if (courseItem.indexUrl.Length > 0)
                                    await Save(courseItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        //-------------------------------------------------------------------------------------
        //Parse assignment results and states and save them to the system
        //-------------------------------------------------------------------------------------
        public async Task ParseAssResultsAndStates(ItemInfo courseItem)
        {
            // Follows the same two stages as ParseLessonResultsAndStates but uses the Ass file
            // names and Assignments calls. The state stage runs without the indexUrl check. At the
            // end it reports stateCode changes through Assignments.
            string m_state = null;
            await Load(courseItem);
            this.itemid = courseItem.id;

            /*
             * Parse server state
             */
            try
            {
                try
                {
                    // JSON is tried first; any exception falls back to the XML file, whose root
                    // element must be assignment.
                    string ppath = Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetAssServerStateFileName(courseItem.lessonId, true)));
                    using (FileStream stream = File.OpenRead(ppath))
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        string data = sr.ReadToEnd();
                        if (data.Length > 0)
                        {
                            JsonValue json = JsonValue.Parse(data);
                            m_state = Courses.GetJSONValue(json, "state", false);

                            courseItem.stateVersion = Courses.GetJSONValue(json, "version", false);
                        }
                    }
                }
                catch
                {
                    using (FileStream stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetAssServerStateFileName(courseItem.lessonId, false)))))
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        string data = sr.ReadToEnd();
                        XDocument xmldoc = XDocument.Parse(data);
                        if (xmldoc.Declaration != null)
                            xmldoc.Declaration.Encoding = "utf-8";

                        XElement lesson = xmldoc.Element("assignment");
                        if (lesson != null)
                        {
                            XElement x_state = lesson.Element("state");
                            if (x_state != null)
                            {
                                string version = Courses.GetAttribute(x_state, "version");
                                courseItem.stateVersion = version;
                                m_state = x_state.Value;
                            }
                        }
                    }
                }

                    if (m_state != null)
                    {
                        int m_stateVersion = int.Parse(courseItem.stateVersion);
                        // Unlike the lesson variant, the else branch adopts the server state
                        // whatever its version, so with status 0 a server version of 2 replaces a
                        // local version of 5.
                        if ((stateSyncStat == 1) || ((stateSyncStat == 2) && (m_stateVersion < stateVersion)))
                        {
                            courseItem.synchronize = true;
                            await Assignments.SaveAssStates(courseItem, this);
                        }
                        else
                        {
                            state = m_state;
                            stateVersion = m_stateVersion;

                            await Save(courseItem);
                        }
                    }
            }
            catch (Exception ex)
            {
            }


            /*
             * Parse server results
             */
            try
            {
                // The JSON results file is keyed by courseItem.id, while the XML fallback below is
                // keyed by courseItem.lessonId.
                using (FileStream stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetAssScoreFileName(courseItem.id, true)))))
                using (StreamReader sr = new StreamReader(stream))
                {
                    string data = sr.ReadToEnd();
                    // An empty file skips the sync decision, but the stateCode checks and the
                    // return below still run, so the XML file is not read.
                    if (data.Length > 0)
                    {
                        JsonValue json = JsonValue.Parse(data);

                        string m_version = Courses.GetJSONValue(json, "version", false);

                        string m_checksCount = Courses.GetJSONValue(json, "checks_count", false);
                        string m_errorsCount = Courses.GetJSONValue(json, "errors_count", false);
                        string m_mistakesCount = Courses.GetJSONValue(json, "mistake_count", false);

                        string score = Courses.GetJSONValue(json, "score", false);
                        string m_spentTime = Courses.GetJSONValue(json, "total_time", false);

                        int m_iscaled = 0;
                        try
                        {
                            // A fractional server score becomes a whole percentage, for example
                            // "0.72" becomes "72".
                            m_iscaled = (int)Math.Round(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100, 9);
                        }
                        catch
                        {
                        }

                        string m_scaled = m_iscaled.ToString();

                        string dateStr = Courses.GetJSONValue(json, "modified_date", false);
                        DateTime date = Courses.ParseDate(dateStr);
                        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        string m_time = ((ulong)(date.Ticks - epoch.Ticks) / 10000000).ToString();

                        int m_resultsVersion = int.Parse(m_version);
                        // Push on status 1, or on status 2 with a lower server version; adopt the
                        // server's results when their version is at least the local one.
                        if ((resSyncStat == 1) || ((resSyncStat == 2) && (m_resultsVersion < resultsVersion)))
                        {
                            courseItem.synchronize = true;
                            await Assignments.SaveAssResults(courseItem, this);
                        }
                        else if (m_resultsVersion >= resultsVersion)
                        {
                            m_pages.Clear();

                            JsonArray ar = null;
                            try
                            {
                                ar = Courses.GetJSONArray(json, "paginated_results");
                            }
                            catch
                            {
                            }

                            if (ar != null)
                                foreach (JsonValue val in ar)
                                {
                                    PageResults page = new PageResults();
                                    page.mistake_count = Courses.GetJSONValue(val, "mistake_count", false);
                                    page.checks_count = Courses.GetJSONValue(val, "checks_count", false);
                                    page.errors_count = Courses.GetJSONValue(val, "errors_count", false);
                                    page.score = Courses.GetJSONValue(val, "score", false);
                                    page.time = Courses.GetJSONValue(val, "time", false);
                                    page.page_name = Courses.GetJSONValue(val, "page_name", false);
                                    page.page_number = Courses.GetJSONValue(val, "page_number", false);
                                    m_pages.Add(page);
                                }

                            time = m_time;
                            scaled = m_scaled;
                            errorsCount = m_errorsCount;
                            mistakesCount = m_mistakesCount;
                            checksCount = m_checksCount;
                            resultsVersion = m_resultsVersion;
                            spentTime = m_spentTime;

                            courseItem.checksCount = checksCount;
                            courseItem.errorsCount = errorsCount;
                            courseItem.mistakesCount = mistakesCount;
                            courseItem.score = scaled;
                            courseItem.spentTime = spentTime;
                            if (courseItem.indexUrl.Length > 0)
                                await Save(courseItem);
                        }
                    }

                    // Reports a local stateCode that is ahead of the item's: NOT_STARTED to
                    // ONGOING or SUBMITTED goes through SetAssStateOutgoing, and ONGOING to
                    // SUBMITTED through SetAssStateSubmit. The second test reads
                    // courseItem.stateCode after the first call has finished.
                    if ((courseItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED) && ((stateCode == ItemInfo.ASS_STATE.ONGOING) || (stateCode == ItemInfo.ASS_STATE.SUBMITTED)))
                    {
                        await Assignments.SetAssStateOutgoing(courseItem);
                    }
                    if ((courseItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && (stateCode == ItemInfo.ASS_STATE.SUBMITTED))
                    {
                        await Assignments.SetAssStateSubmit(courseItem);
                    }

                    // Returning here skips both the XML fallback and the repeated stateCode checks
                    // at the end of the method.
                    return;
                }
            }
            catch
            {
            }

            // Reached only when the JSON stage throws, for example because the file is missing or
            // the JSON is bad.
            try
            {
                using (FileStream stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetAssScoreFileName(courseItem.lessonId, false)))))
                using (StreamReader sr = new StreamReader(stream))
                {
                    string data = sr.ReadToEnd();
                    XDocument xmldoc = XDocument.Parse(data);
                    if (xmldoc.Declaration != null)
                        xmldoc.Declaration.Encoding = "utf-8";

                    XElement lesson = xmldoc.Element("assignment");
                    if (lesson != null)
                    {
                        string m_version = Courses.GetAttribute(lesson, "version");
                        string m_checksCount = Courses.GetAttribute(lesson, "checks-count");
                        string m_errorsCount = Courses.GetAttribute(lesson, "errors-count");

                        string score = Courses.GetAttribute(lesson, "score");
                        string m_spentTime = Courses.GetAttribute(lesson, "time");

                        int m_iscaled = 0;
                        try
                        {
                            m_iscaled = (int)Math.Round(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100, 9);
                        }
                        catch
                        {
                        }

                        string m_scaled = m_iscaled.ToString();

                        string dateStr = Courses.GetAttribute(lesson, "modified-date");
                        DateTime date = Courses.ParseDate(dateStr);
                        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        string m_time = ((ulong)(date.Ticks - epoch.Ticks) / 10000000).ToString();

                        int m_resultsVersion = int.Parse(m_version);

                        // Here the mistake total is the sum of the pages' mistake-count values:
                        // pages with 2, an empty value and 3 give "5".
                        int mistakes = 0;

                        // The file's pages replace the local ones only when the server's results
                        // are taken below.
                        ObservableCollection<PageResults> pages = new ObservableCollection<PageResults>();
                        foreach (XElement contact in lesson.Elements("page"))
                        {
                            PageResults page = new PageResults();
                            page.mistake_count = Courses.GetAttribute(contact, "mistake-count");
                            // A non-numeric count throws before any field changes, which ends this
                            // stage.
                            if (page.mistake_count.Length > 0)
                                mistakes += int.Parse(page.mistake_count);
                            page.checks_count = Courses.GetAttribute(contact, "checks-count");
                            page.errors_count = Courses.GetAttribute(contact, "errors-count");
                            page.score = Courses.GetAttribute(contact, "score");
                            page.page_name = Courses.GetAttribute(contact, "name");
                            page.time = Courses.GetAttribute(contact, "time");
                            page.page_number = Courses.GetAttribute(contact, "number");

                            pages.Add(page);
                        }

                        // The else branch adopts the file's results whatever the versions, as in
                        // the state stage above.
                        if ((resSyncStat == 1) || ((resSyncStat == 2) && (m_resultsVersion < resultsVersion)))
                        {
                            courseItem.synchronize = true;
                            await Assignments.SaveAssResults(courseItem, this);
                        }
                        else
                        {
                            // Replaces the collection object instead of clearing and refilling the
                            // existing one.
                            m_pages = pages;
                            time = m_time;
                            scaled = m_scaled;
                            errorsCount = m_errorsCount;
                            // The item's mistake total comes from the file's pages.
                            mistakesCount = mistakes.ToString();
                            checksCount = m_checksCount;
                            resultsVersion = m_resultsVersion;
                            spentTime = m_spentTime;

                            courseItem.checksCount = checksCount;
                            courseItem.errorsCount = errorsCount;
                            courseItem.mistakesCount = mistakesCount;
                            courseItem.score = scaled;
                            courseItem.spentTime = spentTime;
                            // Saved without the indexUrl check that the JSON path applies.
                            await Save(courseItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Runs after the XML fallback, or after any failure in it, using the stateCode that
            // Load set.
            if ((courseItem.stateCode == ItemInfo.ASS_STATE.NOT_STARTED) && ((stateCode == ItemInfo.ASS_STATE.ONGOING) || (stateCode == ItemInfo.ASS_STATE.SUBMITTED)))
            {
                await Assignments.SetAssStateOutgoing(courseItem);
            }
            if ((courseItem.stateCode == ItemInfo.ASS_STATE.ONGOING) && (stateCode == ItemInfo.ASS_STATE.SUBMITTED))
            {
                await Assignments.SetAssStateSubmit(courseItem);
            }
        }
    }
}
