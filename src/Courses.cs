/*
 * Keeps the learner's catalogue of collections, chapters and resources, and builds the WPF views
 * and sync traffic around it. LoadCoursesWithProgress downloads the sections list, rebuilds the
 * item tree under the static instance's m_courses and the sections list, then starts
 * LoadCourseItem for each course. LoadCourseItem reads that collection's chapters and resources
 * and starts DownloadItemResources for each lesson or ebook, which fetches icon, state and score
 * files into the app data folder. The Build* methods turn the finished tree into cards, list rows
 * or expanders, and tag each element with its ItemInfo as DataContext so click handlers can find
 * the item. SaveLessonStates, SaveLessonResults, InstallLessonWithProgress and DeleteLesson push
 * local state to the server or change the installed lesson folders, and static counters shared by
 * the download methods limit how many downloads run at once.
 */
using garteBex.Lesson;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;

using System.Windows.Media;

namespace garteBex
{


    /// <summary>
    /// Most members are static and reach the tree through the static courses instance. The instance
    /// methods (loading, parsing, installing, searching) work on that instance's m_courses and
    /// sections.
    /// </summary>
    public class Courses
    {
        /// <summary>
        /// Shared instance behind every static lookup. GetItemByID and its siblings read
        /// courses.m_courses, so after LoadCoursesWithProgress swaps m_courses they search the new
        /// tree and no longer find items from the old one.
        /// </summary>
        public static Courses courses = new Courses();
        /// <summary>
        /// One SectionInfo per entry of the sections JSON that carries a "collections" array. It is
        /// cleared and refilled on each successful load, and BuildCoursesViewWithSections draws
        /// only what is listed here.
        /// </summary>
        public Collection<SectionInfo> sections = new Collection<SectionInfo>();
        /// <summary>
        /// Hidden top node of the tree. After a load its single child is the "root" item, and that
        /// item's children are the course collections.
        /// </summary>
        public ItemInfo m_courses = new ItemInfo();
        /// <summary>
        /// Counter behind the "localid:N" ids that LoadElement gives to XML sections. Nothing here
        /// resets it, so the numbers keep rising across calls on the same instance.
        /// </summary>
        private int itemsid = 0;

        public Courses()
        {
        }
        ~Courses()
        {
        }

        /// <summary>
        /// File inside each installed lesson folder that holds the installed lesson version as an
        /// XML-serialized string. InstallLessonWithProgress writes it, and LoadCourseItem reads it
        /// to decide isNewLessonVersion.
        /// </summary>
        public const string lastUrlFileName = "lessonurl.dat";


        /// <summary>
        /// Sends the local lesson state to the server and adopts the version the server answers
        /// with. It always returns 0, so callers cannot tell success from failure by the result.
        /// Any exception, including a non-numeric version in the reply, is swallowed. In that case
        /// item.synchronize keeps its old value and the local state is not re-saved.
        /// </summary>
        public static async Task<int> SaveLessonStates(ItemInfo item, LessonState results)
        {
            try
            {
                JsonObject js = new JsonObject();

                js.Add("modified_date", Helpers.GetNowUTCTime());
                js.Add("state", results.state);
                // The version goes out as a string. The reply's version is read back with
                // int.Parse below.
                js.Add("version", results.stateVersion.ToString());

                string data = js.ToString();

                // The endpoint is built from item.id. The final true argument is passed through to
                // JWT.PostJSONData unchanged.
                JWTResponse response = await JWT.PostJSONData("my_content/collections/resource/" + item.id + "/state/sync", data, true);

                if (!response.isSuccess)
                {
                    // Only a 400 answer removes the local state file. Other failures leave it on
                    // disk, and with stateSyncStat still 1 a later UpdateItemResultsFun can send
                    // it again.
                    if (response.statusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        await LessonState.DeleteStateFile(item);
                    }
                    item.synchronize = false;
                    return 0;
                }

                JsonValue json = JsonValue.Parse(response.data);
                string m_state = GetJSONValue(json, "state");
                string m_version = GetJSONValue(json, "version");
                // int.Parse throws on an empty or non-numeric version. The catch below then skips
                // the lines that clear stateSyncStat and save.
                results.stateVersion = int.Parse(m_version);
                item.stateVersion = m_version;
                // 0 marks the state as synced. UpdateItemResultsFun sets it to 1 before calling
                // here, and results.Save persists whichever value is current.
                results.stateSyncStat = 0;
                await results.Save(item);
                item.synchronize = false;

            }

            catch

            {

            }

            return 0;

        }

        /// <summary>
        /// Sends the lesson score summary and per-page results, then stores the version the server
        /// returns. Like SaveLessonStates it returns 0 on every path and swallows exceptions. A
        /// non-numeric count anywhere aborts the whole send before anything is posted.
        /// </summary>
        public static async Task<int> SaveLessonResults(ItemInfo item, LessonState results)
        {

            // Stays 0 when scaled cannot be parsed, so the score sent is then "0.00".
            double result = 0;
            try
            {
                // scaled is a percentage string parsed with the invariant culture. For example
                // "85" becomes 85 / 100 = 0.85.
                result = double.Parse(results.scaled, CultureInfo.InvariantCulture) / 100.0;
            }

            catch
            {

            }

            // N2 formats with the current culture, so 0.85 may come out as "0,85". The Replace on
            // the score line below turns that into "0.85".
            string resstr = result.ToString("N2");

            try
            {
                // Sums every page's time, skipping only the pages whose time does not parse. For
                // example page times "30", "x" and "45" give a total of 75.
                ulong total_time = 0;
                for (int tt = 0; tt < results.m_pages.Count; tt++)
                {
                    try
                    {
                        total_time += ulong.Parse(results.m_pages[tt].time);
                    }

                    catch
                    {

                    }
                }

                JsonObject js = new JsonObject();
                js.Add("modified_date", Helpers.GetNowUTCTime());
                // int.Parse throws on empty or non-numeric counts. The outer catch then ends the
                // method before any request is made.
                js.Add("checks_count", int.Parse(results.checksCount));
                js.Add("errors_count", int.Parse(results.errorsCount));

                js.Add("mistake_count", int.Parse(results.mistakesCount));


                // Forces a dot decimal separator whatever the current culture produced.
                js.Add("score", resstr.Replace(',', '.'));

                js.Add("total_time", total_time);

                js.Add("version", results.resultsVersion);

                JsonArray arr = new JsonArray();
                // One JSON object per page, in the order of m_pages. A single bad numeric field in
                // any page aborts the whole send through the outer catch.
                for (int tt = 0; tt < results.m_pages.Count; tt++)
                {
                    JsonObject res = new JsonObject();
                    res.Add("mistake_count", int.Parse(results.m_pages[tt].mistake_count));
                    res.Add("checks_count", int.Parse(results.m_pages[tt].checks_count));

                    // Page scores are sent as strings with commas turned into dots, the same as
                    // the total score.
                    res.Add("score", results.m_pages[tt].score.Replace(',', '.'));
                    res.Add("page_number", int.Parse(results.m_pages[tt].page_number));
                    res.Add("time", int.Parse(results.m_pages[tt].time));
                    res.Add("page_name", results.m_pages[tt].page_name);
                    res.Add("errors_count", int.Parse(results.m_pages[tt].errors_count));

                    arr.Add(res);
                }

                js.Add("paginated_results", arr);

                string data = js.ToString();

                // Same URL pattern as the state sync, ending in /score/sync instead of
                // /state/sync.
                JWTResponse response = await JWT.PostJSONData("my_content/collections/resource/" + item.id + "/score/sync", data, true);

                if (!response.isSuccess)
                {
                    if (response.statusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        await LessonState.DeleteStateFile(item);
                    }
                    item.synchronize = false;
                    return 0;
                }

                // Only "version" is read from the reply. resSyncStat is cleared to 0 once the new
                // version has been stored, and the whole state is then saved.
                JsonValue json = JsonValue.Parse(response.data);

                string m_version = GetJSONValue(json, "version");
                results.resultsVersion = int.Parse(m_version);
                results.resSyncStat = 0;
                item.resultsVersion = m_version;
                await results.Save(item);
                item.synchronize = false;

            }

            catch
            {

            }

            return 0;
        }

        /// <summary>
        /// Searches the course tree first and the assignments list second. If neither finds the id,
        /// null is passed on and UpdateItemResultsFun returns false.
        /// </summary>
        public async Task<bool> UpdateItemResults(string itemid)
        {
            ItemInfo item = GetItemByID(itemid);
            if (item == null) item = Assignments.GetItemByID(itemid);
            return await UpdateItemResultsFun(item);
        }

        /// <summary>
        /// Marks both the state and the results as unsynced, saves them locally, and then pushes
        /// them to the server. It returns true whenever item is non-null and no exception escapes.
        /// The called save methods report nothing, so true does not mean the server accepted the
        /// data.
        /// </summary>
        public static async Task<bool> UpdateItemResultsFun(ItemInfo item)
        {
            try
            {
                if (item != null)
                {
                    // Flags the item so the screen is redrawn.
                    item.refresh = true;

                    LessonState state = new LessonState();
                    await state.Load(item);

                    // Both flags are set to 1 and saved before any network call. The stored state
                    // therefore still shows pending work if the sends below fail, because each
                    // send clears its flag only on success.
                    state.stateSyncStat = 1;
                    state.resSyncStat = 1;
                    await state.Save(item);
                    item.synchronize = true;


                    // Assignments go through the Assignments helpers. Each call is awaited in
                    // turn, so both Save calls start only after both version fetches have
                    // returned.
                    if (item.type == ItemType.assignment)
                    {

                        await Assignments.SetAssStateOutgoing(item);
                        await Assignments.GetAssResultsVersion(item, state);
                        await Assignments.GetAssStateVersion(item, state);

                        await Assignments.SaveAssStates(item, state);
                        await Assignments.SaveAssResults(item, state);
                    }
                    else
                    {

                        // State is sent before results. Both methods save the whole LessonState
                        // object after success.
                        await SaveLessonStates(item, state);
                        await SaveLessonResults(item, state);
                    }


                    return true;
                }

            }

            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Delegates to the hidden top node, which searches the current tree.
        /// </summary>
        public string GetLessonJSONInfo(string itemid)
        {
            return m_courses.GetLessonJSONInfo(itemid);
        }

        /// <summary>
        /// Static lookups always search the tree of the shared instance. They may return null, for
        /// example for an id from a tree that an earlier reload replaced.
        /// </summary>
        public static ItemInfo GetItemByID(string itemid)
        {

            return courses.m_courses.GetItemByID(itemid);
        }


        public static ItemInfo GetItemByResourceID(string itemid)
        {

            return courses.m_courses.GetItemByResourceID(itemid);
        }

        public static ItemInfo GetItemByLessonID(string itemid)
        {
            return courses.m_courses.GetItemByLessonID(itemid, false);
        }

        public static ItemInfo GetItemByOriginalID(string itemid)
        {
            return courses.m_courses.GetItemByOriginalID(itemid);
        }

        /// <summary>
        /// Width of every card and row grid. The narrower widths in BuildCSView are derived from
        /// it: a title is 444 − 80 = 364 wide with an icon or 444 − 20 = 424 without, and a
        /// progress track is 444 − 80 − 60 = 304 with an icon or 364 without.
        /// </summary>
        public static double panelWidth = 444;
        /// <summary>
        /// DownloadItemResources waits only while downloadThreadNo is strictly greater than this
        /// value. A caller that finds 20 running still proceeds, so the count can reach 21.
        /// </summary>
        public static int maxDownloadThread = 20;
        /// <summary>
        /// Raised by DownloadItemResources before its work and lowered in its finally.
        /// LoadCoursesWithProgress sets it back to 0 when it rebuilds the tree.
        /// </summary>
        private static int downloadThreadNo = 0;
        /// <summary>
        /// Raised when a caller enters DownloadItemResources and lowered once it passes the wait
        /// loop. Nothing in this class reads it.
        /// </summary>
        private static int waitCount = 0;
        /// <summary>
        /// Source of the "ID" + n ids for placeholder chapters in LoadCourseItem. It grows for the
        /// whole process and is never reset here.
        /// </summary>
        private static int globalIdCounter = 0;


        /// <summary>
        /// Replaces the ScrollViewer's content with a vertical stack: a bold section title, then a
        /// WrapPanel of that section's items. eventh is attached to each course card, and the
        /// card's DataContext is its ItemInfo, so the handler can read the clicked course from the
        /// sending element.
        /// </summary>
        public static void BuildCoursesViewWithSections(ScrollViewer view, MouseButtonEventHandler eventh)
        {
            // A new panel is built on every call, and the previous content is discarded when it is
            // assigned to view.Content at the end.
            StackPanel mainpanel = new StackPanel();

            
            mainpanel.Orientation = Orientation.Vertical;
            mainpanel.HorizontalAlignment = HorizontalAlignment.Left;

            
            // One header per section, followed by a WrapPanel of cards. Only courses (cards) and
            // sections (headers) are drawn, and other types are skipped.
            foreach (SectionInfo section in courses.sections)
            {
                TextBlock sectionName = new TextBlock();
                sectionName.FontFamily = new FontFamily("Roboto");
                sectionName.FontSize = 20;
                sectionName.TextWrapping = TextWrapping.Wrap;
                sectionName.TextTrimming = TextTrimming.CharacterEllipsis;
                sectionName.Text = section.title;
                sectionName.HorizontalAlignment = HorizontalAlignment.Left;
                sectionName.FontWeight = FontWeights.Bold;
                sectionName.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);
                sectionName.Margin = new Thickness(0, 0, 0, 10);
                mainpanel.Children.Add(sectionName);


                // Cards flow left to right and wrap to new lines as the view width allows.
                WrapPanel stackPanel = new WrapPanel();

                stackPanel.HorizontalAlignment = HorizontalAlignment.Left;

                foreach (ItemInfo root in section.items)
                {

                    switch (root.type)
                    {
                        case ItemType.course:

                            // The 20-unit right and bottom margins space the cards inside the
                            // WrapPanel.
                            Border bordr = new Border
                            {
                                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255)),
                                BorderThickness = new Thickness(1, 1, 1, 1),
                                Padding = new Thickness(6, 10, 6, 6),
                                Margin = new Thickness(0, 0, 20, 20),
                            };
                            bordr.CornerRadius = new CornerRadius(5);

                            bordr.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 200));

                            // The handler finds the course through this DataContext, so it must be
                            // set on the same element the handler is attached to.
                            bordr.DataContext = root;

                            bordr.PreviewMouseLeftButtonDown += eventh;

                            // The first column sizes to the icon and the second takes the rest.
                            // The fixed height of 120 keeps cards in one row the same size.
                            Grid mgrid = new Grid();
                            mgrid.HorizontalAlignment = HorizontalAlignment.Left;
                            mgrid.Width = panelWidth;
                            mgrid.Height = 120;
                            ColumnDefinition columnDefinition = new ColumnDefinition();
                            ColumnDefinition columnDefinition2 = new ColumnDefinition();
                            columnDefinition.Width = new GridLength(0, GridUnitType.Auto);
                            columnDefinition2.Width = new GridLength(1, GridUnitType.Star);
                            mgrid.ColumnDefinitions.Add(columnDefinition);
                            mgrid.ColumnDefinitions.Add(columnDefinition2);
                            mgrid.SetValue(Grid.RowSpanProperty, 3);

                            // The icon is added only when an icon string exists. Without it the
                            // Auto column collapses to zero width and the text column fills the
                            // card.
                            if (root.icon.Length > 0)
                            {

                                // Helpers.GetIcon receives a fallback file name. If the bitmap it
                                // returns later fails to load, the ImageFailed handler below swaps
                                // in the packaged default icon.
                                BitmapImage image1 = Helpers.GetIcon(root.icon, "default_course_icon.png");

                                Image image = new Image();
                                image.MaxHeight = 100;
                                image.MaxWidth = 100;
                                image.Margin = new Thickness(5, 0, 15, 0);

                                image.Source = image1;
                                image.Stretch = System.Windows.Media.Stretch.Uniform;
                                image.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                                image.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                                // The handler captures this Image, so a failed load replaces only
                                // this card's picture.
                                image.ImageFailed += delegate (object sender, ExceptionRoutedEventArgs e) {
                                    BitmapImage image2 = new BitmapImage();
                                    image2.BeginInit();
                                    image2.UriSource = new Uri("pack://application:,,,/Assets/default_course_icon.png");
                                    image2.EndInit();
                                    image.Source = image2;
                                };
                                Grid.SetColumn(image, 0);
                                mgrid.Children.Add(image);

                            }



                            StackPanel panelRight = new StackPanel();

                            panelRight.Orientation = Orientation.Vertical;
                            panelRight.HorizontalAlignment = HorizontalAlignment.Left;


                            // The name stays on one line with an ellipsis when a description
                            // follows. Without a description it may wrap and use the space. Its
                            // Name is "name" + id so it can be found by id.
                            TextBlock txt = new TextBlock
                            {
                                FontFamily = new FontFamily("Segoe UI"),
                                TextWrapping = root.description.Length > 0 ? TextWrapping.NoWrap : TextWrapping.Wrap,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Text = root.Name,
                                Name = "name" + root.id,
                                Foreground = new SolidColorBrush(ItemInfo.textColor),
                                FontSize = 20,
                                FontWeight = FontWeights.Bold

                            };

                            panelRight.Children.Add(txt);
                            // Shows the description with HTML tags removed. The fixed height of 80
                            // lets the text be cut with an ellipsis rather than stretch the card.
                            TextBlock descr = new TextBlock
                            {
                                FontFamily = new FontFamily("Segoe UI"),
                                TextWrapping = TextWrapping.Wrap,
                                Text = Helpers.StripHTML(root.description),

                                Name = "descr" + root.id,

                                Foreground = new SolidColorBrush(ItemInfo.textColor),
                                FontSize = 14,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Height = 80
                            };

                            panelRight.Children.Add(descr);
                            Grid.SetColumn(panelRight, 1);
                            mgrid.Children.Add(panelRight);

                            bordr.Child = mgrid;

                            stackPanel.Children.Add(bordr);

                            break;

                        // Items of type section inside a section are drawn as large centred
                        // headings. Their width is panelWidth, so they take the width of one card
                        // in the wrap panel.
                        case ItemType.section:
                            TextBlock sectname = new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                Text = root.Name,
                                Margin = new Thickness(0, -7, 0, 0),
                                Name = "sectname" + root.id,
                                Foreground = new SolidColorBrush(ItemInfo.textColor),
                                FontSize = 40,
                                FontWeight = FontWeights.Bold,
                                TextTrimming = TextTrimming.WordEllipsis,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Width = panelWidth

                            };


                            stackPanel.Children.Add(sectname);

                            break;
                    }

                }
                mainpanel.Children.Add(stackPanel);
            }
            // Replaces whatever the view showed before.
            view.Content = mainpanel;

        }

        /// <summary>
        /// Walks the tree depth-first, adding a ListViewItem for each course card and each section
        /// heading. Items of other types add nothing themselves, but their children are still
        /// visited. Each recursive call is awaited in turn, so the rows appear in tree order.
        /// </summary>
        public static async Task BuildCoursesView(ItemInfo root, ListView view, MouseButtonEventHandler eventh)
        {
            // An item whose expired value is "1" returns before its children are visited, so its
            // whole subtree is hidden.
            if (root.expired == "1") return;
            // An exception while building this item skips only this item. The child loop below
            // sits outside the try and still runs.
            try
            {
                switch (root.type)
                {
                    case ItemType.course:

                        Border bordr = new Border
                        {
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255)),
                            BorderThickness = new Thickness(1, 1, 1, 1),
                            Padding = new Thickness(6, 10, 6, 6),

                        };
                        bordr.CornerRadius = new CornerRadius(5);

                        bordr.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 200));

                        // Unlike the sectioned view, the click handler and DataContext sit on the
                        // ListViewItem rather than on the border.
                        ListViewItem gvi = new ListViewItem();

                        gvi.PreviewMouseLeftButtonDown += eventh;
                        gvi.Content = bordr;
                        gvi.DataContext = root;

                        Grid mgrid = new Grid();
                        mgrid.HorizontalAlignment = HorizontalAlignment.Left;
                        mgrid.Width = panelWidth;
                        mgrid.Height = 120;
                        ColumnDefinition columnDefinition = new ColumnDefinition();
                        ColumnDefinition columnDefinition2 = new ColumnDefinition();
                        columnDefinition.Width = new GridLength(0, GridUnitType.Auto);
                        columnDefinition2.Width = new GridLength(1, GridUnitType.Star);
                        mgrid.ColumnDefinitions.Add(columnDefinition);
                        mgrid.ColumnDefinitions.Add(columnDefinition2);
                        mgrid.SetValue(Grid.RowSpanProperty, 3);

                        if (root.icon.Length > 0)
                        {

                            BitmapImage image1 = Helpers.GetIcon(root.icon, "default_course_icon.png");



                            Image image = new Image();
                            image.MaxHeight = 100;
                            image.MaxWidth = 100;
                            image.Margin = new Thickness(5, 0, 15, 0);
                            image.Source = image1;
                            image.Stretch = Stretch.Uniform;
                            image.VerticalAlignment = VerticalAlignment.Top;
                            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                            image.ImageFailed += delegate (object sender, ExceptionRoutedEventArgs e) {
                                BitmapImage image2 = new BitmapImage();
                                image2.BeginInit();
                                image2.UriSource = new Uri("pack://application:,,,/Assets/default_course_icon.png");
                                image2.EndInit();
                                image.Source = image2;
                            };
                            Grid.SetColumn(image, 0);
                            mgrid.Children.Add(image);

                        }



                        StackPanel panelRight = new StackPanel();

                        panelRight.Orientation = Orientation.Vertical;
                        panelRight.HorizontalAlignment = HorizontalAlignment.Left;


                        TextBlock txt = new TextBlock
                        {
                            FontFamily = new FontFamily("Segoe UI"),
                            TextWrapping = root.description.Length > 0 ? TextWrapping.NoWrap : TextWrapping.Wrap,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Text = root.Name,
                            Name = "name" + root.id,
                            Foreground = new SolidColorBrush(ItemInfo.textColor),
                            FontSize = 20,
                            FontWeight = FontWeights.Bold

                        };

                        panelRight.Children.Add(txt);
                        TextBlock descr = new TextBlock
                        {
                            FontFamily = new FontFamily("Segoe UI"),
                            TextWrapping = TextWrapping.Wrap,
                            Text = Helpers.StripHTML(root.description),

                            Name = "descr" + root.id,

                            Foreground = new SolidColorBrush(ItemInfo.textColor),
                            FontSize = 14,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Height = 80
                        };

                        panelRight.Children.Add(descr);

                        Grid.SetColumn(panelRight, 1);
                        mgrid.Children.Add(panelRight);

                        bordr.Child = mgrid;

                        view.Items.Add(gvi);
                        break;

                    case ItemType.section:
                        TextBlock sectname = new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = root.Name,
                            Margin = new Thickness(0, -7, 0, 0),
                            Name = "sectname" + root.id,
                            Foreground = new SolidColorBrush(ItemInfo.textColor),
                            FontSize = 40,
                            FontWeight = FontWeights.Bold,
                            TextTrimming = TextTrimming.WordEllipsis,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Width = panelWidth

                        };

                        // The heading row has a fixed height of 130 and IsHitTestVisible is false,
                        // so clicks and selection pass over it.
                        ListViewItem gvi1 = new ListViewItem();
                        gvi1.Content = sectname;
                        gvi1.Height = 130;
                        gvi1.IsHitTestVisible = false;


                        view.Items.Add(gvi1);
                        break;
                }
            }
            catch
            {

            }
            // Children are visited in list order after their parent's row has been added.
            for (int i = 0; i < root.m_childItems.Count; i++)
            {

                await BuildCoursesView(root.m_childItems[i], view, eventh);
            }
        }
        /// <summary>
        /// Returns true if the item or any of its descendants is an ebook. The search is
        /// depth-first and stops at the first match.
        /// </summary>
        public static bool IsEbook(ItemInfo root)
        {
            if (root.type == ItemType.ebook) return true;
            else
            {
                for (int i = 0; i < root.m_childItems.Count; i++)
                {
                    if (IsEbook(root.m_childItems[i])) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sizes a progress bar Border as a percentage of the full width held in its DataContext.
        /// For example DataContext 364 and value "50" give 364 / 100 × 50 = 182. An unparseable
        /// value gives 0 width.
        /// </summary>
        public static void SetProgress(Border bor, string value, Brush brush = null)
        {
            double val = 0;
            try
            {
                val = double.Parse(value, CultureInfo.InvariantCulture);

            }

            catch
            {

            }
            // DataContext must hold a boxed double. BuildCSView stores the track width there when
            // it creates the bar. This cast is outside the try, so any other type throws to the
            // caller.
            double mWidth = (double)bor.DataContext;
            bor.Width = mWidth / 100 * val;
            // The background changes only when a brush is given, so a later call can resize the
            // bar without touching its colour.
            if (brush != null) bor.Background = brush;

        }
        /// <summary>
        /// Adds list rows for everything under root. The root course itself gets no row, but all
        /// its descendants are drawn. A non-null updateScreen selects the management layout: taller
        /// rows, larger icons, Run and Delete buttons for installed lessons, and no row click
        /// handler.
        /// </summary>
        public static async Task BuildCSView(ItemInfo root, ListView view, MouseButtonEventHandler eventh, Action updateScreen = null)
        {
            // An exception while building a row skips that row and its children. Each child call
            // has its own try, so a failing child does not stop its siblings.
            try
            {
                // Course items are not drawn themselves, but their children are.
                if (root.type != ItemType.course)
                {

                    // The management layout uses 100-unit rows and the normal layout 80-unit rows,
                    // set as both Height and MaxHeight.
                    Border bordr = new Border
                    {
                        BorderThickness = new Thickness(1, 1, 1, 1),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 10, 6, 18),
                        Height = updateScreen != null ? 100 : 80,
                        MaxHeight = updateScreen != null ? 100 : 80

                    };

                    Grid mgrid = new Grid();
                    ColumnDefinition columnDefinition = new ColumnDefinition();
                    ColumnDefinition columnDefinition2 = new ColumnDefinition();
                    columnDefinition.Width = new GridLength(0, GridUnitType.Auto);
                    columnDefinition2.Width = new GridLength(1, GridUnitType.Star);
                    mgrid.ColumnDefinitions.Add(columnDefinition);
                    mgrid.ColumnDefinitions.Add(columnDefinition2);
                    mgrid.Width = panelWidth;

                    // Used only to shrink the progress track. It stays 60 even in the management
                    // layout, where the icon may be up to 80 wide.
                    int iconWidth = 0;

                    if (root.icon.Length > 0)
                    {
                        columnDefinition.Width = new GridLength(0, GridUnitType.Auto);

                        BitmapImage image1 = Helpers.GetIcon(root.icon, "default_course_icon.png");

                        Image image = new Image();
                        image.MaxHeight = updateScreen != null ? 80 : 60;
                        image.MaxWidth = updateScreen != null ? 80 : 60;
                        image.Margin = new Thickness(0, 0, 6, 0);
                        image.Source = image1;
                        image.Stretch = System.Windows.Media.Stretch.Uniform;
                        image.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        image.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        image.ImageFailed += delegate (object sender, ExceptionRoutedEventArgs e) {
                            BitmapImage image2 = new BitmapImage();
                            image2.BeginInit();
                            image2.UriSource = new Uri("pack://application:,,,/Assets/default_course_icon.png");
                            image2.EndInit();
                            image.Source = image2;
                        };
                        Grid.SetColumn(image, 0);
                        mgrid.Children.Add(image);
                        iconWidth = 60;

                    }


                    StackPanel panelRight = new StackPanel();

                    panelRight.Orientation = Orientation.Vertical;
                    panelRight.HorizontalAlignment = HorizontalAlignment.Left;


                    // Title width is panelWidth minus 80 with an icon or minus 20 without, which
                    // gives 364 or 424 with the default width.
                    TextBlock txt = new TextBlock
                    {
                        TextWrapping = TextWrapping.NoWrap,
                        Text = root.Name,
                        Name = "name" + root.id,

                        Foreground = new SolidColorBrush(ItemInfo.textColor),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        HorizontalAlignment = HorizontalAlignment.Left,

                        Width = panelWidth - (root.icon.Length > 0 ? 80 : 20),
                        MaxHeight = updateScreen != null ? 75 : 55
                    };

                    // The row's look depends on its type: headings for containers, a title plus
                    // progress for lessons and ebooks, and a title only for files and links.
                    switch (root.type)
                    {
                        case ItemType.section:
                        case ItemType.course:
                        case ItemType.chapter:


                            // Chapters flagged rootChapter (top-level chapters, see
                            // LoadCourseItem) get 20-point text and a background alpha of 100
                            // instead of 150.
                            txt.FontSize = root.rootChapter ? 20 : 16;
                            txt.FontWeight = FontWeights.Bold;
                            txt.Margin = new Thickness(0, -4, 0, 0);
                            txt.TextWrapping = TextWrapping.Wrap;
                            txt.Height = updateScreen != null ? 75 : 55;
                            txt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            bordr.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(root.rootChapter ? 100 : 150), 255, 255, 255));//jasny bialy
                            panelRight.Children.Add(txt);
                            break;

                        case ItemType.lesson: //nauka
                        case ItemType.ebook: //e-booki
                            txt.FontSize = 16;
                            bordr.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));//jasny bialy
                            bordr.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 200));
                            // A non-empty indexUrl means the item is installed locally.
                            // LoadCourseItem and InstallLessonWithProgress set it. Installed rows
                            // are drawn bold in the installed colour.
                            if (root.indexUrl.Length > 0)
                            {
                                txt.FontWeight = FontWeights.Bold;
                                txt.Foreground = new SolidColorBrush(ItemInfo.installedTextColor);
                            }
                            panelRight.Children.Add(txt);

                            StackPanel progrPanel = new StackPanel();
                            progrPanel.Orientation = Orientation.Horizontal;





                            // The buttons appear only in the management layout and only for
                            // installed items.
                            if (updateScreen != null && root.indexUrl.Length > 0)
                            {

                                // The style is looked up in the main page's resources. If the key
                                // is missing, the "as" cast yields null and the default button
                                // style applies.
                                Button run = new Button
                                {
                                    Style = MainWindow.m_MainPage.Resources["mButtonInkBlue"] as System.Windows.Style,
                                    Content = Helpers.CreateIconButtonContent("appbar.page.edit.png", root.resourceType == "file" ? Local.LK("ResourceOpenButton") : Local.LK("LessonButtonRun"), false, false),
                                    MinWidth = 170,
                                    Height = 40,
                                    Margin = new Thickness(0, 5, 0, 0)
                                };

                                // The handler captures root, so each button runs its own row's
                                // item.
                                run.Click += delegate (object sender, RoutedEventArgs e)
                                {
                                    garteBex.Lesson.LessonDetails.Run(root, -1);
                                };
                                progrPanel.Children.Add(run);




                                Button delete = new Button
                                {
                                    Style = MainWindow.m_MainPage.Resources["mButtonMidnightBlue"] as System.Windows.Style,
                                    Content = Helpers.CreateIconButtonContent("delete.png", Local.LK("LessonButtonDelete"), false, false),
                                    MinWidth = 170,
                                    Height = 40,
                                    Margin = new Thickness(10, 5, 0, 0)
                                };

                                // The screen is rebuilt through updateScreen only when
                                // LessonDetails.Delete reports success.
                                delete.Click += async delegate (object sender, RoutedEventArgs e)
                                {
                                    if (await LessonDetails.Delete(root)) if (updateScreen != null) updateScreen();
                                };
                                progrPanel.Children.Add(delete);
                            }

                            // Track width is panelWidth − 80 − iconWidth, which gives 304 with an
                            // icon or 364 without.
                            Grid proggrid = new Grid()
                            {
                                Width = panelWidth - 80 - iconWidth,
                                Height = 10,
                                Background = new SolidColorBrush(ItemInfo.progressBackground),
                                Margin = new Thickness(0, 10, 0, 0),
                                Name = "progrctnr" + root.id
                            };

                            // DataContext receives proggrid.Width as a double copied at this
                            // moment. That is the full width SetProgress scales from, so
                            // proggrid.Width must be set before this line.
                            Border bor = new Border { Height = 10, Name = "progr" + root.id, DataContext = proggrid.Width, HorizontalAlignment = HorizontalAlignment.Left };

                            // Installed items use progressColor and uninstalled items
                            // progressUninstColor.
                            SetProgress(bor, root.score, new SolidColorBrush(root.indexUrl.Length > 0 ? ItemInfo.progressColor : ItemInfo.progressUninstColor));
                            proggrid.Children.Add(bor);
                            progrPanel.Children.Add(proggrid);


                            // Shows the item's ResultPercent text. Its Name, "progrVal" + id, lets
                            // code find it by item id.
                            TextBlock progTxt = new TextBlock();
                            progTxt.FontFamily = new FontFamily("Segoe UI");
                            progTxt.Text = root.ResultPercent;
                            progTxt.Foreground = new SolidColorBrush(ItemInfo.textColor);
                            progTxt.Margin = new Thickness(10, 0, 10, 0);

                            progTxt.Name = "progrVal" + root.id;
                            if (root.indexUrl.Length > 0)
                            {
                                progTxt.FontWeight = FontWeights.Bold;
                                progTxt.Foreground = new SolidColorBrush(ItemInfo.installedTextColor);
                            }
                            progrPanel.Children.Add(progTxt);


                            panelRight.Children.Add(progrPanel);

                            break;

                        // Files and links get a title only, with no progress bar.
                        case ItemType.file: //pliki
                            txt.FontSize = 16;
                            bordr.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));//jasny bialy
                            bordr.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 200));
                            if (root.indexUrl.Length > 0)
                            {
                                txt.FontWeight = FontWeights.Bold;
                                txt.Foreground = new SolidColorBrush(ItemInfo.installedTextColor);
                            }
                            panelRight.Children.Add(txt);
                            break;

                        case ItemType.link:
                            txt.FontSize = 16;
                            bordr.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));//jasny bialy
                            bordr.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 200));
                            panelRight.Children.Add(txt);
                            break;
                    }
                    Grid.SetColumn(panelRight, 1);
                    mgrid.Children.Add(panelRight);

                    bordr.Child = mgrid;

                    // The row's DataContext is its ItemInfo, so eventh can read the item from the
                    // sending element.
                    ListViewItem gvi = new ListViewItem();
                    gvi.Content = bordr;
                    // In the management layout rows take no click handler, and actions go through
                    // the buttons.
                    if (updateScreen == null) gvi.PreviewMouseLeftButtonDown += eventh;
                    gvi.DataContext = root;
                    // Container rows work as headings and are excluded from hit testing.
                    if (root.type == ItemType.course || root.type == ItemType.section || root.type == ItemType.chapter)
                    {
                        gvi.IsHitTestVisible = false;
                    }

                    view.Items.Add(gvi);

                }
                // Recurses in list order with the same view and layout.
                for (int i = 0; i < root.m_childItems.Count; i++)
                {

                    await BuildCSView(root.m_childItems[i], view, eventh, updateScreen);
                }
            }

            catch
            {

            }


        }

        /// <summary>
        /// Walks the tree and redraws the round progress control of each item marked isDirty, then
        /// clears its mark. An item without a control (one not yet shown by BuildCSExpandedView)
        /// keeps its mark until a control exists.
        /// </summary>
        public static void UpdateProgresses(ItemInfo root)
        {
            if (root.isDirty)
            {
                if (root.progress != null)
                {
                    double val = 0;
                    try
                    {
                        // Parsed with the current culture, unlike SetProgress. An unparseable
                        // Result gives 0.
                        val = double.Parse(root.Result);

                    }

                    catch
                    {

                    }
                    // The second argument tells the control whether the item is installed.
                    root.progress.UpdateBar(val, root.indexUrl.Length > 0);

                    root.isDirty = false;
                }
            }

            for (int i = 0; i < root.m_childItems.Count; i++)
            {
                UpdateProgresses(root.m_childItems[i]);
            }
        }

        /// <summary>
        /// Builds the expandable outline for one item and returns it wrapped in a Grid. pagesCount
        /// is passed by reference through the recursion and grows by one for each lesson, ebook,
        /// file or link in the subtree. Types not handled here produce an empty Grid.
        /// </summary>
        public static Grid BuildCSExpandedView(ItemInfo root, LessonsList_Prinono parentPage, RoutedEventHandler eventh, ref int pagesCount)
        {

            Grid grd = new Grid();


            switch (root.type)
            {

                case ItemType.section:
                case ItemType.course:
                case ItemType.chapter:
                    StackPanel stckpanel = new StackPanel();

                    stckpanel.Orientation = Orientation.Vertical;

                    // Two passes put leaf items before nested containers at each level, whatever
                    // their original order. For example children [chapterA, lesson1, chapterB,
                    // file2] come out as lesson1, file2, chapterA, chapterB.
                    for (int cc = 0; cc < root.m_childItems.Count; cc++)
                    {
                        if (root.m_childItems[cc].type != ItemType.course && root.m_childItems[cc].type != ItemType.section && root.m_childItems[cc].type != ItemType.chapter) stckpanel.Children.Add(BuildCSExpandedView(root.m_childItems[cc], parentPage, eventh, ref pagesCount));
                    }
                    for (int cc = 0; cc < root.m_childItems.Count; cc++)
                    {
                        if (root.m_childItems[cc].type == ItemType.course || root.m_childItems[cc].type == ItemType.section || root.m_childItems[cc].type == ItemType.chapter) stckpanel.Children.Add(BuildCSExpandedView(root.m_childItems[cc], parentPage, eventh, ref pagesCount));
                    }
                    // A course shows its content directly. Sections and chapters wrap it in an
                    // mExpander titled with the item's name.
                    if (root.type == ItemType.course)
                    {
                        grd.Children.Add(stckpanel);
                    }
                    else
                    {
                        // The last Init argument is whether the item has any children.
                        mExpander exp = new mExpander();
                        exp.Init(root.Name, System.Windows.Media.Color.FromArgb(255, 255, 255, 255), ItemInfo.prinono_Blue, true, stckpanel, root.m_childItems.Count > 0);
                        grd.Children.Add(exp);
                    }


                    break;

                case ItemType.lesson: //nauka
                case ItemType.ebook: //e-booki
                    // Counted once per lesson or ebook row built.
                    pagesCount++;
                    TextBlock lessonName = new TextBlock
                    {
                        TextWrapping = TextWrapping.NoWrap,
                        Text = root.Name,

                        Foreground = new SolidColorBrush(ItemInfo.textColor),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 16,
                        FontFamily = new FontFamily("Roboto"),
                        FontWeight = FontWeights.Medium,
                        Margin = new Thickness(0, 0, 30, 0)


                    };


                    // The button carries the item as DataContext, so eventh can find which lesson
                    // was clicked.
                    Button btn = new Button
                    {
                        Style = parentPage.Resources[("HyperlinkLikeButton")] as System.Windows.Style,
                        Content = lessonName,

                    };
                    btn.Click += eventh;
                    btn.DataContext = root;
                    btn.HorizontalAlignment = HorizontalAlignment.Left;
                    btn.Margin = new Thickness(8, 0, 0, 0);


                    // Parsed with the current culture. An unparseable Result leaves the ring at 0.
                    double prgval = 0;
                    try
                    {
                        prgval = double.Parse(root.Result);

                    }

                    catch
                    {

                    }

                    RoundProgressControl prog = new RoundProgressControl();
                    prog.HorizontalAlignment = HorizontalAlignment.Right;
                    prog.SetBar(prgval, ItemInfo.progressBackground, ItemInfo.progressColor, ItemInfo.progressBackground, 3, 18, false, root.indexUrl.Length > 0);
                    // Stored on the item so UpdateProgresses can later redraw this control without
                    // rebuilding the view. Only the most recently built control is kept per item.
                    root.progress = prog;

                    // Both children share one Grid cell. The button aligns left and the ring
                    // right, so they sit at opposite ends of the row.
                    Grid stackPan = new Grid();
                    stackPan.Children.Add(btn);
                    stackPan.Children.Add(prog);

                    // Define the Border.
                    Border myBorder = new Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255)),
                        BorderThickness = new Thickness(1.0),
                        BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 230, 230, 230)),
                        Padding = new Thickness(0, 0, 6, 0),
                        Margin = new Thickness(0, 4, 0, 4),
                        Height = 36

                    };

                    // Set the Border to contain the Grid.
                    myBorder.Child = stackPan;

                    // Add the Border to the page.
                    grd.Children.Add(myBorder);

                    break;

                // Files and links get a plain clickable row with no progress ring.
                case ItemType.file: //pliki
                case ItemType.link:
                    pagesCount++;
                    TextBlock fileName = new TextBlock
                    {
                        TextWrapping = TextWrapping.NoWrap,
                        Text = root.Name,

                        Foreground = new SolidColorBrush(ItemInfo.textColor),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 16,
                        FontFamily = new FontFamily("Roboto"),

                        Margin = new Thickness(0, 0, 30, 0)


                    };

                    // Installed files are drawn in medium weight, and uninstalled files in the
                    // default weight.
                    if (root.indexUrl.Length > 0) fileName.FontWeight = FontWeights.Medium;


                    Button btn1 = new Button
                    {
                        Style = parentPage.Resources[("HyperlinkLikeButton")] as System.Windows.Style,
                        Content = fileName,

                    };
                    btn1.Click += eventh;
                    btn1.DataContext = root;
                    btn1.HorizontalAlignment = HorizontalAlignment.Left;
                    btn1.Margin = new Thickness(8, 0, 0, 0);
                    // Define the Border.
                    Border myBorder1 = new Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255)),
                        BorderThickness = new Thickness(1.0),
                        BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 230, 230, 230)),
                        Padding = new Thickness(0, 0, 6, 0),
                        Margin = new Thickness(0, 4, 0, 4),
                        Height = 36

                    };

                    // Set the Border to contain the button.
                    myBorder1.Child = btn1;

                    // Add the Border to the page.
                    grd.Children.Add(myBorder1);
                    break;
            }
            return grd;
        }

        /// <summary>
        /// Returns the attribute's value, or an empty string when it is missing. XElement.Attribute
        /// returns null for a missing attribute, and reading Value from that throws, which the
        /// catch absorbs.
        /// </summary>
        public static string GetAttribute(XElement instance, string name)
        {
            string v = "";
            try
            {
                v = instance.Attribute(name).Value;
            }
            catch { }
            return v;
        }

        /// <summary>
        /// Turns XML or HTML text into plain display text. Surrounding whitespace is trimmed,
        /// anything shaped like a tag is removed (the pattern is non-greedy and may span newlines),
        /// and a fixed set of entities is decoded. A null value makes Trim throw, and the catch
        /// returns it unchanged as null.
        /// </summary>
        public static string Unescape(string value)
        {
            try
            {
                char[] charactersToAlwaysStrip = { '\r', '\n', '\t', ' ' };
                // Only carriage returns, line feeds, tabs and spaces are trimmed, and only at the
                // two ends.
                value = value.Trim(charactersToAlwaysStrip);
                // Tags are removed before entities are decoded, so escaped markup such as
                // "&lt;b&gt;" survives as literal "<b>" text.
                value = Regex.Replace(value, @"<(.|\n)*?>", string.Empty);

                // Entities not listed in these replacements stay in the text as written.
                value = value.Replace("&lt;", "<");
                value = value.Replace("&gt;", ">");
                value = value.Replace("&quot;", "\"");

                value = value.Replace("&apos;", "'");

                // &amp; is decoded after the other entities, so "&amp;lt;" becomes the text "&lt;"
                // and not "<".
                value = value.Replace("&amp;", "&");
                value = value.Replace("&nbsp;", " ");
                value = value.Replace("&bdquo;", "„");
                value = value.Replace("&rdquo;", "”");
                // This entity becomes a space rather than a dash.
                value = value.Replace("&ndash;", " ");
                value = value.Replace("&oacute;", "ó");
                // Code points 8208 through 8212 (U+2010 to U+2014, the Unicode hyphen and dash
                // characters) each become an ASCII hyphen.
                for (int tt = 8208; tt < 8213; tt++) value = value.Replace(((char)tt).ToString(), "-");
            }

            catch
            {

            }
            // If a step throws, the value is returned as far as it had been changed.
            return value;

        }



        /// <summary>
        /// Builds the children of parent from an XML element and recurses into containers. Children
        /// are appended by kind, not by document order: sections, then courses, then chapters
        /// (wrapped in "chapters" and then bare), then lessons, then ebooks. Each kind has its own
        /// try, so an error stops only the rest of that kind.
        /// </summary>
        private void LoadElement(XElement element, ref ItemInfo parent)
        {

            try
            {
                // If there are several description elements, the last one wins. short_description
                // below works the same way.
                foreach (XElement el in element.Elements("description"))
                {
                    parent.description = Unescape(el.Value);

                }
            }
            catch { }

            try
            {
                foreach (XElement el in element.Elements("short_description"))
                {
                    parent.shortDescription = Unescape(el.Value);

                }
            }
            catch { }

            try
            {
                foreach (XElement el in element.Elements("section"))
                {
                    ItemInfo lItem = new ItemInfo();
                    lItem.type = ItemType.section;
                    lItem.title = Unescape(GetAttribute(el, "name"));
                    lItem.expired = GetAttribute(el, "expired");
                    // Sections get a "localid:N" id from the instance counter. Courses and
                    // chapters below take their own id attribute.
                    lItem.id = String.Format("localid:{0}", itemsid);
                    itemsid++;
                    lItem.parent = parent;
                    LoadElement(el, ref lItem);
                    parent.m_childItems.Add(lItem);
                }
            }
            catch { }
            try
            {
                // Courses keep their additional_icon attribute as the icon, and their content is
                // read by the recursive call.
                foreach (XElement el in element.Elements("course"))
                {
                    ItemInfo lItem = new ItemInfo();
                    lItem.type = ItemType.course;
                    lItem.title = Unescape(GetAttribute(el, "name"));
                    lItem.icon = GetAttribute(el, "additional_icon");
                    lItem.id = GetAttribute(el, "id");
                    lItem.parent = parent;
                    LoadElement(el, ref lItem);
                    parent.m_childItems.Add(lItem);

                }
            }
            catch { }
            // Chapters may appear inside a "chapters" wrapper or directly under the element. Both
            // forms are read, the wrapped ones first.
            try
            {
                foreach (XElement elChild in element.Elements("chapters"))
                {
                    foreach (XElement el in elChild.Elements("chapter"))
                    {


                        ItemInfo cItem = new ItemInfo();
                        cItem.type = ItemType.chapter;
                        cItem.title = Unescape(GetAttribute(el, "name"));

                        cItem.id = GetAttribute(el, "id");
                        cItem.parent = parent;
                        LoadElement(el, ref cItem);
                        parent.m_childItems.Add(cItem);
                    }
                }

            }
            catch { }
            try
            {
                foreach (XElement el in element.Elements("chapter"))
                {
                    ItemInfo cItem = new ItemInfo();
                    cItem.type = ItemType.chapter;
                    cItem.title = Unescape(GetAttribute(el, "name"));

                    cItem.id = GetAttribute(el, "id");
                    cItem.parent = parent;
                    LoadElement(el, ref cItem);
                    parent.m_childItems.Add(cItem);
                }
            }
            catch { }

            // Lessons are leaves: nothing below them is read. A missing attribute becomes an empty
            // string through GetAttribute.
            try
            {
                foreach (XElement el in element.Elements("lesson"))
                {

                    ItemInfo sItem = new ItemInfo();
                    sItem.type = ItemType.lesson;
                    sItem.parent = parent;

                    sItem.title = Unescape(GetAttribute(el, "title"));
                    sItem.url = GetAttribute(el, "url");
                    sItem.tags = GetAttribute(el, "tags");
                    sItem.id = GetAttribute(el, "id");
                    sItem.size = GetAttribute(el, "size");
                    sItem.icon = GetAttribute(el, "icon");

                    // LoadLessonResults contains no await, so it runs to completion here before
                    // the lesson is added, even though its Task is not awaited.
                    LoadLessonResults(sItem);

                    parent.m_childItems.Add(sItem);
                }
            }
            catch { }
            // Ebooks are read only from inside an "ebooks" wrapper, and unlike lessons they also
            // read an expired attribute.
            try
            {
                foreach (XElement elChild in element.Elements("ebooks"))
                {
                    foreach (XElement el in elChild.Elements("ebook"))
                    {
                        ItemInfo sItem = new ItemInfo();
                        sItem.type = ItemType.ebook;
                        sItem.parent = parent;
                        sItem.title = Unescape(GetAttribute(el, "title"));
                        sItem.url = GetAttribute(el, "url");
                        sItem.id = GetAttribute(el, "id");
                        sItem.size = GetAttribute(el, "size");
                        sItem.icon = GetAttribute(el, "icon");
                        sItem.expired = GetAttribute(el, "expired");
                        // Each resource links a page index to a lesson id. Both are kept as
                        // strings.
                        foreach (XElement elChild1 in el.Elements("resources"))
                        {
                            foreach (XElement el1 in elChild1.Elements("resource"))
                            {
                                EbookResource res = new EbookResource();

                                res.pageindex = GetAttribute(el1, "page-index");
                                res.lessonid = GetAttribute(el1, "lesson-id");
                                sItem.resources.Add(res);
                            }
                        }

                        // Like LoadLessonResults, this method has no await inside and finishes
                        // before the ebook is added.
                        LoadEBookResults(sItem);

                        parent.m_childItems.Add(sItem);
                    }
                }
            }
            catch { }


        }
        /// <summary>
        /// Downloads the server's saved state for an ebook into the state file named from
        /// resourceID. The byte count is ignored and errors are swallowed. The body matches
        /// DownloadLessonState.
        /// </summary>
        public static async Task DownloadEBookState(ItemInfo courseItem)
        {
            try
            {

                string url = App.currentServerApi + "v2/my_content/collections/resource/" + courseItem.id + "/state/sync";
                // The state file is named from resourceID, while score files are named from id.
                string filename = ItemInfo.GetLessonServerStateFileName(courseItem.resourceID, true);

                int read = await Downloader.DownloadWithProgress(url, filename);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Fills the item's score fields from disk. The local JSON score file (second argument
        /// true) is tried first, and the XML file (false) only if the JSON file is missing or fails
        /// to read. The stored score is a fraction and becomes a whole percentage. An unparseable
        /// score becomes "0".
        /// </summary>
        public static async Task LoadEBookResults(ItemInfo courseItem)
        {
            try
            {
                // przechowywany na dysku w pliku (poczas labowania)
                string filename = ItemInfo.GetLessonScoreFileName(courseItem.id, true);
                // If the JSON file exists but fails to parse, the catch falls through to the XML
                // attempt below.
                if (FileExists(filename))
                {
                    using (FileStream str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, filename))))
                    {
                        string data;
                        using (StreamReader sr = new StreamReader(str))
                        {
                            data = sr.ReadToEnd();
                        }

                        JsonValue json = JsonValue.Parse(data);

                        courseItem.resultsVersion = GetJSONValue(json, "version");
                        courseItem.modifiedDate = ParseDate(GetJSONValue(json, "modified_date"));
                        courseItem.mistakesCount = GetJSONValue(json, "mistake_count");
                        courseItem.checksCount = GetJSONValue(json, "checks_count");
                        courseItem.errorsCount = GetJSONValue(json, "errors_count");
                        courseItem.score = GetJSONValue(json, "score");
                        courseItem.spentTime = GetJSONValue(json, "total_time");

                        int m_score = 0;
                        try
                        {
                            // Rounding to 9 decimals removes floating-point noise before the int
                            // cast, which truncates. For example 0.29 × 100 is 28.999999999999996,
                            // rounds to 29 and casts to 29, while 0.857 gives 85.7 and casts to
                            // 85.
                            m_score = (int)Math.Round(double.Parse(courseItem.score, CultureInfo.InvariantCulture) * 100, 9);
                        }
                        catch
                        {

                        }
                        // Score now holds a whole-number percentage string. The early return skips
                        // the XML fallback.
                        courseItem.score = m_score.ToString();
                        return;

                    }
                }
            }
            catch
            {

            }

            // The XML fallback uses hyphenated attribute names and has no total time, so spentTime
            // keeps its earlier value on this path.
            try
            {
                // pobrany podczas synchronizacji
                string filename = ItemInfo.GetLessonScoreFileName(courseItem.id, false);
                if (FileExists(filename))
                {
                    using (FileStream str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, filename))))
                    {
                        using (StreamReader sr = new StreamReader(str))
                        {

                            string data = sr.ReadToEnd();
                            XDocument xmldoc = XDocument.Parse(data);

                            if (xmldoc.Declaration != null) xmldoc.Declaration.Encoding = "utf-8";

                            // The root element must be named "ebook". Any other root leaves every
                            // field unchanged.
                            XElement element = xmldoc.Element("ebook");

                            if (element != null)
                            {
                                courseItem.resultsVersion = GetAttribute(element, "version");
                                courseItem.modifiedDate = ParseDate(GetAttribute(element, "modified-date"));
                                courseItem.mistakesCount = GetAttribute(element, "mistake-count");
                                courseItem.checksCount = GetAttribute(element, "checks-count");
                                courseItem.errorsCount = GetAttribute(element, "errors-count");
                                courseItem.score = GetAttribute(element, "score");

                                int m_score = 0;
                                try
                                {
                                    m_score = (int)Math.Round(double.Parse(courseItem.score, CultureInfo.InvariantCulture) * 100, 9);
                                }
                                catch
                                {

                                }
                                courseItem.score = m_score.ToString();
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
        /// Downloads the server's score for an ebook into the same file name that LoadEBookResults
        /// checks first, then reloads from disk. refresh is set even when the download or reload
        /// fails.
        /// </summary>
        public static async Task DownloadEBookResults(ItemInfo courseItem)
        {

            try
            {

                string url = App.currentServerApi + "v2/my_content/collections/resource/" + courseItem.id + "/score/sync";
                // true selects the JSON score file that LoadEBookResults reads before the XML one.
                string filename = ItemInfo.GetLessonScoreFileName(courseItem.id, true);

                int read = await Downloader.DownloadWithProgress(url, filename);

                await LoadEBookResults(courseItem);

            }
            catch
            {

            }
            // Set outside the try so the screen is redrawn even after a failure.
            courseItem.refresh = true;
        }


        /// <summary>
        /// Same as DownloadEBookState: fetches the server state into the file named from resourceID
        /// and ignores the result.
        /// </summary>
        public static async Task DownloadLessonState(ItemInfo courseItem)
        {
            try
            {

                string url = App.currentServerApi + "v2/my_content/collections/resource/" + courseItem.id + "/state/sync";
                string filename = ItemInfo.GetLessonServerStateFileName(courseItem.resourceID, true);

                int read = await Downloader.DownloadWithProgress(url, filename);
            }
            catch
            {

            }
        }

        /// <summary>
        /// The lesson counterpart of LoadEBookResults. The JSON file is tried first and the XML
        /// file is the fallback, here with a root element named "lesson". Scores are converted from
        /// a fraction to a whole percentage the same way.
        /// </summary>
        public static async Task LoadLessonResults(ItemInfo courseItem)
        {
            try
            {
                // przechowywany na dysku w pliku (poczas labowania)
                string filename = ItemInfo.GetLessonScoreFileName(courseItem.id, true);
                if (FileExists(filename))
                {
                    using (FileStream str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, filename))))
                    {
                        string data;
                        using (StreamReader sr = new StreamReader(str))
                        {
                            data = sr.ReadToEnd();
                        }

                        JsonValue json = JsonValue.Parse(data);

                        courseItem.resultsVersion = GetJSONValue(json, "version");
                        courseItem.modifiedDate = ParseDate(GetJSONValue(json, "modified_date"));
                        courseItem.mistakesCount = GetJSONValue(json, "mistake_count");
                        courseItem.checksCount = GetJSONValue(json, "checks_count");
                        courseItem.errorsCount = GetJSONValue(json, "errors_count");
                        courseItem.score = GetJSONValue(json, "score");
                        courseItem.spentTime = GetJSONValue(json, "total_time");

                        int m_score = 0;
                        try
                        {
                            m_score = (int)Math.Round(double.Parse(courseItem.score, CultureInfo.InvariantCulture) * 100, 9);
                        }
                        catch
                        {

                        }
                        courseItem.score = m_score.ToString();
                        return;

                    }
                }
            }
            catch
            {

            }

            // This fallback runs only when the JSON branch did not return.
            try
            {
                // pobrany podczas synchronizacji
                string filename = ItemInfo.GetLessonScoreFileName(courseItem.id, false);
                if (FileExists(filename))
                {
                    using (FileStream str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, filename))))
                    {
                        using (StreamReader sr = new StreamReader(str))
                        {

                            string data = sr.ReadToEnd();
                            XDocument xmldoc = XDocument.Parse(data);

                            if (xmldoc.Declaration != null) xmldoc.Declaration.Encoding = "utf-8";

                            // The XML branch expects a "lesson" root element. A different root
                            // leaves every field unchanged.
                            XElement element = xmldoc.Element("lesson");

                            if (element != null)
                            {
                                courseItem.resultsVersion = GetAttribute(element, "version");
                                courseItem.modifiedDate = ParseDate(GetAttribute(element, "modified-date"));
                                courseItem.mistakesCount = GetAttribute(element, "mistake-count");
                                courseItem.checksCount = GetAttribute(element, "checks-count");
                                courseItem.errorsCount = GetAttribute(element, "errors-count");
                                courseItem.score = GetAttribute(element, "score");

                                int m_score = 0;
                                try
                                {
                                    m_score = (int)Math.Round(double.Parse(courseItem.score, CultureInfo.InvariantCulture) * 100, 9);
                                }
                                catch
                                {

                                }
                                courseItem.score = m_score.ToString();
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
        /// Downloads a lesson's server score into the JSON score file, reloads the item's fields
        /// from disk, and sets refresh even on failure.
        /// </summary>
        public static async Task DownloadLessonResults(ItemInfo courseItem)
        {

            try
            {

                string url = App.currentServerApi + "v2/my_content/collections/resource/" + courseItem.id + "/score/sync";
                string filename = ItemInfo.GetLessonScoreFileName(courseItem.id, true);

                int read = await Downloader.DownloadWithProgress(url, filename);

                await LoadLessonResults(courseItem);

            }
            catch
            {

            }
            courseItem.refresh = true;
        }

        /// <summary>
        /// Reads a timestamp by fixed character positions: year 0–3, month 5–6, day 8–9, hour
        /// 11–12, minute 14–15, second 17–18. The separator characters are never checked. Strings
        /// of 10 to 18 characters give midnight of that day, and anything after position 18 is
        /// ignored.
        /// </summary>
        public static DateTime ParseDate(string str)
        {
            DateTime dt = new DateTime();
            try
            {
                int h = 0, m = 0, s = 0;

                // Any parse failure, or an invalid date such as month 13, leaves dt at the default
                // DateTime (year 1, 00:00:00).
                if (str.Length >= 19)
                {
                    int year = int.Parse(str.Substring(0, 4));
                    int month = int.Parse(str.Substring(5, 2));
                    int day = int.Parse(str.Substring(8, 2));

                    h = int.Parse(str.Substring(11, 2));
                    m = int.Parse(str.Substring(14, 2));
                    s = int.Parse(str.Substring(17, 2));

                    dt = new DateTime(year, month, day, h, m, s);
                }
                else
                {
                    // Strings shorter than 10 characters keep the default value.
                    if (str.Length >= 10)
                    {
                        int year = int.Parse(str.Substring(0, 4));
                        int month = int.Parse(str.Substring(5, 2));
                        int day = int.Parse(str.Substring(8, 2));
                        dt = new DateTime(year, month, day, h, m, s);
                    }
                }
            }
            catch
            {

            }
            // The returned DateTime has no time zone attached (unspecified kind).
            return dt;
        }

        /// <summary>
        /// Reads a day-first date of exactly 10 characters: day at 0–1, month at 3–4, year at 6–9.
        /// Any other length, or a failed parse, returns DateTime.MaxValue, which callers treat as
        /// never expiring.
        /// </summary>
        public static DateTime ParseValidToDate(string str)
        {
            DateTime dt = DateTime.MaxValue;
            try
            {
                // The characters at positions 2 and 5 are skipped and never checked.
                if (str.Length == 10)
                {
                    int year = int.Parse(str.Substring(6, 4));
                    int month = int.Parse(str.Substring(3, 2));
                    int day = int.Parse(str.Substring(0, 2));
                    dt = new DateTime(year, month, day);
                }
            }
            catch
            {

            }
            return dt;
        }

        /// <summary>
        /// Makes an item's remote icon point to a local copy. Only icon strings containing "https:"
        /// or "http:" anywhere are handled, and all others are left alone. If the download fails,
        /// the remote URL stays in place.
        /// </summary>
        public static async Task LoadItemIcon(ItemInfo courseItem, bool download)
        {
            try
            {
                if (courseItem.icon != null && courseItem.icon.Length > 0 && (courseItem.icon.IndexOf("https:") >= 0 || courseItem.icon.IndexOf("http:") >= 0))
                {
                    string iconFile = ItemInfo.FormatIconFileName(courseItem.icon);
                    // With download false the icon is switched to the local name without checking
                    // that the file exists. With download true it is switched only when the file
                    // is already on disk.
                    if (!download || FileExists(iconFile))
                    {
                        courseItem.icon = iconFile;
                    }
                    else
                    {
                        // The icon changes only when the download reports a positive byte count.
                        if (await Downloader.DownloadWithProgress(courseItem.icon, iconFile, null, -1, false) > 0)
                        {
                            courseItem.icon = iconFile;
                        }

                    }
                }


            }
            catch
            {

            }

        }

        /// <summary>
        /// Checks for a file under the app data folder. Any path error counts as not found.
        /// </summary>
        public static bool FileExists(string fileName)
        {
            // In test mode every file is reported missing, so callers skip their cached-file
            // paths.
            if (App.testOnly) return false;
            try
            {
                return File.Exists(Path.GetFullPath(Path.Combine(App.appDataFolder, fileName)));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes value into expired on the item and on every descendant. Items marked "1" that
        /// have a URL also lose their installed lesson folder.
        /// </summary>
        public static async Task SetExpiredItemFun(ItemInfo item, string value)
        {
            // Set before the try, so this item's flag is written even if something below throws.
            // An exception does stop the walk over the remaining children of this item.
            item.expired = value;
            try
            {

                // Only the exact string "1" triggers deletion. Any other value just overwrites the
                // flag.
                if (item.expired == "1" && item.url.Length > 0)
                {
                    await DeleteLesson(item);

                }
                for (int i = 0; i < item.m_childItems.Count; i++)
                {
                    await SetExpiredItemFun(item.m_childItems[i], value);

                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Fetches one item's icon, server state and score files, then lets LessonState parse them.
        /// isDownloaded is set in the finally, even on failure, so the item is not fetched again
        /// until someone resets that flag. InstallLessonWithProgress and LoadCoursesWithProgress do
        /// reset it.
        /// </summary>
        public static async Task DownloadItemResources(ItemInfo courseItem, bool waitForMaxThreads = false)
        {
            // This return sits before the try, so the finally does not run and the thread counter
            // is untouched.
            if (courseItem.isDownloaded) return;
            try
            {
                waitCount++;
                if (waitForMaxThreads)
                {
                    // Polls every 300 ms while more than maxDownloadThread downloads are running.
                    while (downloadThreadNo > maxDownloadThread)
                    {
                        await Task.Delay(300);
                    }
                }
                waitCount--;
                downloadThreadNo++;
                await LoadItemIcon(courseItem, true);
                // Server state is fetched only for installed items. Score files are fetched below
                // for every ebook or lesson.
                if (courseItem.indexUrl.Length > 0)
                {
                    if (courseItem.type == ItemType.ebook)
                    {
                        await DownloadEBookState(courseItem);
                    }
                    else
                    {
                        await DownloadLessonState(courseItem);
                    }
                }
                // Files, links and other types get only the icon and the final parse step.
                if (courseItem.type == ItemType.ebook)
                {
                    await DownloadEBookResults(courseItem);
                }
                else
                {
                    if (courseItem.type == ItemType.lesson)
                    {
                        await DownloadLessonResults(courseItem);
                    }
                }
                // Runs only after all the downloads above have been awaited, so it sees the new
                // files.
                LessonState state = new LessonState();
                await state.ParseLessonResultsAndStates(courseItem, true);

                // The finally still runs after this return and lowers the counter.
                return;
            }

            catch
            {

            }

            finally
            {
                // Lowered exactly once for each call that entered the try.
                downloadThreadNo--;
                courseItem.isDownloaded = true;
            }
            // Reached only after the catch has run. The finally above has already set the same
            // flag.
            courseItem.isDownloaded = true;

        }


        /// <summary>
        /// Returns the parsed value as a JsonArray, or null if it is valid JSON of another kind.
        /// Invalid JSON throws to the caller.
        /// </summary>
        public static JsonArray JsonParseArray(string data)
        {
            JsonValue val = JsonValue.Parse(data);
            if (val.JsonType == JsonType.Array) return val as JsonArray;
            return null;
        }

        /// <summary>
        /// Returns the named array, or null when the key is missing, the value is not an array, or
        /// anything throws. Callers that iterate the result without a null check hit an exception
        /// when the array is absent.
        /// </summary>
        public static JsonArray GetJSONArray(JsonValue val, string name)
        {
            JsonArray arr = null;
            try
            {
                if (val.ContainsKey(name))
                {
                    JsonValue test = val[name];
                    if (test != null && test.JsonType == JsonType.Array)
                    {
                        arr = val[name] as JsonArray;
                    }

                }
            }

            catch
            {

            }
            return arr;
        }



        /// <summary>
        /// Returns the named value as a JsonObject, or null.
        /// </summary>
        public static JsonObject GetNamedObject(JsonValue val, string name)
        {
            JsonObject p = null;
            try
            {
                if (val.ContainsKey(name))
                {
                    // The explicit cast throws for a non-object value, and the catch turns that
                    // into null.
                    JsonObject tmp = (JsonObject)val[name];
                    if (tmp != null && tmp.JsonType == JsonType.Object)
                    {
                        p = tmp;
                    }

                }
            }

            catch
            {

            }
            return p;
        }

        /// <summary>
        /// Returns a member as text, or an empty string when val is null, the key is missing, or
        /// the indexer returns null. Strings come back as their raw text without quotes. Other
        /// kinds come back as their JSON text.
        /// </summary>
        public static string GetJSONValue(JsonValue val, string name, bool normalize = false)
        {
            string str = "";
            if (val != null && val.ContainsKey(name))
            {
                try
                {
                    JsonValue tmp = val[name];
                    if (tmp != null)
                    {
                        // Only string values take this branch. Numbers and booleans are converted
                        // with ToString below.
                        if (tmp.JsonType == JsonType.String)
                        {
                            str = (string)tmp;
                        }
                        else
                        {
                            // Numbers and booleans come back as their JSON text, such as "12" or
                            // "true".
                            str = tmp.ToString();
                            if (str == null) str = "";
                            // With normalize, a number containing a dot after its first character
                            // is reparsed and printed with no decimals. For example "12.0" becomes
                            // "12". This keeps ids from floating-point JSON usable as plain
                            // integer strings.
                            if (normalize && str.IndexOf('.') > 0) str = double.Parse(str, CultureInfo.InvariantCulture).ToString("F0");

                        }
                    }
                }
                catch
                {

                }
            }
            return str;
        }

        /// <summary>
        /// Returns true only for a real JSON boolean true. The strings "true" and "1" and the
        /// number 1 all give false.
        /// </summary>
        public static bool GetJSONBool(JsonValue val, string name)
        {
            bool res = false;
            try
            {
                if (val != null && val.ContainsKey(name))
                {
                    JsonValue tmp = val[name];
                    // Anything other than a boolean leaves the result false.
                    if (tmp != null && tmp.JsonType == JsonType.Boolean)
                    {
                        res = (bool)val[name];
                    }
                }
            }

            catch
            {

            }
            return res;
        }
        /// <summary>
        /// Asks the server whether the item's course is being updated. Assignments are checked with
        /// coursId and other items with their parent's id. In test mode, with no response, or when
        /// the reply does not parse, the answer is false.
        /// </summary>
        private async Task<bool> IsLessonInUpdate(ItemInfo item)
        {
            bool inupdate = false;
            JWTResponse response = null;
            // The success flag of the response is not consulted. An error body that fails to
            // parse, or has no such key, yields false.
            if (!App.testOnly) response = await JWT.GetData("course/" + (item.type == ItemType.assignment ? item.coursId : item.parent.id) + "/status");  //podstawowe info o kursie
            if (response != null)
            {
                try
                {
                    JsonValue json = JsonValue.Parse(response.data);
                    inupdate = Courses.GetJSONBool(json, "is_update_in_progress");

                }
                catch
                {

                }
            }
            return inupdate;

        }

        /// <summary>
        /// Number of LoadCourseItem calls that have started but not yet finished. Waiting callers
        /// poll while it is above 4, so up to five run at once. LoadCoursesWithProgress sets it
        /// back to 0 on reload.
        /// </summary>
        private static int downloadCourseItemThreads = 0;
        /// <summary>
        /// Loads one collection's details: chapters, resources and icon. The data comes from the
        /// server when possible and from the cached file when no response is available. Chapters
        /// are arranged into a tree, each resource is attached to its chapter, and
        /// DownloadItemResources is started for lessons and ebooks. With syncMode the method waits
        /// until those downloads report done. The finally always sets isDownloaded, so waiting
        /// loops end even when the collection fails or has expired.
        /// </summary>
        public static async Task LoadCourseItem(ItemInfo litem, bool waitForMaxThreads = false, bool syncMode = false)
        {

            // Skips collections that are loading now or have already loaded successfully. A failed
            // load leaves downloadSuccess false, so it can be tried again.
            if (litem.downloadInProgress || litem.downloadSuccess) return;
            // Polls every 300 ms while more than four collection loads are running.
            if (waitForMaxThreads)
            {
                while (downloadCourseItemThreads > 4)
                {
                    await Task.Delay(300);
                }
            }
            downloadCourseItemThreads++;
            litem.downloadInProgress = true;
            try
            {

                string fileItem = ItemInfo.GetCurriculumItemFileName(litem.id);
                string data = null;
                JWTResponse response = null;
                // In test mode no request is made, so response stays null and the cached file is
                // used.
                if (!App.testOnly) response = await JWT.GetData("my_content/collections/" + litem.id + "/version?valid_to=true");
                // A null response falls back to the file saved by an earlier successful fetch. A
                // non-null response that failed leaves data null, and nothing is parsed.
                if (response == null) //nie ma polaczenia wczytaj plik
                {
                    try
                    {
                        using (FileStream str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, fileItem))))
                        {
                            using (StreamReader sr = new StreamReader(str))
                            {
                                data = sr.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                        ;//nie ma nic do zrobienia
                    }

                }
                else
                {
                    // A successful reply overwrites the cached file before parsing. A write
                    // failure is ignored and parsing continues from memory.
                    if (response.isSuccess)
                    {

                        try
                        {

                            using (FileStream sessionFile = File.Open(Path.GetFullPath(Path.Combine(App.appDataFolder, fileItem)), FileMode.Create, FileAccess.Write))
                            {
                                using (StreamWriter sr = new StreamWriter(sessionFile)) //nowy dokument json
                                {
                                    sr.Write(response.data);
                                }
                            }

                        }
                        catch
                        {
                            ;//nie ma nic do zrobienia
                        }
                        // The parse below uses the in-memory reply, not the file just written.
                        data = response.data;
                    }
                }
                // With no data (failed reply, or no cache when offline) the counter is lowered in
                // the else at the end and no children are added.
                if (data != null)
                {
                    try
                    {
                        JsonValue json = JsonValue.Parse(data);
                        try
                        {
                            // valid_to is read day-first by ParseValidToDate. An empty value means
                            // no limit.
                            string date = GetJSONValue(json, "valid_to");
                            if (date != null && date.Length > 0)
                            {
                                DateTime dt = Courses.ParseValidToDate(date);
                                // An expired collection returns before anything is added.
                                // downloadSuccess stays false, and the finally still marks
                                // isDownloaded.
                                if (dt < DateTime.Now)
                                {
                                    downloadCourseItemThreads--;
                                    return;
                                }
                                else
                                {
                                    litem.validity = dt;
                                }
                            }

                        }
                        catch
                        {

                        }

                        // A missing or non-object owner throws here, and the catch leaves owner
                        // unchanged.
                        try
                        {

                            JsonValue owner = json["owner"];
                            litem.owner = GetJSONValue(owner, "name");
                        }
                        catch { }
                        // The remaining fields are copied as text. Missing keys give empty strings
                        // through GetJSONValue.
                        litem.externalURL = GetJSONValue(json, "external_url");
                        string m_icon = GetJSONValue(json, "icon_url");
                        if (m_icon != "null") litem.icon = App.currentServerAddress + m_icon;
                        // SVG icons are replaced by the packaged default. Other icons go to
                        // LoadItemIcon without waiting, so litem.icon changes to the local file
                        // name once that call reaches its switch.
                        if (litem.icon.ToLower().IndexOf(".svg") > 0) litem.icon = "pack://application:,,,/Assets/default_course_icon.png"; else LoadItemIcon(litem, true);


                        litem.score = GetJSONValue(json, "score");
                        litem.description = GetJSONValue(json, "description");
                        litem.original_id = GetJSONValue(json, "original_id", true);



                        // All chapters are first added flat under the collection, with parent_id
                        // kept in coursId for the moment. The loop below then moves each one under
                        // its parent.
                        JsonArray ar = GetJSONArray(json, "chapters");

                        foreach (JsonValue val in ar)
                        {
                            ItemInfo chapter = new ItemInfo();
                            chapter.type = ItemType.chapter;
                            chapter.id = GetJSONValue(val, "id", true);
                            chapter.title = GetJSONValue(val, "title");
                            chapter.coursId = GetJSONValue(val, "parent_id", true);
                            chapter.parent = litem;

                            litem.m_childItems.Add(chapter);

                        }

                        // A chapter with a parent_id is moved under that chapter if it is found. A
                        // chapter without one becomes a root chapter. For example [A (no parent),
                        // B (parent A)] ends as A, a root chapter, containing B.
                        for (int tt = 0; tt < litem.m_childItems.Count; tt++)
                        {
                            ItemInfo item = litem.m_childItems[tt];

                            if (item.coursId != null && item.coursId != "")
                            {
                                // The parent is searched for in the collection's tree as it stands
                                // at this point in the loop.
                                ItemInfo parChap = litem.GetItemByID(item.coursId);
                                if (parChap != null)
                                {

                                    item.parent = parChap;
                                    parChap.m_childItems.Add(item);
                                    // Removing the current entry shifts the list left, so tt is
                                    // stepped back to look at the next chapter, which now sits at
                                    // the same index.
                                    litem.m_childItems.Remove(item);
                                    tt--;
                                }
                                // coursId is cleared whether or not the parent was found. A
                                // chapter whose parent is missing stays at the top level without
                                // the rootChapter flag.
                                item.coursId = "";
                            }
                            else
                            {
                                // rootChapter makes BuildCSView draw the chapter larger and with a
                                // lighter background.
                                item.rootChapter = true;
                            }
                        }
                        // A collection without chapters gets one placeholder chapter named after
                        // it. The resource loop can then always fall back to m_childItems[0].
                        if (litem.m_childItems.Count == 0)
                        {
                            ItemInfo chapter = new ItemInfo();
                            chapter.type = ItemType.chapter;
                            chapter.id = "ID" + (globalIdCounter++).ToString();
                            chapter.title = litem.title;
                            chapter.parent = litem;
                            litem.m_childItems.Add(chapter);
                        }

                        // Collects every resource of this collection. syncMode checks this list
                        // for completion.
                        Collection<ItemInfo> downloadItems = new Collection<ItemInfo>();
                        ar = GetJSONArray(json, "resources");

                        // Each resource becomes an ItemInfo. Its url, icon, title and size may be
                        // overridden from payload_text, depending on resource_type.
                        foreach (JsonValue val in ar)
                        {
                            string parent_chapter = GetJSONValue(val, "parent_chapter", true);

                            ItemInfo res = new ItemInfo();

                            m_icon = GetJSONValue(val, "icon_url");
                            // Unlike the collection icon, the whole resource icon URL is
                            // lowercased before the SVG check.
                            if (m_icon != "null") res.icon = App.currentServerAddress + m_icon.ToLower();
                            if (res.icon.IndexOf(".svg") > 0) res.icon = "pack://application:,,,/Assets/default_course_icon.png";

                            res.title = GetJSONValue(val, "title");
                            res.description = GetJSONValue(val, "description");
                            res.lessonId = GetJSONValue(val, "lessonID", true);
                            res.parent = litem;

                            // The resource_type text drives both the payload handling and the type
                            // mapping below.
                            res.resourceType = GetJSONValue(val, "resource_type");

                            res.id = GetJSONValue(val, "id", true);

                            res.resourceID = GetJSONValue(val, "resource_id", true);
                            res.size = "0";

                            // A missing or non-numeric version leaves lessonVersion at its
                            // previous value.
                            string lessonVersion = GetJSONValue(val, "version");
                            try
                            {
                                res.lessonVersion = int.Parse(lessonVersion);


                            }
                            catch
                            {

                            }

                            // Default download URL built from resource_url. The payload switch
                            // below may replace it.
                            res.url = App.currentServerApi + "v2/lesson/file/serve/" + GetJSONValue(val, "resource_url", true);
                            {
                                try
                                {
                                    // payload_text holds JSON inside a string and is parsed
                                    // separately. If it is empty or fails to parse, the defaults
                                    // set above stay.
                                    string payload_str = GetJSONValue(val, "payload_text");
                                    if (payload_str.Length > 0)
                                    {
                                        JsonValue payload_arr = JsonValue.Parse(payload_str);
                                        switch (res.resourceType)
                                        {
                                            // Links keep the raw resource_url without the server
                                            // prefix, and take their icon from the payload.
                                            case "url_link":
                                                res.icon = App.currentServerAddress + GetJSONValue(payload_arr, "icon");
                                                res.url = GetJSONValue(val, "resource_url");
                                                break;
                                            // Files are downloaded from the server address plus
                                            // resource_url. Their title and size come from the
                                            // payload, and the title's extension later names the
                                            // local file.
                                            case "file":
                                                res.url = App.currentServerAddress + GetJSONValue(val, "resource_url");
                                                res.icon = App.currentServerAddress + GetJSONValue(payload_arr, "icon");
                                                res.title = GetJSONValue(payload_arr, "name");
                                                res.size = GetJSONValue(payload_arr, "size");
                                                break;
                                            // These lessons take their icon, package URL and size
                                            // directly from the payload.
                                            case "minstructor_lesson":
                                                res.icon = GetJSONValue(payload_arr, "icon_href");
                                                res.url = GetJSONValue(payload_arr, "package_url");
                                                res.size = GetJSONValue(payload_arr, "package_size");
                                                break;
                                            // Every other type is served by package_id through the
                                            // API.
                                            default:
                                                res.url = App.currentServerApi + "v2/lesson/file/serve/" + GetJSONValue(payload_arr, "package_id", true);
                                                res.size = GetJSONValue(payload_arr, "package_size");
                                                break;


                                        }

                                    }
                                }
                                catch (Exception ex)
                                {

                                }
                            }

                            // Maps resource_type to an item type. An unlisted type leaves the
                            // ItemInfo's default type.
                            switch (res.resourceType)
                            {
                                case "file":
                                    res.type = ItemType.file;
                                    // A file counts as installed when "<id><extension of title>"
                                    // exists in app data. InstallLessonWithProgress downloads
                                    // files to that same name.
                                    string tmpPath = res.id + Path.GetExtension(res.title);
                                    if (Courses.FileExists(tmpPath))
                                    {
                                        res.indexUrl = tmpPath;
                                    }
                                    break;
                                case "mauthor_ebook":
                                    res.type = ItemType.ebook;
                                    break;
                                case "mauthor_lesson":
                                    res.type = ItemType.lesson;
                                    break;
                                case "url_link":
                                    res.type = ItemType.link;
                                    break;
                                case "minstructor_lesson":
                                    res.type = ItemType.lesson;
                                    break;
                            }
                            // Only lessons and ebooks have lesson folders, version checks and
                            // resource downloads.
                            if (res.type == ItemType.ebook || res.type == ItemType.lesson)
                            {
                                // A folder named from the resource's id is renamed to the folder
                                // named from its resourceID. Its version file is deleted first, so
                                // after the rename the version check below finds no file and does
                                // not flag a new version.
                                string lessonFolder = ItemInfo.GetLessonFolder(res.id);
                                if (ZipHelper.FolderExists(App.appDataFolder, lessonFolder))
                                {
                                    //app przed wydaniem 3.0-8798 nie zapisywał lesson_ 
                                    string path = Path.GetFullPath(Path.Combine(App.appDataFolder, lessonFolder + "\\" + Courses.lastUrlFileName));
                                    File.Delete(path);
                                    ZipHelper.RenameFolder(lessonFolder, ItemInfo.GetLessonFolder(res.resourceID), App.appDataFolder);
                                }
                                // From here on the folder named from resourceID is the installed
                                // location.
                                lessonFolder = ItemInfo.GetLessonFolder(res.resourceID);
                                if (ZipHelper.FolderExists(App.appDataFolder, lessonFolder))
                                {
                                    // A non-empty indexUrl is what the views treat as installed.
                                    res.indexUrl = "/index.html?id=" + lessonFolder;

                                    try
                                    {
                                        string lastLessonVersion = "";
                                        string path = Path.GetFullPath(Path.Combine(App.appDataFolder, lessonFolder + "\\" + Courses.lastUrlFileName));
                                        XmlSerializer xs = new XmlSerializer(typeof(string));
                                        using (StreamReader rd = new StreamReader(path))
                                        {

                                            lastLessonVersion = xs.Deserialize(rd) as string;
                                            // Starts at int.MaxValue, so an unreadable or
                                            // non-numeric stored version never flags an update.
                                            // For example a stored "3" against a server version of
                                            // 4 sets isNewLessonVersion, while a stored "4" does
                                            // not.
                                            int m_lastLessonVersion = int.MaxValue;
                                            try
                                            {

                                                m_lastLessonVersion = int.Parse(lastLessonVersion);

                                            }

                                            catch
                                            {

                                            }
                                            // Only a stored version strictly lower than the
                                            // server's flags a new version.
                                            if (m_lastLessonVersion < res.lessonVersion) res.isNewLessonVersion = true;
                                        }
                                    }
                                    catch
                                    {

                                    }

                                }
                                // Started without waiting, using the shared thread limit when
                                // requested. Its isDownloaded flag is what the syncMode loop below
                                // polls.
                                DownloadItemResources(res, waitForMaxThreads);
                            }

                            // The resource goes under its parent chapter if that is found,
                            // otherwise under the first top-level chapter, which the placeholder
                            // logic guarantees exists.
                            ItemInfo parChap = litem.GetItemByID(parent_chapter);
                            if (parChap != null) parChap.m_childItems.Add(res); else litem.m_childItems[0].m_childItems.Add(res);

                            downloadItems.Add(res);

                        }

                        // Set before the syncMode wait, so a later call with the same item returns
                        // at once through the entry guard.
                        litem.downloadSuccess = true;
                        // Polls every 500 ms until every collected resource reports isDownloaded.
                        if (syncMode)
                        {
                            while (true)
                            {
                                bool allReady = true;
                                foreach (ItemInfo item in downloadItems)
                                {
                                    if (!item.isDownloaded)
                                    {
                                        allReady = false;
                                        break;

                                    }
                                }
                                if (allReady)
                                {
                                    break;
                                }

                                await Task.Delay(500);
                            }
                        }

                        // The counter is lowered on the expired return, here after parsing, in the
                        // parse catch, in the no-data else, and in the outer catch.
                        downloadCourseItemThreads--;


                    }
                    catch (Exception ex)
                    {
                        downloadCourseItemThreads--;
                    }

                }
                else downloadCourseItemThreads--;

                // The finally sets the same flag and also clears downloadInProgress.
                litem.isDownloaded = true;
            }

            catch
            {

                downloadCourseItemThreads--;
            }

            finally { litem.isDownloaded = true; litem.downloadInProgress = false; }

        }

        /// <summary>
        /// Adds a course under root unless its valid_to list contains a past date, and returns it
        /// (or null when skipped). A missing or empty list leaves vTo at MaxValue, so the course is
        /// added.
        /// </summary>
        public ItemInfo ParseCourseItem(ItemInfo root, JsonValue val)
        {
            DateTime vTo = DateTime.MaxValue;
            try
            {
                // Dates are read day-first. The loop stops at the first past date, so any past
                // entry excludes the course even if later entries lie in the future.
                JsonArray arVTo = GetJSONArray(val, "valid_to");
                if (arVTo != null)
                {

                    foreach (JsonValue val1 in arVTo)
                    {

                        // A non-string entry throws at this cast, and the catch keeps vTo as set
                        // by earlier entries.
                        string str = (string)val1;
                        if (str.Length > 0)
                        {
                            vTo = Courses.ParseValidToDate(str);
                            if (vTo < DateTime.Now)
                            {
                                break;

                            }
                        }
                    }

                }
            }
            catch
            {

            }
            // When several dates lie in the future, the last non-empty one is the one compared
            // here.
            if (vTo > DateTime.Now)
            {
                ItemInfo sItem = new ItemInfo();
                sItem.type = ItemType.course;
                sItem.parent = root;

                sItem.title = GetJSONValue(val, "title");
                sItem.url = GetJSONValue(val, "url");
                // normalize turns a floating-point id such as "12.0" into "12".
                sItem.id = GetJSONValue(val, "id", true);
                sItem.description = GetJSONValue(val, "description");
                sItem.icon = App.currentServerAddress + GetJSONValue(val, "icon_url");

                sItem.isDownloaded = false;

                root.m_childItems.Add(sItem);
                return sItem;
            }
            return null;
        }

        /// <summary>
        /// Downloads the sections list, keeps an encoded copy on disk, rebuilds the tree, and
        /// starts loading every course. It makes up to six download attempts and returns a log
        /// string of byte counts and error notes. With waitForEnd it returns only after every
        /// course has finished loading, successfully or not.
        /// </summary>
        public async Task<string> LoadCoursesWithProgress(DownloadProcess progress, bool waitForEnd = false)
        {
            string mcurriculumPath = ItemInfo.GetCurriculumFileName(true);
            string url = App.currentServerApi + "v2/my_content/collections/sections";
            string logText = ",LoadCourses:";
            // A zero byte count tries again. A parse failure in the last catch also moves on to
            // the next attempt.
            for (int tt = 0; tt < 6; tt++)
            {
                int totalBytesRead = await Downloader.DownloadWithProgress(url, mcurriculumPath, progress);
                logText += totalBytesRead.ToString() + ",";
                // A positive count means fresh plain JSON is on disk. A negative count falls back
                // to the encoded copy saved by an earlier successful run.
                if (totalBytesRead > 0 || totalBytesRead < 0)
                {

                    try
                    {
                        // Key position shared by the encode and decode loops. It starts at 0 on
                        // every attempt, and only one of the two loops runs per attempt, so
                        // decoding lines up with how the file was encoded.
                        int encodeStrIdx = 0;
                        string data = "";
                        String originalData = "";
                        try
                        {
                            using (FileStream str = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, mcurriculumPath))))
                            {
                                using (StreamReader sr = new StreamReader(str))
                                {
                                    data = sr.ReadToEnd();
                                    originalData = data;
                                }
                            }
                            // The fresh plain JSON is kept in data for parsing, while the file on
                            // disk is overwritten with its encoded form.
                            if (totalBytesRead > 0)
                            {
                                //nowy plik JSON zakodowany - zewnetrzny
                                using (FileStream sessionFile = File.Open(Path.GetFullPath(Path.Combine(App.appDataFolder, mcurriculumPath)), FileMode.Create, FileAccess.Write))
                                {
                                    using (BinaryWriter writer = new BinaryWriter(sessionFile))
                                    {
                                        // Each UTF-8 byte gets the code of the key character at
                                        // the current position added to it, and the position wraps
                                        // to 0 at the key's end. The byte cast wraps modulo 256: a
                                        // byte of 250 with a key code of 10 stores 4.
                                        byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(data);
                                        for (int idx = 0; idx < utf8Bytes.Length; idx++)
                                        {
                                            utf8Bytes[idx] = (byte)(utf8Bytes[idx] + "asfasdgffXrs34503t5g389hf49gq329 dgWDBMPAZgfwe7gf qgf87gzjv udygfqgfe9wg 97g347gt 34gt985g"[encodeStrIdx]);
                                            encodeStrIdx++;
                                            if (encodeStrIdx >= "asfasdgffXrs34503t5g389hf49gq329 dgWDBMPAZgfwe7gf qgf87gzjv udygfqgfe9wg 97g347gt 34gt985g".Length) encodeStrIdx = 0;
                                        }
                                        writer.Write(utf8Bytes);
                                        writer.Close();
                                        writer.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                // Clearing data sends control to the decode branch below, which
                                // reads the encoded copy.
                                data = "";//odczyta ze starego
                            }
                        }
                        catch(Exception ex)
                        {
                            data = "";
                        }
                        // Runs when no fresh data is in memory. It reverses the encoding by
                        // subtracting the same key codes in the same order: the stored 4 minus 10
                        // wraps back to 250.
                        if (data.Length == 0)
                        {
                            try
                            {
                                using (FileStream sessionFile = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, mcurriculumPath))))
                                {
                                    using (BinaryReader reader = new BinaryReader(sessionFile))
                                    {
                                        // The whole file is read into memory at once.
                                        byte[] utf8Bytes = reader.ReadBytes((int)sessionFile.Length);

                                        reader.Dispose();

                                        try
                                        {
                                            for (int idx = 0; idx < utf8Bytes.Length; idx++)
                                            {
                                                utf8Bytes[idx] = (byte)(utf8Bytes[idx] - "asfasdgffXrs34503t5g389hf49gq329 dgWDBMPAZgfwe7gf qgf87gzjv udygfqgfe9wg 97g347gt 34gt985g"[encodeStrIdx]);
                                                encodeStrIdx++;
                                                if (encodeStrIdx >= "asfasdgffXrs34503t5g389hf49gq329 dgWDBMPAZgfwe7gf qgf87gzjv udygfqgfe9wg 97g347gt 34gt985g".Length) encodeStrIdx = 0;
                                            }
                                        }
                                        catch { }
                                        // The decoded bytes are read back as UTF-8 text for the
                                        // JSON parser.
                                        data = System.Text.Encoding.UTF8.GetString(utf8Bytes);

                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                logText += ",#2:" + ex.Message;

                            }

                        }

                        // The sections JSON must be an array. Any other kind gives null through
                        // the as cast and ends in the #3 catch.
                        JsonArray ar;
                        try
                        {
                            ar = JsonValue.Parse(data) as JsonArray;
                        }
                        catch(Exception ex)
                        {
                            logText += ",#33:" + ex.Message + ", data: " + data.Substring(0,20) + ", originalData: "+ originalData.Substring(0,20);
                            return logText;
                        }

                        // Both download counters start clean for the new tree.
                        downloadCourseItemThreads = downloadThreadNo = 0;

                        // The old tree is dropped and a new hidden node is created. Static lookups
                        // now search only the new tree.
                        m_courses.m_childItems.Clear();
                        m_courses.m_childItems = null;

                        m_courses = null;
                        m_courses = new ItemInfo();

                        // A single root item, titled with the localized "MyResourcesTitle", holds
                        // every course.
                        ItemInfo root = new ItemInfo();
                        root.title = Local.LK("MyResourcesTitle");
                        root.type = ItemType.root;
                        root.parent = m_courses;
                        m_courses.m_childItems.Add(root);


                        // Sections are rebuilt only after the new sections array has parsed
                        // successfully.
                        sections.Clear();
                        // Entries with a collections array become sections, and their courses go
                        // both into the section and under root. Entries without one are courses
                        // themselves and go under root only. Courses skipped for expiry appear in
                        // neither place.
                        foreach (JsonValue val in ar)
                        {
                            JsonArray collections = GetJSONArray(val, "collections");
                            if (collections != null)
                            {
                                SectionInfo sect = new SectionInfo();
                                sect.title = GetJSONValue(val, "title");
                                sect.id = GetJSONValue(val, "id", true);

                                foreach (JsonValue collection in collections)
                                {
                                    ItemInfo ii = ParseCourseItem(root, collection);
                                    if (ii != null) sect.items.Add(ii);
                                }
                                sections.Add(sect);
                            }
                            else
                            {
                                ParseCourseItem(root, val);
                            }

                        }
                        // Progress restarts at 0 before the courses begin loading.
                        if (progress != null) progress.SetProgress(0);

                        int step = 0;
                        // Each course has isDownloaded cleared so the waitForEnd loop can watch
                        // it.
                        foreach (ItemInfo item in root.m_childItems)
                        {
                            item.isDownloaded = false;
                            // Started without waiting, using the thread limit and syncMode, so
                            // each course load waits for its own resources while the loop
                            // continues.
                            LoadCourseItem(item, true, true);
                            if (progress != null)
                            {
                                // Progress is 100 divided by the course count, times the step.
                                // With 4 courses it shows 0, 25, 50 and 75 and does not reach 100
                                // in this loop. The 3 ms delay lets the screen repaint.
                                int progvalue = (int)(100.0 / root.m_childItems.Count * step);
                                progress.SetProgress(progvalue);
                                await Task.Delay(3);
                            }
                            step++;
                        }

                        // Polls every 500 ms. The flags always end up set because LoadCourseItem's
                        // finally sets them even for expired or failed courses.
                        if (waitForEnd)
                        {
                            while (true)
                            {
                                bool allReady = true;
                                foreach (ItemInfo item in root.m_childItems)
                                {
                                    if (!item.isDownloaded)
                                    {
                                        allReady = false;
                                        break;

                                    }
                                }
                                if (allReady)
                                {
                                    break;
                                }

                                await Task.Delay(500);
                            }
                        }

                        // A successful parse returns here. The retry loop ends only on failure.
                        return logText;

                    }
                    catch (Exception ex)
                    {
                        logText += ",#3:" + ex.Message;
                    }
                }
            }
            // Reached after six attempts without a successful parse.
            return logText;
        }

        /// <summary>
        /// Downloads and installs one lesson, ebook, assignment or file, with up to six attempts. A
        /// file is opened with the default program and the method stops there. A package is
        /// unzipped into the item's lesson folder, linked items get the new indexUrl, and the
        /// installed version is written to disk. installInProgress and installError report the
        /// outcome to the UI.
        /// </summary>
        public async Task InstallLessonWithProgress(ItemInfo m_course, DownloadProcess installhandler)
        {
            // Packages are saved as "<id>.zip". Files keep the extension of their title, matching
            // the name LoadCourseItem checks.
            string ext = ".zip";
            if (m_course.resourceType == "file") ext = Path.GetExtension(m_course.title);
            string tmpPath = m_course.id + ext;


            string installErrorlog = "";
            // Cleared at the end of every path that reaches the end of the method or one of the
            // returns below.
            m_course.installInProgress = true;
            m_course.installError = false;
            for (int tt = 0; tt < 6; tt++)
            {

                if (installhandler != null) installhandler.SetMessage(Local.LK("AssignmentsDownloadMessage"));
                // size must be numeric. int.Parse throws for anything else.
                int totalBytesRead = await Downloader.DownloadWithProgress(m_course.url, tmpPath, installhandler, int.Parse(m_course.size));

                // A positive count means the download succeeded. Anything else goes to the failure
                // branch at the end of this loop.
                if (totalBytesRead > 0)
                {
                    // Files need no unpacking. They are marked installed through indexUrl and
                    // opened at once.
                    if (m_course.resourceType == "file")
                    {
                        m_course.indexUrl = tmpPath;
                        if (installhandler != null)
                        {
                            installhandler.SetProgress(0);
                            installhandler.OnInstallEnd(totalBytesRead);
                            installhandler.SetMessage("");
                        }
                        Helpers.OpenWithDefaultProgram(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));
                        m_course.installInProgress = false;
                        return;
                    }

                    try
                    {

                        // Removing the old folder first means the unpacked folder holds only the
                        // new package's files. DeleteLesson also clears indexUrl until it is set
                        // again below.
                        await DeleteLesson(m_course);
                        // Assignments use their lessonId folder and other items their resourceID
                        // folder, the same choice DeleteLesson makes.
                        string lessFolder = ItemInfo.GetLessonFolder(m_course.type == ItemType.assignment ? m_course.lessonId : m_course.resourceID);

                        string unzipFolder = Path.GetFullPath(Path.Combine(App.appDataFolder, lessFolder));
                        Directory.CreateDirectory(unzipFolder);
                        if (installhandler != null) installhandler.SetMessage(Local.LK("AssignmentsInstallMessage"));
                        // The downloaded archive is deleted after it has been unpacked.
                        await ZipHelper.UnZipFile(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)), unzipFolder, installhandler);
                        File.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, tmpPath)));

                        string lessonFolder = ItemInfo.GetLessonFolder(m_course.type == ItemType.assignment ? m_course.lessonId : m_course.resourceID);

                        m_course.indexUrl = "/index.html?id=" + lessonFolder;
                        // Clearing isDownloaded lets DownloadItemResources run again for this item
                        // instead of returning early. isDirty together with UpdateProgresses
                        // redraws its progress ring.
                        m_course.isDownloaded = false;
                        m_course.isDirty = true;
                        UpdateProgresses(m_course);
                        // Follow-up work depends on the type. Ebooks fetch their state. Lessons
                        // refetch their resources and pass the new indexUrl to the assignment
                        // linked to them. Assignments fetch their state and pass indexUrl to the
                        // lesson they point to.
                        switch (m_course.type)
                        {
                            case ItemType.ebook:
                                await DownloadEBookState(m_course);
                                break;
                            case ItemType.lesson:
                                await DownloadItemResources(m_course);
                                // The assignment linked to this lesson by id shares the installed
                                // folder, so it gets the same indexUrl.
                                ItemInfo tmpitem = Assignments.GetItemByLessonID(m_course.id, false);
                                if (tmpitem != null)
                                {
                                    tmpitem.refresh = true;
                                    tmpitem.indexUrl = m_course.indexUrl;

                                    await Assignments.DownloadAssState(tmpitem);
                                }
                                break;
                            // The lesson is looked up by lessonId, first as an item id and then as
                            // a resourceID.
                            case ItemType.assignment:
                                await Assignments.DownloadAssState(m_course);

                                //znajdz lekcje i ustaw indexUrl

                                ItemInfo less = Courses.GetItemByID(m_course.lessonId);
                                if (less == null) less = Courses.GetItemByResourceID(m_course.lessonId);


                                if (less != null)
                                {
                                    await Courses.DownloadItemResources(less);
                                    less.indexUrl = m_course.indexUrl;
                                    less.refresh = true;
                                }


                                break;

                        }
                        // The new package is now installed, so the new-version flag is cleared.
                        m_course.isNewLessonVersion = false;

                        if (installhandler != null) {
                            installhandler.SetProgress(0);
                            installhandler.OnInstallEnd(totalBytesRead);
                            installhandler.SetMessage("");
                        }

                        // The version file is written last. If writing it throws, the catch logs
                        // error #5 and the whole download is retried.
                        string path = Path.GetFullPath(Path.Combine(App.appDataFolder, lessonFolder + "\\" + Courses.lastUrlFileName));
                        XmlSerializer xs = new XmlSerializer(typeof(string));
                        using (StreamWriter wr = new StreamWriter(path))
                        {

                            xs.Serialize(wr, m_course.lessonVersion.ToString());
                        }

                        // Clears notes from earlier failed attempts, so nothing is posted after a
                        // success.
                        installErrorlog = "";
                    }
                    catch (Exception ex)
                    {
                        installErrorlog += " InstallLessonError #5:" + ex.Message;
                        // Retries from the download step. The success path leaves the loop through
                        // the break below.
                        continue;
                    }
                    // Leaves the retry loop after a successful install.
                    break;
                }

                else
                {
                    // When the server reports the course as updating, the install stops at once
                    // and the handler receives -2.
                    if (await IsLessonInUpdate(m_course))
                    {
                        installErrorlog += " Update in progress";
                        installhandler?.SetMessage(Local.LK("LessonDownloadUpdateInProgress"));
                        m_course.installError = true;
                        installhandler?.OnInstallEnd(-2);
                        m_course.installInProgress = false;
                        return;

                    }


                    installErrorlog += " InstallLessonError #6:" + totalBytesRead.ToString() + " - " + Downloader.lastErrorMessage;
                    if (installhandler != null)
                    {
                        // Negative counts end the loop after a message, but only when a handler is
                        // given. A zero count, or no handler, retries up to six times. -4 and -3
                        // each have their own localized message, and other codes are shown with
                        // the downloader's last error text.
                        if (totalBytesRead < 0)
                        {
                            switch (totalBytesRead)
                            {
                                case -4:
                                    installhandler.SetMessage(Local.LK("LessonDownloadUnauthorized"));
                                    break;
                                case -3:
                                    installhandler.SetMessage(Local.LK("LessonDownloadReached"));
                                    break;
                                default:
                                    installhandler.SetMessage(Local.LK("AssignmentsInstallError") + ": " + totalBytesRead.ToString() + " - " + Downloader.lastErrorMessage);
                                    break;

                            }
                            m_course.installError = true;
                            installhandler.OnInstallEnd(totalBytesRead);
                            break;
                        }
                    }

                }

            }
            // Posts the collected notes only if something failed and was not cleared by a later
            // success.
            if (installErrorlog.Length > 0) Analitycs.PostAnalitycs("log", installErrorlog);
            m_course.installInProgress = false;

        }


        /// <summary>
        /// Removes an item's installed lesson folder and clears indexUrl on it and on the
        /// assignments linked to it. Nothing changes when the folder does not exist. Errors while
        /// deleting files are ignored, but indexUrl is cleared anyway.
        /// </summary>
        public static async Task DeleteLesson(ItemInfo m_course, System.Windows.Controls.ProgressBar progress = null)
        {
            try
            {
                // Assignments use their lessonId folder and other items their resourceID folder,
                // matching InstallLessonWithProgress.
                string lFolder = ItemInfo.GetLessonFolder(m_course.type == ItemType.assignment ? m_course.lessonId : m_course.resourceID);

                if (ZipHelper.FolderExists(App.appDataFolder, lFolder))
                {
                    try
                    {
                        // With a progress bar, a first DeleteFolder call with no bar and false as
                        // its last argument supplies the value used as the bar's Maximum before
                        // the actual delete.
                        if (progress != null)
                        {
                            int maxProgress = Helpers.DeleteFolder(Path.GetFullPath(Path.Combine(App.appDataFolder, lFolder)), null, false);
                            progress.Maximum = maxProgress;
                        }
                        Helpers.DeleteFolder(Path.GetFullPath(Path.Combine(App.appDataFolder, lFolder)), progress);
                        Directory.Delete(Path.GetFullPath(Path.Combine(App.appDataFolder, lFolder)));
                    }

                    catch
                    {

                    }
                    // The item counts as uninstalled from here on, even if some files could not be
                    // removed.
                    m_course.indexUrl = "";
                    m_course.refresh = true;
                    // For an assignment, every assignment that GetItemByLessonID returns for its
                    // lessonId (with true) loses its indexUrl. For a lesson, only the first
                    // assignment linked to its id does.
                    if (m_course.type == ItemType.assignment)
                    {
                        ItemInfo tmpitem;
                        while ((tmpitem = Assignments.GetItemByLessonID(m_course.lessonId, true)) != null)
                        {
                            tmpitem.refresh = true;
                            tmpitem.indexUrl = "";
                        }
                    }
                    else
                    {
                        ItemInfo tmpitem = Assignments.GetItemByLessonID(m_course.id, false);
                        if (tmpitem != null)
                        {
                            tmpitem.refresh = true;
                            tmpitem.indexUrl = "";
                        }

                    }
                }

            }

            catch (Exception ex)
            {



            }
        }

        /// <summary>
        /// Resets an item's stored results, saves them with pending sync flags set, and starts
        /// sending them to the server. The sends are not awaited, so the method returns before the
        /// server has answered. Errors are swallowed.
        /// </summary>
        public static async Task DeleteResults(ItemInfo m_course)
        {
            try
            {
                LessonState results = new LessonState();

                await results.Load(m_course);

                // ResetResults works on the LessonState object loaded from disk just before it.
                results.ResetResults(m_course);
                await results.Save(m_course);
                m_course.synchronize = true;

                // Assignments go through the Assignments sync methods and other items through the
                // lesson ones.
                if (m_course.type == ItemType.assignment)
                {
                    Assignments.SaveAssStates(m_course, results);
                    Assignments.SaveAssResults(m_course, results);
                }
                else
                {
                    SaveLessonStates(m_course, results);
                    SaveLessonResults(m_course, results);
                }
            }

            catch
            {

            }


        }
        /// <summary>
        /// Clears the container and fills it with matches from the course tree and then from the
        /// assignments. Both searches share one counter passed by reference. If nothing matches, a
        /// "not found" line is shown. The return value is the number of matches, which is the count
        /// so far if an exception stops the search.
        /// </summary>
        public int Find(StackPanel container, RoutedEventHandler mevent, string text, object style)
        {
            int cnt = 0;
            container.Children.Clear();
            try
            {
                m_courses.Find(container, mevent, text, ref cnt, style);
                // Course matches come before assignment matches in the container.
                Assignments.assignments.m_assignments.Find(container, mevent, text, ref cnt, style);
                // The message is added only when neither search found anything.
                if (cnt == 0)
                {

                    TextBlock txt = new TextBlock();
                    txt.Foreground = new SolidColorBrush(ItemInfo.textColor);
                    txt.FontSize = 18;
                    txt.Text = Local.LK("FindNotFound");
                    container.Children.Add(txt);
                }

            }
            catch
            {

            }


            // Returns the count, which is 0 when nothing matched.
            return cnt;


        }


    }

}
