/*
 * Represents one node of a content tree of sections, courses, chapters, lessons, ebooks,
 * assignments, files and links. Each node holds display data, results and sync flags, and its
 * children sit in m_childItems. Lookups, counts, searches and UI refreshes walk that tree depth
 * first from the node they are called on. Static helpers build cache file names from
 * App.currentServerID and the normalized App.userLogin, so they give different names once either
 * value changes. The static file and essay methods work on the assignment tree under
 * Assignments.assignments.m_assignments. They send uploads, deletions and text to the server API,
 * retrying after a 401, and they keep pending work in a binary state file through SaveOfflineData
 * and LoadOfflineData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Microsoft.Win32;

using System.Json;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Runtime.Serialization.Formatters;
using System.Windows.Documents;

namespace garteBex
{
    public class ItemInfo
    {
        /// <summary>
        /// Stored in stateCode. The values run from 1 to 5, so a stateCode never assigned holds the
        /// default 0, which is none of these names.
        /// </summary>
        public enum ASS_STATE : int
        {
            NOT_STARTED = 1,
            ONGOING = 2,
            SUBMITTED = 3,
            COMPLETED = 4,
            ARCHIVED = 5,
        }

        /// <summary>
        /// Codes stored in type. The constructor starts every node at UNDEFINED, and Find only
        /// matches nodes typed LESSON, ASSIGNMENT or EBOOK.
        /// </summary>
        public const int COURSE_INFO_TYPE_ROOT = -2;
        public const int COURSE_INFO_TYPE_UNDEFINED = -1;
        public const int COURSE_INFO_TYPE_SECTION = 0;
        public const int COURSE_INFO_TYPE_COURSE = 1;
        public const int COURSE_INFO_TYPE_CHAPTER = 2;
        public const int COURSE_INFO_TYPE_LESSON = 3;
        public const int COURSE_INFO_TYPE_EBOOK = 4;
        public const int COURSE_INFO_TYPE_ASSIGNMENT = 5;
        public const int COURSE_INFO_TYPE_ASSIGNMENT_OUTGOING = 6;
        public const int COURSE_INFO_TYPE_ASSIGNMENT_COMPLETED = 7;
        public const int COURSE_INFO_TYPE_FILE = 8;
        public const int COURSE_INFO_TYPE_URL = 9;

        /// <summary>
        /// A non-empty value is treated as installed: RefreshProgresses switches to the installed
        /// colours and bold name, and GetItemByLessonID with checkidx only accepts such nodes.
        /// </summary>
        public string indexUrl;
        public string url;
        public string description;
        public string shortDescription;
        public string title;
        public string lessonTitle;
        public string lessonDescription;
        public string tags;
        public string icon;

        /// <summary>
        /// Matched by GetItemByID and LoadOfflineData, appended to the names of the UI elements
        /// RefreshProgresses looks up, and used in the assignment file and text request paths.
        /// </summary>
        public string id;
        /// <summary>
        /// Matched by GetItemByResourceID. The constructor leaves it null, so a null search value
        /// matches the first node whose resourceID was never set.
        /// </summary>
        public string resourceID;

        public string original_id;
        /// <summary>
        /// Kept as text; GetTotalDownloadSize parses it and counts an empty or unparsable value as
        /// 0.
        /// </summary>
        public string size;

        public int type;
        public string resourceType;
        public string stateVersion;
        public string resultsVersion;
        public string expired = "0";

        public bool isDownloaded = false;
        public bool downloadInProgress = false;
        public bool downloadSuccess = false;

        public bool deviceReached = false;
        public bool isNewLessonVersion = false;
        public bool accessCheck = false;

        /// <summary>
        /// Other code sets refresh; RefreshProgresses acts on it and clears it.
        /// CheckForSynchronization and IsUnsynchronized read synchronize but do not clear it.
        /// </summary>
        public bool refresh = false;
        public bool synchronize = false;

        public string className;
        public string subjectName;
        public string owner;

        public DateTime validity;
        /// <summary>
        /// Text, not a number: ResultPercent only appends " %", and RefreshProgresses passes it as
        /// is to Courses.SetProgress.
        /// </summary>
        public string score = "0";
        public string grade;
        public string checksCount = "0";
        public string errorsCount = "0";
        public string mistakesCount = "0";
        public string spentTime = "0";
        public DateTime dueDate;
        public DateTime modifiedDate = new DateTime();

        /// <summary>
        /// Followed upward by GetParentView; null marks the top of the tree.
        /// </summary>
        public ItemInfo parent = null;      // parent item

        public string teacher;
        public ItemInfo.ASS_STATE stateCode;
        /// <summary>
        /// Matched by GetItemByLessonID; the constructor leaves it null.
        /// </summary>
        public string lessonId;

        public string coursId;

        public string pages;

        public bool singleAccess;     // vienreizea uzdevums
        public bool blockAfterDueDate;    // aizliegt nosūtīt pēc izpildes termiņa

        public bool allow_to_upload_file;
        public bool enable_text_editor;
        /// <summary>
        /// Sent to the server by AssignText and written to the state file by SaveOfflineData while
        /// essayTextChanged is set.
        /// </summary>
        public String essayText = "";
        public int lessonVersion = 0;

        public string indivId;  // individual description storage location

        public string externalURL = null;

        public bool isDirty = false;

        public RoundProgressControl progress = null;

        /// <summary>
        /// Null until set; LoadOfflineData creates it when it restores a file. DeleteFile and
        /// UploadFile index into it directly, so it must be non-null before they are called, while
        /// SyncAllFiles and SaveOfflineData skip nodes where it is null.
        /// </summary>
        public Collection<FileInfo> files;
        public Collection<ExternalResourceInfo> externalResources;

        /// <summary>
        /// Set when LoadOfflineData restores text and cleared only when AssignText gets 200 OK.
        /// While set, SaveOfflineData keeps the text in the state file.
        /// </summary>
        public bool essayTextChanged = false;

        public bool installInProgress = false;
        public bool installError = false;
        public bool rootChapter = false;

        /// <summary>
        /// Created as an ObservableCollection but typed as Collection. Every recursive walk here
        /// iterates it without a null check, so it must stay non-null.
        /// </summary>
        public Collection<ItemInfo> m_childItems;
        /// <summary>
        /// Cast to Assignment.AssignmentDetails by the file methods. For any other type the as cast
        /// gives null, the call then throws, and the surrounding catch drops the exception, so the
        /// file list is simply not rebuilt.
        /// </summary>
        public AppPageContent view = null;        // ItemInfo view
        public Collection<EbookResource> resources;

        /// <summary>
        /// Public static and not readonly, so a change here affects every node and every later
        /// refresh.
        /// </summary>
        public static Color prinono_ForegroundColor = Color.FromArgb(255, 55, 55, 55);
        public static Color prinono_ColorRed = Color.FromArgb(255, 255, 36, 108);
        public static Color prinono_ColorMenuTextNormal = Color.FromArgb(255, 0, 0, 0);
        public static Color prinono_TopLine = Color.FromArgb(255, 51, 111, 122);
        public static Color prinono_Blue = Color.FromArgb(255, 217, 217, 216);
        public static Color prinono_Red = Color.FromArgb(255, 255, 36, 108);
        public static Color prinono_TextForeground = Color.FromArgb(255, 0, 0, 0);
        public static string fontFamily = "Segoe UI";
        /// <summary>
        /// RefreshProgresses picks progressColor for installed nodes (non-empty indexUrl) and
        /// progressUninstColor for the rest.
        /// </summary>
        public static Color progressColor = Color.FromArgb(255, 50, 178, 135);
        public static Color progressUninstColor = Color.FromArgb(255, 140, 145, 140);
        public static Color progressBackground = Color.FromArgb(255, 233, 233, 233);
        public static Color progressInstallColor = Color.FromArgb(255, 200, 0, 0);
        public static Color installedTextColor = Color.FromArgb(255, 50, 178, 135);

        public static Color downloadProgressColor = Color.FromArgb(255, 50, 178, 135);
        public static Color downloadProgressBackground = Color.FromArgb(100, 50, 178, 135);
        public static Color downloadProgressBorder = Color.FromArgb(100, 50, 178, 135);

        public static Color textColor = Color.FromArgb(255, 80, 80, 80);

        /// <summary>
        /// Sets every string that Find and RefreshProgresses call members on to "", so an unfilled
        /// node does not throw there. lessonId, resourceID, files and the other unlisted references
        /// stay null.
        /// </summary>
        public ItemInfo()        
        {
            indexUrl = "";
            url = "";
            description = "";
            shortDescription = "";
            title = "";
            tags = "";
            icon = "";
            id = "";
            original_id = "";
            size = "";
            essayText = "";
            type = COURSE_INFO_TYPE_UNDEFINED;
            stateVersion = "";
            resultsVersion = "";
            expired = "0";
            deviceReached = false;
            isNewLessonVersion = false;
            accessCheck = false;
            refresh = false;
            synchronize = false;
            isDownloaded = false;
            essayTextChanged = false;
            installInProgress = false;
            installError = false;
            rootChapter = false;
            score = "0";
            checksCount = "0";
            errorsCount = "0";
            mistakesCount = "0";
            modifiedDate = new DateTime();
            view = null;
            parent = null;
            m_childItems = new ObservableCollection<ItemInfo>();
            resources = new ObservableCollection<EbookResource>();
        }

        ~ItemInfo()
        {
        }

        public string Name
        {
            get
            {
                return title;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
        }

        public string Image
        {
            get
            {
                return icon;
            }
        }

        public string Result
        {
            get
            {
                return score;
            }
        }

        /// <summary>
        /// For score "85" this gives "85 %". A non-numeric score is passed through unchanged.
        /// </summary>
        public string ResultPercent
        {
            get
            {
                string perc = score + " %";
                return perc;
            }
        }

        public string Id
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// Updates only while refresh is set. It finds three named elements in the page's logical
        /// tree, skips any that are absent, and then clears the flag. It always recurses into the
        /// children, so a flagged child under an unflagged parent still gets updated.
        /// </summary>
        public void RefreshProgresses(Page page)
        {
            if (refresh)
            {
                // FindLogicalNode matches on element Name, so the page must have named this Border
                // "progr" followed by the id. A node with id "42" looks for "progr42".
                object temp = LogicalTreeHelper.FindLogicalNode(page, "progr" + id);
                if (temp != null)
                {
                    Border prog = temp as Border;
                    if (prog != null)
                    {
                        // The bar's colour shows whether the node is installed;
                        // Courses.SetProgress receives the score text unchanged.
                        Courses.SetProgress(prog, score, new SolidColorBrush(indexUrl.Length > 0 ? ItemInfo.progressColor : ItemInfo.progressUninstColor));
                    }
                }

                // The percentage label is expected to be a TextBlock named "progrVal" followed by
                // the id.
                temp = LogicalTreeHelper.FindLogicalNode(page, "progrVal" + id);
                if (temp != null)
                {
                    (temp as TextBlock).Text = ResultPercent;
                    (temp as TextBlock).Foreground = new SolidColorBrush(indexUrl.Length > 0 ? ItemInfo.installedTextColor : ItemInfo.textColor);
                }

                // The title is bold and in the installed colour only while indexUrl is non-empty;
                // otherwise both settings are reset, so a node that loses its indexUrl goes back
                // to normal on the next refresh.
                temp = LogicalTreeHelper.FindLogicalNode(page, "name" + id);
                if (temp != null)
                {
                    if (indexUrl.Length > 0)
                    {
                        (temp as TextBlock).FontWeight = FontWeights.Bold;
                        (temp as TextBlock).Foreground = new SolidColorBrush(ItemInfo.installedTextColor);
                    }
                    else
                    {
                        (temp as TextBlock).FontWeight = FontWeights.Normal;
                        (temp as TextBlock).Foreground = new SolidColorBrush(ItemInfo.textColor);
                    }
                }
                // Cleared so later passes skip this node until other code flags it again.
                refresh = false;
            }
            // Runs whatever the node's own flag was, so one call on the root refreshes every
            // flagged node in the tree.
            for (int i = 0; i < m_childItems.Count; i++)
            {
                m_childItems[i].RefreshProgresses(page);
            }
        }

        /// <summary>
        /// Server id "7" and item id "42" give "s_7_42". The lesson and assignment state file names
        /// below are placed inside this folder.
        /// </summary>
        public static string GetLessonFolder(String id)
        {
            return "s_" + App.currentServerID + "_" + id;
        }

        /// <summary>
        /// Server id "7" and id "42" give "s_7_icon_42.png". The prefix comes from
        /// GetIconFilePrefix, so both use the same pattern.
        /// </summary>
        public static string GetIconFileName(string id)
        {
            return GetIconFilePrefix() + id + ".png";
        }

        public static string GetIconFilePrefix()
        {
            return "s_" + App.currentServerID + "_icon_";
        }

        /// <summary>
        /// Unlike the single icon name, this one also includes the normalized login, so each user
        /// has separate icon archives.
        /// </summary>
        public static string GetIconZipFileName(string id)
        {
            return "s_" + App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_icons_" + id + ".zip";
        }

        /// <summary>
        /// The name is appended as given after the id, so any extension it has is kept.
        /// </summary>
        public static string GetExternalResourceFileName(string id, String name)
        {
            return "s_" + App.currentServerID + "_file_" + id + "_" + name;
        }

        /// <summary>
        /// Has no "s_" prefix, unlike the per-item names, and always ends in .jsn.
        /// </summary>
        public static String GetSectionsFileName()
        {
            return App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mSections.jsn";
        }

        /// <summary>
        /// The jwt flag selects a .jsn name instead of the .xml one, so both formats can sit side
        /// by side in the cache.
        /// </summary>
        public static String GetCurriculumFileName(bool jwt = false)
        {
            return App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mCurriculum" + ((jwt) ? ".jsn" : ".xml");
        }

        public static String GetCurriculumItemFileName(String id)
        {
            return "s_" + App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mItem_" + id + ".jsn";
        }

        /// <summary>
        /// Same pattern as the curriculum name, with the jwt flag choosing .jsn or .xml.
        /// </summary>
        public static String GetAssignmentFileName(bool jwt = false)
        {
            return App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mAssignments" + ((jwt) ? ".jsn" : ".xml");
        }

        /// <summary>
        /// One file per assignment id, with the jwt flag choosing the extension.
        /// </summary>
        public static String GetAssignmentIndividualFileName(string id, bool jwt = false)
        {
            return App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mAssIndividual_" + id + ((jwt) ? ".jsn" : ".xml");
        }

        /// <summary>
        /// Per-user, per-lesson score cache; the jwt flag chooses the extension.
        /// </summary>
        public static String GetLessonScoreFileName(String id, bool jwt = false)
        {
            return "s_" + App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mLessonScore_" + id + ((jwt) ? ".jsn" : ".xml");
        }

        public static String GetAssScoreFileName(String id, bool jwt = false)
        {
            return "s_" + App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mAssScore_" + id + ((jwt) ? ".jsn" : ".xml");
        }

        public static String GetAssDetailsFileName(String id, bool jwt = false)
        {
            return "s_" + App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mAssDetails_" + id + ((jwt) ? ".jsn" : ".xml");
        }

        /// <summary>
        /// Binary file written by SaveOfflineData and read by LoadOfflineData.
        /// </summary>
        public static String GetFilesStateFileName()
        {
            return "s_" + App.currentServerID + "_" + UserPrivateData.UserNameNormalize(App.userLogin) + "_mFileState.dat";
        }

        /// <summary>
        /// Shared suffix, so other code can recognize lesson state files by their ending.
        /// </summary>
        public static String GetLessonStateFileNameBody()
        {
            return "_mLessonState.xml";
        }

        /// <summary>
        /// Has no server id, because GetLessonStateFileName places it in a folder that already
        /// carries one.
        /// </summary>
        public static String GetLessonStateFileNameWithoutFolder()
        {
            return "s_" + UserPrivateData.UserNameNormalize(App.userLogin) + ItemInfo.GetLessonStateFileNameBody();
        }

        /// <summary>
        /// Server "7", id "42" and a normalized login U give "s_7_42\s_U_mLessonState.xml".
        /// </summary>
        public static String GetLessonStateFileName(String id)
        {
            return GetLessonFolder(id) + "\\" + GetLessonStateFileNameWithoutFolder();
        }

        public static String GetAssStateFileNameBody()
        {
            return "_mAssState.xml";
        }

        /// <summary>
        /// Same pattern as the lesson state name, with the assignment suffix.
        /// </summary>
        public static String GetAssStateFileNameWithoutFolder()
        {
            return "s_" + UserPrivateData.UserNameNormalize(App.userLogin)  + ItemInfo.GetAssStateFileNameBody();
        }

        public static String GetAssStateFileName(String id)
        {
            return GetLessonFolder(id) + "\\" + GetAssStateFileNameWithoutFolder();
        }

        /// <summary>
        /// Stored in the same item folder as the local state files; the jwt flag chooses the
        /// extension.
        /// </summary>
        public static String GetLessonServerStateFileName(String id, bool jwt = false)
        {
            return GetLessonFolder(id) + "\\s_" + UserPrivateData.UserNameNormalize(App.userLogin) + ((jwt) ? "_mLessonServerState.jsn" : "_mLessonServerState.xml");
        }

        public static String GetAssServerStateFileName(String id, bool jwt = false)
        {
            return GetLessonFolder(id) + "\\s_" + UserPrivateData.UserNameNormalize(App.userLogin) + ((jwt) ? "_mAssServerState.jsn" : "_mAssServerState.xml");
        }

        /// <summary>
        /// Keeps the part after the last slash. For "a/b.png" the scan stops at index 1, the
        /// increment moves past the slash, and the result is GetIconFileName("b.png"). With no
        /// slash after the first character the whole url is used. An empty url gives "".
        /// </summary>
        public static string FormatIconFileName(string url)
        {
            string res = "";
            if (url.Length > 0)
            {
                // The loop never tests index 0, so a slash there is not treated as a separator.
                Int32 i = url.Length - 1;
                while (i > 0)
                {
                    if (url[i] == '/')
                        break;
                    i--;
                }
                // Steps past the slash so it is not copied into the file name.
                if (i > 0) i++;

                res = GetIconFileName(url.Substring(i));
            }
            return res;
        }

        /// <summary>
        /// Searches depth first for the node with the given id and returns a three-element JSON
        /// array of title, id and icon address, or null if no node matches. Only the title goes
        /// through JsonPrimitive; the id and address are placed between quotes as they are.
        /// </summary>
        public string GetLessonJSONInfo(String itemid)
        {
            String retval = null;

            if (id == itemid)
            {
                // Blocks the calling thread until Courses.LoadItemIcon has finished, so icon is
                // read only after that load is done.
                Task t = Task.Run(async () =>
                {
                    await Courses.LoadItemIcon(this, true);
                } );
                t.Wait();

                int i = 0;
                // Scans back for the last slash, ending at -1 when there is none.
                i = icon.Length - 1;
                while (i >= 0)
                {
                    if (icon[i] == '/')
                        break;
                    i--;
                }

                // The substring keeps the leading slash. For an icon ending in "/img/a.png", the
                // result is serverAddress plus "/a.png"; an icon with no slash is taken whole.
                String ifn = App.serverAddress + icon.Substring(Math.Max(i, 0));

                // Title "Intro", id "42" and icon ".../img/a.png" give
                // ["Intro","42","<serverAddress>/a.png"], with the title quoted and escaped by
                // JsonPrimitive.
                retval = "[" + new JsonPrimitive(title).ToString() + ",\"" + id + "\",\"" + ifn + "\"]";
                return retval;
            }
            else
            {
                // Children are searched in order, and the first branch that returns a result wins.
                for (Int32 i = 0; i < m_childItems.Count; i++)
                {
                    retval = m_childItems[i].GetLessonJSONInfo(itemid);
                    if (retval != null)
                        break;
                }
                return retval;
            }
        }

        /// <summary>
        /// Checks this node first, then each child subtree in order. With duplicate ids, the first
        /// node in that order is returned; null means no match anywhere below.
        /// </summary>
        public ItemInfo GetItemByID(String itemid)
        {
            if (id == itemid)
                return this;
            else
            {
                for (Int32 i = 0; i < m_childItems.Count; i++)
                {
                    ItemInfo res = m_childItems[i].GetItemByID(itemid);
                    if (res != null)
                        return res;
                }
                return null;
            }
        }

        /// <summary>
        /// Same search order as GetItemByID, compared on resourceID.
        /// </summary>
        public ItemInfo GetItemByResourceID(String itemid)
        {
            if (itemid == resourceID)
                return this;
            else
            {
                for (Int32 i = 0; i < m_childItems.Count; i++)
                {
                    ItemInfo res = m_childItems[i].GetItemByResourceID(itemid);
                    if (res != null)
                        return res;
                }
                return null;
            }
        }

        /// <summary>
        /// Counts descendants only, not the node itself. A root with two children that each have
        /// three children gives 2 + 3 + 3 = 8; a leaf gives 0.
        /// </summary>
        public int CountItems()
        {
            int itemsCount = m_childItems.Count;

            for (Int32 i = 0; i < m_childItems.Count; i++)
            {
                itemsCount += m_childItems[i].CountItems();
            }
            return itemsCount;
        }

        /// <summary>
        /// Adds this node's size to the totals of all its descendants. Own "10" and children with
        /// "5" and "" give 15. Double.Parse uses the current culture's number format, and any parse
        /// failure counts as 0.
        /// </summary>
        public double GetTotalDownloadSize()
        {
            double size = 0;

            // An empty size is skipped before parsing rather than left to the catch.
            if (this.size.Length > 0)
            {
                try
                {
                    size = Double.Parse(this.size);
                }
                catch
                { 
                }
            }

            for (Int32 i = 0; i < m_childItems.Count; i++)
            {
                size += m_childItems[i].GetTotalDownloadSize();
            }

            return size;
        }

        /// <summary>
        /// With checkidx set, a node only matches if indexUrl is non-empty. If two nodes share a
        /// lessonId and only the second is installed, checkidx true returns the second and false
        /// returns the first.
        /// </summary>
        public ItemInfo GetItemByLessonID(String itemid, bool checkidx = false)
        {
            if (lessonId == itemid && (!checkidx || (checkidx && indexUrl != "")))
                return this;
            else
            {
                for (Int32 i = 0; i < m_childItems.Count; i++)
                {
                    ItemInfo res = m_childItems[i].GetItemByLessonID(itemid, checkidx);
                    if (res != null)
                        return res;
                }
                return null;
            }
        }

        /// <summary>
        /// Same search order as GetItemByID, compared on original_id.
        /// </summary>
        public ItemInfo GetItemByOriginalID(String itemid)
        {
            if (original_id == itemid)
                return this;
            else
            {
                for (Int32 i = 0; i < m_childItems.Count; i++)
                {
                    ItemInfo res = m_childItems[i].GetItemByOriginalID(itemid);
                    if (res != null)
                        return res;
                }
                return null;
            }
        }

        /// <summary>
        /// Starts at the parent, not at this node, and returns the view of the nearest ancestor
        /// that has one, or null if none does.
        /// </summary>
        public AppPageContent GetParentView()
        {
            ItemInfo parentItem = parent;
            while (parentItem != null)
            {
                if (parentItem.view != null)
                    return parentItem.view;
                parentItem = parentItem.parent;
            }
            return null;
        }

        /// <summary>
        /// The button shows the title, and DataContext holds this node so the click handler can
        /// read the matched item back from the sender.
        /// </summary>
        private void BuildContainer(StackPanel container, RoutedEventHandler mevent, string text, object style)
        {
            Button button = new Button();
            button.Foreground = new SolidColorBrush(ItemInfo.textColor);
            button.FontSize = 18;
            button.Content = new TextBlock() { FontSize = 16, Text = title };
            button.Click += mevent;
            button.DataContext = this;
            button.Style = style as Style;

            container.Children.Add(button);
        }

        /// <summary>
        /// The node's text fields are lowered but text is not, so the caller must pass lowercase
        /// text: "alg" can match a title "Algebra", while "Alg" never matches. An empty text
        /// matches every node of the three searchable types. Descendants are searched whether or
        /// not this node matched, and found is raised once per button added.
        /// </summary>
        public void Find(StackPanel container, RoutedEventHandler mevent, string text, ref int found, object style)
        {
            if (((type == ItemInfo.COURSE_INFO_TYPE_LESSON) || (type == ItemInfo.COURSE_INFO_TYPE_ASSIGNMENT) || (type == ItemInfo.COURSE_INFO_TYPE_EBOOK)) && ((this.description.ToLower().IndexOf(text) >= 0) || (this.shortDescription.ToLower().IndexOf(text) >= 0) || (this.title.ToLower().IndexOf(text) >= 0) || (this.tags.ToLower().IndexOf(text) >= 0)))
            {
                BuildContainer(container, mevent, text, style);
                found++;
            }

            foreach (ItemInfo item in m_childItems)
            {
                item.Find(container, mevent, text, ref found, style);
            }
        }

        /// <summary>
        /// Walks parent before children and awaits each Courses.UpdateItemResultsFun in turn, so
        /// updates never run at the same time.
        /// </summary>
        public async Task CheckForSynchronization()
        {
            if (synchronize == true)
            {
                await Courses.UpdateItemResultsFun(this);
            }
            for (Int32 i = 0; i < m_childItems.Count; i++)
            {
                await m_childItems[i].CheckForSynchronization();
            }
        }

        /// <summary>
        /// Returns at the first flagged node found, parent first.
        /// </summary>
        public bool IsUnsynchronized()
        {
            if (synchronize == true)
                return true;
            for (Int32 i = 0; i < m_childItems.Count; i++)
            {
                bool res = m_childItems[i].IsUnsynchronized();
                if (res == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the entry by id. An entry in UploadError is removed locally at once. Any other
        /// entry is marked Delete and saved first, so the pending deletion survives a restart. Then
        /// an empty file list is sent for the assignment. On 200 OK the entry and its cached
        /// download copy are removed; after any other reply it stays marked Delete, and
        /// SyncAllFiles will call this method again.
        /// </summary>
        public static async Task DeleteFile(FileInfo file, ItemInfo item)
        {
            for (Int32 i = 0; i < item.files.Count; i++)
            {
                try
                {
                    if (item.files[i].id == file.id)
                    {
                        // An entry that failed to upload is removed without any server request.
                        if (item.files[i].status == FileInfoStatus.UploadError)
                        {
                            item.files.Remove(item.files[i]);
                            await ItemInfo.SaveOfflineData();
                            break;
                        }

                        // Marked and saved before the request, so SaveOfflineData keeps it while
                        // the request is in progress.
                        item.files[i].status = FileInfoStatus.Delete;
                        await ItemInfo.SaveOfflineData();
                        try
                        {
                            if (item.view != null) (item.view as Assignment.AssignmentDetails).BuildFilesView();
                        }
                        catch { }                       

                        // Only a 401 leads to another attempt, after a new token is obtained. A
                        // failed token request, or any other reply, ends the loop, so there are at
                        // most three requests.
                        for (int fCounter = 0; fCounter < 3; fCounter++)
                        {
                            HttpClientHandler aHandler = new HttpClientHandler();
                            aHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
                            HttpClient fClient = new HttpClient(aHandler);
                            fClient.DefaultRequestHeaders.ExpectContinue = false;
                            JWT.AddCredentials(ref fClient);

                            // An empty files array replaces the assignment's file list on the
                            // server.
                            string filesContent = "{\"files\":[]}";
                            StringContent pcontent = new StringContent(filesContent);
                            pcontent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

                            HttpResponseMessage response = await fClient.PutAsync(App.currentServerApi + "v2/assignments/files/" + item.id, pcontent);
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                if (!await JWT.ObtainToken())
                                {
                                    break;
                                }
                            }
                            else
                            {
                                JsonValue msg = JsonValue.Parse(await response.Content.ReadAsStringAsync());
                                string msgTxt = Courses.GetJSONValue(msg, "message");

                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    // Removed and saved before the cached copy is deleted, so the
                                    // state file no longer lists it.
                                    item.files.Remove(item.files[i]);
                                    await ItemInfo.SaveOfflineData();

                                    // Cached download copy, named as ShowFile names it: "download"
                                    // plus the id with / \ . + replaced by underscores, plus the
                                    // extension of the name.
                                    String tmpPath = "download" + file.id.Replace('/', '_').Replace('\\', '_').Replace('.', '_').Replace('+', '_') + Path.GetExtension(file.name);

                                    if (Courses.FileExists(tmpPath))
                                    {
                                        File.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));       
                                    }
                                }
                                else
                                {
                                    break;
                                }
                                break;
                            }
                        }
                        // Stops after the matching entry, so shifting indexes after the removal
                        // does not matter.
                        break;
                    }
                }
                catch { }
            }

            // Rebuilt again here so the view shows the final state whatever path was taken.
            try
            {
                if (item.view != null) (item.view as Assignment.AssignmentDetails).BuildFilesView();
            }
            catch { }
        }

        /// <summary>
        /// Keeps only this file in item.files, marks it Uploading and saves. It then asks the
        /// server for an upload address, posts the bytes there as multipart form data, and attaches
        /// the returned file id to the assignment. It returns false only when the file cannot be
        /// opened; every other outcome returns true, and the status shows the result.
        /// </summary>
        public static async Task<bool> UploadFile(FileInfo file, ItemInfo item)
        {
            // Walks backward so removing an entry does not skip the one after it.
            for (Int32 i = item.files.Count - 1; i >= 0; i--)
            {
                if (item.files[i].id != file.id)
                {
                    item.files.Remove(item.files[i]);
                }
            }

            file.status = FileInfoStatus.Uploading;
            await ItemInfo.SaveOfflineData();
            try
            {
                if (item.view != null) (item.view as Assignment.AssignmentDetails).BuildFilesView();
            }
            catch { }           

            // When no stream is held, the copy stored in appDataFolder under the file id is
            // opened.
            if (file.file == null)
            {
                try
                {
                    file.file = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, file.id)));
                }
                catch
                { 
                }
                if (file.file == null)
                {
                    file.status = FileInfoStatus.UploadError;
                    return false;
                }
            }
            else
            {
                // A held stream comes with a copy stored under its display name. Moving it to the
                // id name lets a later retry reopen it by id, and lets the MIME lookup below find
                // it.
                try
                {
                    File.Move(Path.GetFullPath(Path.Combine(App.appDataFolder, file.name)), Path.GetFullPath(Path.Combine(App.appDataFolder, file.id)));
                }
                catch
                { }
            }
            string uploadUrl;

            try
            {
                HttpResponseMessage response = null;
                // Asks for an upload address. A 401 leads to a new token and another try; any
                // other reply ends the loop.
                for (int tryCounter = 0; tryCounter < 3; tryCounter++)
                {
                    HttpClientHandler aHandler = new HttpClientHandler();
                    aHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
                    HttpClient aClient = new HttpClient(aHandler);
                    aClient.DefaultRequestHeaders.ExpectContinue = false;
                    JWT.AddCredentials(ref aClient);

                    response = await aClient.GetAsync(App.currentServerApi + "v2/file/upload", HttpCompletionOption.ResponseHeadersRead);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (!await JWT.ObtainToken())
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // After a non-success reply no upload is made, and the status stays Uploading.
                if (response.IsSuccessStatusCode)
                {
                    JsonValue json = JsonValue.Parse(await response.Content.ReadAsStringAsync());
                    uploadUrl = Courses.GetJSONValue(json, "upload_url");
                    // The whole file is read into memory once, and each post attempt reuses these
                    // bytes.
                    byte[] fileBytes = new byte[file.file.Length];
                    // A retry reads the same open stream again from its start.
                    file.file.Position = 0;
                    await file.file.ReadAsync(fileBytes, 0, (Int32)file.file.Length);

                    // Up to three posts. A 401 or any non-OK reply uses up an attempt; a failed
                    // token request stops early.
                    int tryCounter = 0;
                    while (tryCounter < 3)
                    {
                        // A new boundary from the current ticks in hex is made for each attempt.
                        String boundary = "----------" + DateTime.Now.Ticks.ToString("x");

                        HttpClientHandler aHandler = new HttpClientHandler();
                        aHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
                        HttpClient aClient = new HttpClient(aHandler);
                        JWT.AddCredentials(ref aClient);

                        ByteArrayContent bac = new ByteArrayContent(fileBytes, 0, fileBytes.Length);
                        bac.Headers.ContentDisposition = System.Net.Http.Headers.ContentDispositionHeaderValue.Parse("form-data; name=\"file\"; filename=\"" + file.name + "\"");
                        // The MIME type comes from the stored copy under its id name, which the
                        // move above put in place.
                        String mime = Helpers.GetMimeType(Path.GetFullPath(Path.Combine(App.appDataFolder, file.id)));
                        bac.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(mime);
                        MultipartFormDataContent content = new MultipartFormDataContent(boundary);
                        content.Add(bac);
                        // The content type is set again so the header carries this boundary.
                        content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
                        aClient.DefaultRequestHeaders.ExpectContinue = false;
                        response = await aClient.PostAsync(uploadUrl, content);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (!await JWT.ObtainToken())
                            {
                                break;
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.OK)
                        {
                            string mcontent = await response.Content.ReadAsStringAsync();

                            JsonValue resJson = JsonValue.Parse(mcontent);
                            string uploadFileID = Courses.GetJSONValue(resJson, "uploaded_file_id", true);

                            // Attaches the uploaded file to the assignment, reusing the handler
                            // from the successful post.
                            for (int fCounter = 0; fCounter < 3; fCounter++)
                            {
                                HttpClient fClient = new HttpClient(aHandler);
                                fClient.DefaultRequestHeaders.ExpectContinue = false;
                                JWT.AddCredentials(ref fClient);

                                // For id "u1" and name "essay.pdf" the body is
                                // {"files":[{"id":"u1","name":"essay.pdf"}]}.
                                string filesContent = "{\"files\":[{\"id\":\"" + uploadFileID + "\",\"name\":\"" + file.name + "\"}]}";
                                StringContent pcontent = new StringContent(filesContent);
                                pcontent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

                                response = await fClient.PutAsync(App.currentServerApi + "v2/assignments/files/" + item.id, pcontent);
                                if (response.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    if (!await JWT.ObtainToken())
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    JsonValue msg = JsonValue.Parse(await response.Content.ReadAsStringAsync());
                                    string msgTxt = Courses.GetJSONValue(msg, "message");

                                    if (response.StatusCode == HttpStatusCode.OK)
                                    {
                                        file.status = FileInfoStatus.Uploaded;
                                        // From here the entry carries the server's file id, which
                                        // DeleteFile matches on and ShowFile downloads by.
                                        file.id = uploadFileID;
                                        await ItemInfo.SaveOfflineData();
                                    }
                                    else
                                    {
                                        // Only the status is changed here; this result is not
                                        // saved.
                                        file.status = FileInfoStatus.UploadError;
                                    }
                                    break;
                                }
                            }
                            // Leaves the post loop after the first 200 OK, whatever the attach
                            // step returned.
                            break;
                        }
                        tryCounter++;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during the requests or reading marks the file as failed.
                file.status = FileInfoStatus.UploadError;
            }
            try
            {
                if (item.view != null) (item.view as Assignment.AssignmentDetails).BuildFilesView();
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Covers only the direct children of the assignment root. Each list is copied with ToList
        /// before the loop, because DeleteFile and UploadFile remove entries from item.files, and
        /// changing a collection during a foreach over it throws.
        /// </summary>
        public static async Task SyncAllFiles()
        {
            try
            {
                for (Int32 i = 0; i < Assignments.assignments.m_assignments.m_childItems.Count; i++)
                {
                    if (Assignments.assignments.m_assignments.m_childItems[i].files != null && Assignments.assignments.m_assignments.m_childItems[i].files.Count > 0)
                    {
                        foreach (FileInfo fi in Assignments.assignments.m_assignments.m_childItems[i].files.ToList())
                        {
                            // Uploaded entries are skipped and Delete entries are sent to
                            // DeleteFile; every other status, such as Uploading or UploadError, is
                            // uploaded again.
                            if (fi.status != FileInfoStatus.Uploaded)
                            {
                                if (fi.status == FileInfoStatus.Delete)
                                    await ItemInfo.DeleteFile(fi, Assignments.assignments.m_assignments.m_childItems[i]);
                                else
                                    await ItemInfo.UploadFile(fi, Assignments.assignments.m_assignments.m_childItems[i]);
                            }
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Writes an Int32 version 0, then the count of entries not yet Uploaded followed by each
        /// entry's own serialization. Then come the count of assignments with changed essays and,
        /// for each, its id and text as length-prefixed strings. Only direct children of the
        /// assignment root are included. It contains no await, so it finishes before returning its
        /// task, and any failure is dropped.
        /// </summary>
        public static async Task SaveOfflineData()
        {
            int curVersion = 0;
            try
            {
                // The old state file is removed first, so a failed write below leaves no file
                // rather than a stale one.
                File.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetFilesStateFileName())));
            }
            catch { }

            try
            {
                using (FileStream sessionFile = File.Open(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetFilesStateFileName())), FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter writer = new BinaryWriter(sessionFile))
                    {
                        writer.Write(curVersion);
                        int filesCount = 0;
                        // The count is worked out in a first pass because it has to be written
                        // before the entries.
                        for (Int32 i = 0; i < Assignments.assignments.m_assignments.m_childItems.Count; i++)
                        {
                            if (Assignments.assignments.m_assignments.m_childItems[i].files != null && Assignments.assignments.m_assignments.m_childItems[i].files.Count > 0)
                            {
                                foreach (FileInfo fi in Assignments.assignments.m_assignments.m_childItems[i].files)
                                {
                                    if (fi.status != FileInfoStatus.Uploaded)
                                        filesCount++;
                                }
                            }
                        }
                        writer.Write(filesCount);
                        if (filesCount > 0)
                        {
                            // Uses the same filter as the counting pass, so the count matches what
                            // LoadOfflineData will read.
                            for (Int32 i = 0; i < Assignments.assignments.m_assignments.m_childItems.Count; i++)
                            {
                                if (Assignments.assignments.m_assignments.m_childItems[i].files != null && Assignments.assignments.m_assignments.m_childItems[i].files.Count > 0)
                                {
                                    foreach (FileInfo fi in Assignments.assignments.m_assignments.m_childItems[i].files)
                                    {
                                        if (fi.status != FileInfoStatus.Uploaded)
                                            fi.SerializeSave(writer, curVersion);
                                    }
                                }
                            }
                        }
                        // The counter is reused for the essay section.
                        filesCount = 0;
                        for (Int32 i = 0; i < Assignments.assignments.m_assignments.m_childItems.Count; i++)
                        {
                            if (Assignments.assignments.m_assignments.m_childItems[i].essayTextChanged == true)
                                filesCount++;
                        }
                        writer.Write(filesCount);
                        if (filesCount > 0)
                        {
                            for (Int32 i = 0; i < Assignments.assignments.m_assignments.m_childItems.Count; i++)
                            {
                                if (Assignments.assignments.m_assignments.m_childItems[i].essayTextChanged == true)
                                {
                                    // Id before text, the order in which LoadOfflineData reads
                                    // them.
                                    writer.Write(Assignments.assignments.m_assignments.m_childItems[i].id);
                                    writer.Write(Assignments.assignments.m_assignments.m_childItems[i].essayText);
                                }
                            }
                        }

                        writer.Flush();
                    }
                }

            }
            catch
            { }
        }

        /// <summary>
        /// Reads the layout SaveOfflineData writes. Each restored file entry is attached to the
        /// node whose id equals its parentItemID anywhere in the assignment tree, replacing an
        /// entry with the same id; entries whose node is not found are dropped. Restored essays are
        /// marked changed and sent at once through AssignText. A read failure stops it quietly and
        /// keeps what was already applied.
        /// </summary>
        public static async Task LoadOfflineData()
        {
            try
            {
                if (File.Exists(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetFilesStateFileName()))))
                {
                    using (FileStream sessionFile = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, ItemInfo.GetFilesStateFileName()))))
                    {
                        using (BinaryReader reader = new BinaryReader(sessionFile))
                        {
                            // The stored version is passed to each entry's SerializeRead.
                            Int32 version = reader.ReadInt32();
                            Int32 filesCount = reader.ReadInt32();
                            for (Int32 i = 0; i < filesCount; i++)
                            {
                                FileInfo fi = new FileInfo("");
                                fi.SerializeRead(reader, version);
                                ItemInfo ii = Assignments.assignments.m_assignments.GetItemByID(fi.parentItemID);
                                if (ii != null)
                                {
                                    if (ii.files == null)
                                    {
                                        ii.files = new Collection<FileInfo>();
                                    }
                                    else
                                    {
                                        // Only the first entry with the same id is replaced, so
                                        // loading twice does not duplicate it.
                                        for (Int32 j = 0; j < ii.files.Count; j++)
                                        {
                                            if (ii.files[j].id == fi.id)
                                            {
                                                ii.files.Remove(ii.files[j]);
                                                break;
                                            }
                                        }
                                    }
                                    ii.files.Add(fi);
                                }
                            }

                            filesCount = reader.ReadInt32();
                            for (Int32 i = 0; i < filesCount; i++)
                            {
                                string parentItemID = reader.ReadString();
                                string text = reader.ReadString();
                                ItemInfo ii = Assignments.assignments.m_assignments.GetItemByID(parentItemID);
                                if (ii != null)
                                {
                                    ii.essayText = text;
                                    ii.essayTextChanged = true;
                                    // Sent right away; essayTextChanged stays set unless the
                                    // server answers 200 OK.
                                    await ItemInfo.AssignText(ii);
                                }
                            }

                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same cache name that DeleteFile removes. Id "a/b.c" and name "x.pdf" give
        /// "downloada_b_c.pdf". The file is downloaded from the server's file/serve path only if it
        /// is not already cached, then opened with the default program. Being async void, it is not
        /// awaited, and any failure is dropped.
        /// </summary>
        public static async void ShowFile(FileInfo fi)
        {
            try
            {
                string tmpPath = "download" + fi.id.Replace('/', '_').Replace('\\', '_').Replace('.', '_').Replace('+', '_') + Path.GetExtension(fi.name);
                if (!Courses.FileExists(tmpPath))
                {
                    string url = App.currentServerAddress + "/file/serve/" + fi.id;
                    await Downloader.DownloadWithProgress(url, tmpPath, null, 0, true);
                }
                Helpers.OpenWithDefaultProgram(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));
            }
            catch
            { }
        }
        /// <summary>
        /// Sends the essay text for the assignment. A 401 leads to a new token and another try, up
        /// to three times, and a failed token request stops early. Only 200 OK clears
        /// essayTextChanged. Any other reply or an exception leaves the flag set, so
        /// SaveOfflineData keeps the text for a later attempt.
        /// </summary>
        public static async Task AssignText(ItemInfo item)
        {
            try
            {
                HttpResponseMessage response = null;
                for (int fCounter = 0; fCounter < 3; fCounter++)
                {
                    HttpClientHandler aHandler = new HttpClientHandler();
                    aHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
                    HttpClient fClient = new HttpClient(aHandler);
                    fClient.DefaultRequestHeaders.ExpectContinue = false;
                    JWT.AddCredentials(ref fClient);

                    // LF is dropped before CR becomes <br/>, so CRLF gives one break. An escaped
                    // quote is unescaped first, then every quote becomes &quot;. Example: a CR LF
                    // "b" is sent as a<br/>&quot;b&quot;. The JSON string escapes what is left,
                    // such as a backslash or a tab.
                    string filesContent = "{\"text\":" + new JsonPrimitive(item.essayText.Replace( "\n", "" ).Replace( "\r", "<br/>" ).Replace("\\\"", "\"").Replace("\"", "&quot;")).ToString() + "}";
                    StringContent pcontent = new StringContent(filesContent);
                    pcontent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

                    response = await fClient.PutAsync(App.currentServerApi + "v2/assignments/text/" + item.id, pcontent);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (!await JWT.ObtainToken())
                        {
                            break;
                        }
                    }
                    else
                    {
                        // The reply body is parsed as JSON before the status is checked; a body
                        // that is not JSON throws into the catch and leaves the flag set.
                        JsonValue msg = JsonValue.Parse(await response.Content.ReadAsStringAsync());
                        string msgTxt = Courses.GetJSONValue(msg, "message");

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            item.essayTextChanged = false;
                        }
                        break;
                    }
                }
            }
            catch
            { }

        }

    }
}
