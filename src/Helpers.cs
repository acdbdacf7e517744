/*
 * Static helpers for the WPF client: building authenticated HTTP clients, formatting times and
 * file sizes, stripping simple HTML, copying and deleting folder trees, loading icons with a
 * packaged fallback, and building combo box items and icon button content. Each method stands
 * alone and reads shared settings such as the login, password and app data folder from App.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Net.Http;
using System.Net.Cache;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace garteBex
{
    static class Helpers
	{

		/// <summary>
		/// Disposes any client passed in before replacing it through the ref parameter, so the
		/// caller's variable ends up holding the new client. Credentials and device headers are
		/// added only when setCredentials is true.
		/// </summary>
		internal static void CreateHttpClient(ref HttpClient httpClient, bool setCredentials = true)
		{
			if (httpClient != null)
			{
				httpClient.Dispose();
			}
			httpClient = new HttpClient();
			if (setCredentials)
			{
				var value = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", App.userLogin, App.userPassword)));
				httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", value);
				httpClient.DefaultRequestHeaders.Add("mType", "Windows 8");
				httpClient.DefaultRequestHeaders.Add("mVersion", Analitycs.GetAppVersion(true));
				httpClient.DefaultRequestHeaders.Add("mSystemVersion", "?");
				httpClient.DefaultRequestHeaders.Add("mLanguage", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
				httpClient.DefaultRequestHeaders.Add("mGUID", AppPrivateData.appPrivateData.AppID);
			}
		}

		/// <summary>
		/// Everything from the first question mark on is dropped before newQueryString is appended,
		/// so page?a=1 with ?b=2 becomes page?b=2, and newQueryString must carry its own leading
		/// question mark.
		/// </summary>
		internal static void ReplaceQueryString(TextBox addressField, string newQueryString)
		{
			var lHttpLink = addressField.Text;
			var lIndex = lHttpLink.IndexOf("?", StringComparison.Ordinal);

			if (lIndex != -1)
			{
				lHttpLink = lHttpLink.Substring(0, lIndex);
			}

			addressField.Text = lHttpLink + newQueryString;
		}

		/// <summary>
		/// Starts explorer with the path in quotes after removing any quote characters from it, and
		/// returns false if starting throws.
		/// </summary>
		public static bool OpenWithDefaultProgram(string path)
        {
			try
			{
				Process fileopener = new Process();
				fileopener.StartInfo.FileName = "explorer";
				fileopener.StartInfo.Arguments = "\"" + (path ?? "").Replace("\"", "") + "\"";
				return fileopener.Start();
			}
			catch
			{
			}

            return false;
        }

		/// <summary>
		/// Accepts only absolute http or https addresses after trimming; a null string throws
		/// rather than returning false.
		/// </summary>
		internal static bool TryGetUri(string uriString, out Uri uri)
        {
            if (!Uri.TryCreate(uriString.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hours appear once total hours reach one and minutes once total minutes do, unless
        /// fulltime forces both; hours are not padded. For 1 h 5 min 7 s this gives 1:05:07, and
        /// for 42 s just 42.
        /// </summary>
        public static string FormatTime(TimeSpan ts, bool fulltime = false)
        {
            string s = "";
            if (((int)ts.TotalHours > 0) | fulltime)
            {
                s = ((int)ts.TotalHours).ToString() + ":";
            }
            if (((int)ts.TotalMinutes > 0) | fulltime)
            {
                s += (ts.Minutes < 10 ? "0" + ts.Minutes.ToString() : ts.Minutes.ToString()) + ":";
            }
            s += ts.Seconds < 10 ? "0" + ts.Seconds.ToString() : ts.Seconds.ToString();
            return s;
        }

		/// <summary>
		/// Parses with invariant culture, so the dot is the decimal mark. Unparsable text counts as
		/// 0 and shows as zero megabytes, while an empty string is returned as it is.
		/// </summary>
		public static string FormatFileSize(string size)
		{
			if (size.Length == 0) return size;
			double d_size = 0;
			try
			{
				d_size = double.Parse(size, System.Globalization.CultureInfo.InvariantCulture);

			}
			catch
			{
			}
			return FormatFileSize(d_size);
		}
		/// <summary>
		/// Divides by 1,000,000 rather than 1,048,576, so 2,500,000 bytes gives 2.50 MB, with
		/// separators from the current culture.
		/// </summary>
		public static string FormatFileSize(double d_size)
		{
			d_size = d_size / 1000000;
			return d_size.ToString("N2") + " MB";
		}

		/// <summary>
		/// Gives UTC time with a T between date and time and no zone suffix.
		/// </summary>
		public static string GetNowUTCTime()
		{
			return System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
		}

		/// <summary>
		/// Line breaks come only from &lt;br/&gt; written exactly that way; &lt;br&gt; is just
		/// removed as a tag.
		/// </summary>
		public static string StripHTML(string HTMLText)
		{
			HTMLText = HTMLText.Replace("<br/>", "\n");
			// Only these entities are handled, and "&nbsp;" is removed rather than turned into a
			// space. '.' does not match a newline, so a tag spanning lines is kept.
			return Regex.Replace(HTMLText.Replace("&nbsp;", String.Empty), @"<.*?>", String.Empty).Replace("&quot;", "\"").Replace("&oacute;", "ó");
		}
		/// <summary>
		/// Encoding as UTF-8 and decoding back yields the same text for well-formed input, since
		/// .NET strings are already UTF-16.
		/// </summary>
		public static string Utf8ToUtf16(string utf8String)
		{
			// Storage for the UTF16 string
			String utf16String;

			// Get UTF8 bytes and convert them to a UTF16 string
			byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(utf8String);
			Byte[] utf16Bytes = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, utf8Bytes);
			utf16String = Encoding.Unicode.GetString(utf16Bytes);

			// Return UTF16 string
			return utf16String;
		}

		/// <summary>
		/// Recurses into each subfolder. File.Copy without overwrite throws when a target file
		/// already exists, which stops the copy part way through.
		/// </summary>
		public static void CopyFolder(string sourceFolder, string destFolder)
        {
            if (!Directory.Exists(destFolder)) Directory.CreateDirectory(destFolder);

            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string dest = Path.Combine(destFolder, name);
                File.Copy(file, dest);
            }

            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                string dest = Path.Combine(destFolder, name);
                CopyFolder(folder, dest);
            }
        }

	    /// <summary>
	    /// Looks up the extension key under HKEY_CLASSES_ROOT and returns its Content Type value,
	    /// or application/unknown when the key or the value is missing.
	    /// </summary>
	    public static string GetMimeType(string fileName)
	    {
		    var mimeType = "application/unknown";
		    var ext = System.IO.Path.GetExtension(fileName).ToLower();
		    using (var regKey = Registry.ClassesRoot.OpenSubKey(ext))
		    if (regKey != null && regKey.GetValue("Content Type") != null)
			    mimeType = regKey.GetValue("Content Type").ToString();
		    return mimeType;
	    }

        /// <summary>
        /// Returns the number of subfolders removed at all levels, and each one also advances
        /// progress by one. Files directly in source are deleted only when a progress bar is given
        /// or forcedelete is true, but each subfolder is still deleted with its contents. Source
        /// itself is kept. An exception stops the walk at that level and returns the count reached
        /// there.
        /// </summary>
        public static int DeleteFolder(string source, ProgressBar progress = null, bool forcedelete = true)
        {
            int c = 0;
            try
            {
                DirectoryInfo BaseDirectoryInfo = new DirectoryInfo(source);

                if (progress != null | forcedelete)
                    foreach (System.IO.FileInfo fi in BaseDirectoryInfo.GetFiles())
                    {
                        fi.Delete();
                    }

                foreach (DirectoryInfo di in BaseDirectoryInfo.GetDirectories())
                {
                    c++;
                    if (progress != null) progress.Value++;
                    c += DeleteFolder(di.FullName, progress, forcedelete);
                    di.Delete(true);
                }
            }
            catch (Exception ex)
            {
            }
            return c;
        }

        /// <summary>
        /// Web and pack addresses are loaded directly by URI, while a plain name is looked up under
        /// the app data folder. Any other case, including an empty name, a missing file or an
        /// exception, gives the packaged default icon from Assets.
        /// </summary>
        public static BitmapImage GetIcon(string iconFile, string defaultIcon)
        {
            var bi = new BitmapImage();
            try
            {
                if (iconFile.Length > 0)
                {
                    if ((iconFile.IndexOf("https:") >= 0) | (iconFile.IndexOf("http:") >= 0) | (iconFile.IndexOf("pack://") >= 0))
                    {
                        bi.BeginInit();
                        bi.UriSource = new System.Uri(iconFile);
                        bi.EndInit();
                        return bi;
                    }else
                    if (File.Exists(Path.GetFullPath(Path.Combine(App.appDataFolder, iconFile))))
                    {
                        try
                        {                            
                            bi.BeginInit();
                            // Read whole at EndInit, so the icon file is closed again.
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            using (var stream = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, iconFile))))
                            {
                                bi.StreamSource = stream;
                                bi.EndInit();
                            }
                        }
                        catch
                        {
                            // BeginInit was already called above, so this only sets the fallback
                            // source and finishes the same image.
                            bi.UriSource = new System.Uri("pack://application:,,,/Assets/" + defaultIcon);
                            bi.EndInit();
                        }
                        return bi;
                    }
                }
            }
            catch
            {
            }
            bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new System.Uri("pack://application:,,,/Assets/" + defaultIcon);
            bi.EndInit();

            return bi;
        }
        /// <summary>
        /// With ms, hours are never shown and the result is minutes:seconds.hundredths, so 75.25 s
        /// gives 01:15.25. Without ms it works like FormatTime but pads hours to two digits. shortt
        /// turns off all zero padding.
        /// </summary>
        public static string FormatMediaTime(TimeSpan ts, bool ms = false, bool fulltime = false, bool shortt = false)
        {
            string s = "";
            try
            {
                if ((((int)ts.TotalHours > 0) | fulltime) & (!ms))
                {
                    s += (shortt | ts.Hours >= 10 ? ts.Hours.ToString() : "0" + ts.Hours.ToString()) + ":";
                }
                if (((int)ts.TotalMinutes > 0) | fulltime)
                {
                    // The hours printed above leave only the minutes of the hour; with ms there are no
                    // hours and all minutes are shown.
                    int minutes = ms ? (int)ts.TotalMinutes : ts.Minutes;
                    s += (shortt | minutes >= 10 ? minutes.ToString() : "0" + minutes.ToString()) + ":";
                }
                if (ms)
                {
                    int ms2 = ts.Milliseconds / 10;
                    s += (shortt | ts.Seconds >= 10 ? ts.Seconds.ToString() : "0" + ts.Seconds.ToString()) + "." + (shortt | ms2 >= 10 ? ms2.ToString() : "0" + ms2.ToString());
                }
                else
                {
                    s += shortt | ts.Seconds >= 10 ? ts.Seconds.ToString() : "0" + ts.Seconds.ToString();
                }
            }
            catch
            {
            }
            return s;
        }


		/// <summary>
		/// With an icon, the Assets picture and the text sit side by side in a horizontal panel,
		/// and the font goes on the text block. Without an icon, the text and font go straight on
		/// the item. A picture that fails to load is skipped and the text still shows.
		/// </summary>
		public static ComboBoxItem GetComboItem(string content, string tag, bool isEnabled = true, bool bold = false, string icon = null)
		{
			var cbi = new ComboBoxItem() { Tag = tag, IsEnabled = isEnabled };
			if (icon != null)
			{
				var sp = new StackPanel();
				sp.Orientation = Orientation.Horizontal;
				try
				{
					var image = new System.Windows.Controls.Image();
					var bi = new BitmapImage();
					var uri = new System.Uri("pack://application:,,,/Assets/" + icon);
					bi.BeginInit();
					bi.UriSource = uri;
					bi.EndInit();
					image.Source = bi;
					image.VerticalAlignment = VerticalAlignment.Center;
					image.Margin = new Thickness(0, 0, 4, 0);
					sp.Children.Add(image);
				}
				catch
				{
				}


				var tb = new TextBlock();
				tb.Text = content;
				tb.FontSize = 16;
				tb.FontFamily = new System.Windows.Media.FontFamily(ItemInfo.fontFamily);
				if (bold) tb.FontWeight = FontWeights.Bold;
				sp.Children.Add(tb);
				cbi.Content = sp;
			}
			else
			{
				cbi.Content = content;
				cbi.FontSize = 16;
				cbi.FontFamily = new System.Windows.Media.FontFamily(ItemInfo.fontFamily);
				if (bold) cbi.FontWeight = FontWeights.Bold;
			}
			return cbi;
		}

		/// <summary>
		/// Places a white 16-point label beside the Assets icon, after it when right is true, and
		/// can end with a dropdown chevron image. An exception leaves the panel with whatever was
		/// added so far.
		/// </summary>
		public static object CreateIconButtonContent(string icon, string text, bool right = false, bool chevron = false)
		{
			var stackPanel = new StackPanel();
			stackPanel.Orientation = Orientation.Horizontal;
			try
			{
				var image = new System.Windows.Controls.Image();
				BitmapImage bi = new BitmapImage();
				var uri = new System.Uri("pack://application:,,,/Assets/" + icon);
				bi.BeginInit();
				bi.UriSource = uri;
				bi.EndInit();
				image.Source = bi;

				image.VerticalAlignment = VerticalAlignment.Center;
				image.Stretch = Stretch.None;

				var tb = new TextBlock();
				tb.Text = text;
				tb.VerticalAlignment = VerticalAlignment.Center;
				tb.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
				tb.FontSize = 16;

				if (right)
				{
					image.Margin = new Thickness(6, 0, 0, 0);
					stackPanel.Children.Add(tb);
					stackPanel.Children.Add(image);
				}
				else
				{
					image.Margin = new Thickness(0, 0, 6, 0);
					stackPanel.Children.Add(image);
					stackPanel.Children.Add(tb);
				}
				if (chevron)
				{
					var cv = new System.Windows.Controls.Image();
					bi = new BitmapImage();
					bi.BeginInit();
					bi.UriSource = new System.Uri("pack://application:,,,/Assets/button-menu-down.png");
					bi.EndInit();
					cv.Source = bi;
					cv.VerticalAlignment = VerticalAlignment.Center;
					cv.Margin = new Thickness(6, 0, 0, 0);
					stackPanel.Children.Add(cv);
				}

			}
			catch (Exception ex)
			{
			}
			return stackPanel;
		}

	}
}
