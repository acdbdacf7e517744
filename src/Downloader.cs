/*
 * Downloads a URL into a file under the application data folder, reporting progress and turning
 * failures into return codes, and separately probes connectivity with one request.
 * DownloadWithProgress builds a client and adds headers through AddCredentials. When token
 * authentication is refused, it asks JWT for a new token and retries once. Failure text goes into
 * the static lastErrorMessage, and the static breakDownload flag, cleared when copying starts,
 * lets other code stop a running copy.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Net.Http;
using System.Net.Cache;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Json;

namespace garteBex
{
	class Downloader
	{
		static bool isSetTimer = false;
		/// <summary>
		/// Shared by every download; setting it true while the copy loop runs makes that download
		/// delete its partial file and return 0.
		/// </summary>
		public static bool breakDownload = false;
		public static string lastErrorMessage;

		/// <summary>
		/// Returns true only for a success status from a GET to a fixed public address; any
		/// exception, such as having no network, gives false.
		/// </summary>
		public static async Task<bool> IsInternet()
		{
			HttpClientHandler aHandler = new HttpClientHandler();
			aHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
			HttpClient aClient = new HttpClient(aHandler);
			aClient.DefaultRequestHeaders.ExpectContinue = false;
			HttpResponseMessage response;
			try
			{
				response = await aClient.GetAsync("http://www.google.com", HttpCompletionOption.ResponseContentRead);
			}
			catch (Exception)
			{
				return false;
			}
			return response.IsSuccessStatusCode;
		}

		/// <summary>
		/// Returns the bytes written on success and 0 when cancelled. Otherwise it returns a
		/// negative code: -1 in test mode or on any exception, -2 for a refused request without a
		/// recognised error, -3 for a devices limit, -4 for unauthorized and -5 for an expired
		/// signature. An empty body also returns 0, the same as a cancel.
		/// </summary>
		public static async Task<int> DownloadWithProgress(string url, string destFilePath, DownloadProcess progress = null, int progressMaxValue = -1, bool jwtAuthorization = false)
		{
            if (App.testOnly) return -1;	
			int totalBytesRead = 0;
			HttpClientHandler aHandler = new HttpClientHandler();
			aHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
			HttpClient aClient = new HttpClient(aHandler);
			if (progress != null) progress.SetProgress(0);
			HttpResponseMessage response = null;
			try
			{
				MainWindow.DownloadProgress(1);
				AddCredentials(ref aClient, jwtAuthorization);
				aClient.DefaultRequestHeaders.ExpectContinue = false;
				try
				{
					response = await aClient.GetAsync(url, HttpCompletionOption.ResponseContentRead);
				}
				catch (Exception ex)
				{
					totalBytesRead = -1;
					lastErrorMessage = ex.Message;
					return totalBytesRead;
				}
				// Если получили ответ = отказ в доступе и включена именно токен-аутентификация, получим новый токен и попробуем еще раз.
				// это нужно, чтобы избежать ошибки после того, как токен протухнет
				if ((!response.IsSuccessStatusCode) & (jwtAuthorization))
				{
					if (await JWT.ObtainToken()) //Получим новый токен от сервера
					{
						// Clearing first makes the new token replace the old Authorization header
						// instead of being added beside it.
						aClient.DefaultRequestHeaders.Clear();
						AddCredentials(ref aClient, jwtAuthorization);
						response = await aClient.GetAsync(new System.Uri(url), HttpCompletionOption.ResponseHeadersRead);
					}

				}
				if (!response.IsSuccessStatusCode) 
				{
					try
					{
						string contents = (await response.Content.ReadAsStringAsync());
						lastErrorMessage = response.ToString() + ". Content: " + contents.Substring(0, Math.Min(contents.Length, 300));
						if (jwtAuthorization)
						{
							string m_error = contents;
							try
							{
								// A body that is not JSON throws here and leaves m_error as the
								// raw body, so the text checks below still run on it.
								JsonValue json = JsonValue.Parse(contents);
								m_error = Courses.GetJSONValue(json, "error");
								if (m_error == "")
									m_error = Courses.GetJSONValue(json, "detail");
							}
							catch
							{
							}
							if (m_error.IndexOf("Devices limit") >= 0) return -3; //DevicesLimit
							else
							if (contents == "Unauthorized") return -4;
							else
							if (m_error.IndexOf("Signature has expired.") >= 0) return -5;
						}
						// XML error bodies are checked for an error/message element; a body that
						// is not XML throws, is caught, and ends as -2.
						XDocument xmldoc = XDocument.Parse(contents);
						XElement error = xmldoc.Element("error");
						if (error != null)
						{
							XElement msg = error.Element("message");
							if (msg != null)
							{
								if (msg.Value.IndexOf("Devices limit") >= 0) {
									return -3; //DevicesLimit
								}
								else
								if (msg.Value.IndexOf("Unauthorized") >= 0) {
									return -4;
								}
							}
						}
					}
					catch (Exception ex)
					{
					}
					return -2;
				}
				breakDownload = false;
				// The target is resolved against the app data folder; a path leaving it throws,
				// and the outer catch turns that into -1.
				String ppath = Path.GetFullPath(Path.Combine(App.appDataFolder, destFilePath));
				if (!IsInAppDataFolder(ppath))
					throw new IOException("Invalid destination path: " + destFilePath);
				File.Delete(ppath);
				using (FileStream fs = File.Open(ppath, FileMode.Create, FileAccess.Write))
				{
					var stream = await response.Content.ReadAsStreamAsync();
					int progressStep = 0;
					byte[] buffer = new byte[1024 * 1024 - 1];
					while (true)
					{
						int count = await stream.ReadAsync(buffer, 0, buffer.Length);
						if (progress != null)
						{
							if (progressMaxValue > 0)
							{
								// Percent comes from bytes written before this chunk: with a
								// maximum of 4,000,000 and 2,000,000 bytes done it reports 50.
								// Without a maximum, a counter that rises by one per read is
								// reported instead.
								var progvalue = (int)(100.0 / progressMaxValue * totalBytesRead);
								progress.SetProgress(progvalue);
							}
							else {
								progress.SetProgress(progressStep);
								progressStep++;
							}

						}
						if (count == 0)
						{
							if (progress != null) progress.SetProgress(100);
							break;
						}
						totalBytesRead += count;
						await Task.Delay(1);
						fs.Write(buffer, 0, count);
						if (breakDownload)
						{
							stream.Dispose();
							await fs.FlushAsync();
							fs.Close();
							if (progress != null) progress.SetProgress(0);
							File.Delete(ppath);
							return 0;
						}
					}
					stream.Dispose();
					await fs.FlushAsync();
					fs.Close();
				}
			}
			catch (Exception ex)
			{
				totalBytesRead = -1;
				lastErrorMessage = ex.Message;
			}
			finally
			{
				MainWindow.DownloadProgress(-1);
			}
			if (progress != null) progress.SetProgress(100);
			return totalBytesRead;
		}
		private static bool IsInAppDataFolder(string fullPath)
		{
			// An empty folder setting falls back to the current directory, and the trailing
			// separator stops a sibling such as data2 from matching a base of data.
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(App.appDataFolder) ? "." : App.appDataFolder);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Adds a JWT Authorization header when asked, otherwise Basic with the stored login and
		/// password in Base64, then headers for device type, app version, language and app ID.
		/// </summary>
		public static void AddCredentials(ref HttpClient aClient, bool jwtAuthorization)
		{
			if (jwtAuthorization)
			{
				aClient.DefaultRequestHeaders.Add("Authorization", "JWT " + JWT.token);
			}
			else {
				aClient.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", App.userLogin, App.userPassword))));
			}
			aClient.DefaultRequestHeaders.Add("mType", "Windows 10");
			aClient.DefaultRequestHeaders.Add("mVersion", Analitycs.GetAppVersion(true));
			aClient.DefaultRequestHeaders.Add("mSystemVersion", "?");
			aClient.DefaultRequestHeaders.Add("mLanguage", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
			aClient.DefaultRequestHeaders.Add("mGUID", AppPrivateData.appPrivateData.AppID);
		}
	}
}
