/*
 * Wraps the program's HTTP calls to its JSON API and keeps the login state they share. Static
 * fields of JWT hold the current access token, a refresh token, how the token was obtained and a
 * region. ObtainToken uses that token type to choose between refresh-token exchange, the external
 * identity path, or user name and password. GetData, PostJSONData and PutJSONData build a fresh
 * client for each attempt, add headers through AddCredentials and, on a 401, call ObtainToken and
 * retry, up to three attempts. Results come back as a JWTResponse holding the success flag, status
 * code and body text, which callers parse for fields such as token or url.
 */
using System;
using System.Data;
using System.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;

namespace garteBex
{
    /// <summary>
    /// Odpowiedź z serwera, który oczekuje tokena JWT w autoryzacji (http, https).
    /// </summary>
    public class JWTResponse
    {
        /// <summary>
        /// Czy udało się ściągnąć dane.
        /// </summary>
        public bool isSuccess = false;

        /// <summary>
        /// Odpowiedź serwera - kod HTTP.
        /// </summary>
        public HttpStatusCode statusCode = default(HttpStatusCode);

        /// <summary>
        ///   Odpowiedź z serwera w postaci tekstu.
        /// </summary>
        public string data;
    }

/// <summary>
/// All members are static, so the whole process shares one token state: a renewal made for one
/// request changes the Authorization header of every client built after it.
/// </summary>
internal class JWT
{
    /// <summary>
    /// Token JWT.
    /// </summary>
    public static string token = "";

    /// <summary>
    /// Refreshowanie tokena JWT.
    /// </summary>
    public static string refreshToken = "";

    /// <summary>
    /// Typ tokena.
    /// </summary>
    public static tokenType tokenType = tokenType.undefined;

    /// <summary>
    /// Region.
    /// </summary>
    public static string region = "EU";

    /// <summary>
    /// Otrzymuje token JWT, tego serwera do którego jest aktualnie wywłoływana aplikacja.
    /// </summary>
    /// <returns>Czy udało się uzyskać token JWT.</returns>
    public static async System.Threading.Tasks.Task<bool> ObtainToken()
    {
        // Chooses how to renew from tokenType. A deeplink session first exchanges the stored
        // refresh token, and if that fails control falls through to the user name and password
        // request. The external-provider session returns its own result without falling through.
        // Any exception, including a JSON parse error, ends as false.
        try
        {
            if (tokenType == tokenType.deeplink)
            {
                if (await LoginByToken(refreshToken)) return true;
            }
            if (tokenType == tokenType.pearson)
            {
                return (await JWTTokenByPearsonToken());
            }
            // JsonPrimitive.ToString renders each value as a quoted, escaped JSON string, so a
            // password containing a quote still yields valid JSON.
            JWTResponse response = await PostJSONData("jwt/obtain-token/", 
                "{\"username\":" + new JsonPrimitive(App.userLogin).ToString() + ",\"password\":" + new JsonPrimitive(App.userPassword).ToString() + "}",false);
            if (!response.isSuccess) return false;
            JsonValue json = System.Json.JsonValue.Parse(response.data);
            token = Courses.GetJSONValue(json, "token", false);
            // Marks the session as password-based, so later renewals repeat this same request;
            // success also requires a non-empty token string.
            tokenType = tokenType.passAndLogin;
            return (token.Length>0);
        }
        catch
        {            
        }
        return false;
    }

    /// <summary>
    /// Uzyskuje token JWT uzyskany przez pearson.
    /// </summary>
    /// <returns>Czy udało się uzyskać token JWT.</returns>
    public static async System.Threading.Tasks.Task<bool> JWTTokenByPearsonToken()
    {
        // Sends the provider token held in refreshToken together with region, which LoginToPearson
        // sets from a cookie, and retries up to three times on any unsuccessful status. The first
        // successful reply sets token and switches tokenType, so ObtainToken renews through this
        // method from then on. After three failures token is left as it was.
        JWTResponse mcourserResp = new JWTResponse();        
        for (int tryCounter = 0; tryCounter < 3; tryCounter++)
        {
            mcourserResp = await PostJSONData("auth/jwt/obtain/pearson", 
                "{\"token\":\"" + refreshToken + "\",\"region\":\"" + region + "\"}", false);
            if (mcourserResp.isSuccess)
            {
                System.Json.JsonValue json = System.Json.JsonValue.Parse(mcourserResp.data);
                token = Courses.GetJSONValue(json, "token", false);
                tokenType = tokenType.pearson;
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Startuje autentykacje, uzyskuje pearson token. Na jego podstawie uzyskuje JWT token.
    /// </summary>
    /// <returns>Czy udało się zalogować.</returns>
    public static async System.Threading.Tasks.Task<bool> LoginToPearson()
    {
        // Authenticates against the external identity service with the login and password in
        // headers and an empty JSON body, then trades the returned token for a JWT. A 401 ends at
        // once with false because the credentials were refused, an OK ends the loop, and any other
        // status is retried, up to three attempts.
        JWTResponse pearsonResp = new JWTResponse();
        try
        {
            HttpResponseMessage response = null;
            for (int tryCounter = 0; tryCounter < 3; tryCounter++)
            {
                // A new handler and client are built on every attempt, here and in each request
                // method below, so headers added to DefaultRequestHeaders never accumulate across
                // attempts.
                var aHandler = new System.Net.Http.HttpClientHandler();
                aHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Automatic;
                var aClient = new System.Net.Http.HttpClient(aHandler);
                aClient.DefaultRequestHeaders.ExpectContinue = false;
                aClient.DefaultRequestHeaders.Add("X-OpenAM-Username", App.userLogin);
                aClient.DefaultRequestHeaders.Add("X-OpenAM-Password", App.userPassword);
                var content = new StringContent("{}");
                content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
                response = await aClient.PostAsync("https://iam.pearson.com/auth/json/pearson/authenticate", content);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    string x = await response.Content.ReadAsStringAsync();
                    return false;
                }
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    break;
                }
            }
            // After three replies that were neither OK nor 401 this test fails and the method
            // returns false.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // GetValues throws when the reply has no Set-Cookie header; the catch below turns
                // that into false.
                var cookies = response.Headers.GetValues("Set-Cookie");
                foreach (string y in cookies)
                {
                    // Copies the cookie value after the 14-character prefix up to the first ';' or
                    // the end of the string, e.g. "routingRegion=US; Path=/" sets region to "US".
                    // Only the first matching cookie is used; with none, region keeps its previous
                    // value, initially "EU".
                    if (y.IndexOf("routingRegion=") >= 0)
                    {
                        region = "";
                        for (int idx = y.IndexOf("routingRegion=")+14; idx < y.Length;idx++)
                        {
                            if (y[idx] == ';') break;
                            region += y[idx];
                        }
                        break;
                    }
                }
                pearsonResp.data = await response.Content.ReadAsStringAsync();
                pearsonResp.isSuccess = response.IsSuccessStatusCode;
                pearsonResp.statusCode = response.StatusCode;
                System.Json.JsonValue json0 = System.Json.JsonValue.Parse(pearsonResp.data);
                // The tokenId field becomes refreshToken, which JWTTokenByPearsonToken sends now
                // and ObtainToken reuses for later renewals.
                refreshToken = Courses.GetJSONValue(json0, "tokenId", false);
                return await JWTTokenByPearsonToken();
            }

        }
        catch (Exception ex)
        {            
        }        
        return false;
    }

    /// <summary>
    /// Wywołuje zapytanie typu PUT. W przypadku braku autoryzacji odnawia token i próbuje ponownie.
    /// </summary>
    /// <param name="m_url">Adres do wezwania.</param>
    /// <param name="m_content">Treść żądania.</param>
    /// <returns>Odpowiedź serwera.</returns>
    public static async System.Threading.Tasks.Task<JWTResponse> PutJSONData(string m_url,
        string m_content)
    {
        // On an exception the caller gets this default response: isSuccess false, statusCode 0 and
        // data null.
        JWTResponse jwtResp = new JWTResponse();
        try
        {
            HttpResponseMessage response = null;
            // Up to three attempts: a 401 triggers ObtainToken and a retry with the renewed token,
            // since AddCredentials reads the static token for each new client. A failed renewal or
            // any other status ends the loop, and after three 401s the last 401 reply is returned.
            for (int tryCounter = 0; tryCounter < 3; tryCounter++)
            {
                var aHandler = new System.Net.Http.HttpClientHandler();
                aHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Automatic;
                var aClient = new System.Net.Http.HttpClient(aHandler);
                aClient.DefaultRequestHeaders.ExpectContinue = false;
                AddCredentials(ref aClient);
                var content = new StringContent(m_content);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

                // m_url is relative to the v2 API root, e.g. "user/" becomes App.currentServerApi
                // + "v2/user/".
                response = await aClient.PutAsync(App.currentServerApi + "v2/" +
                    m_url, content);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    if (!(await ObtainToken()))
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            jwtResp.data = await response.Content.ReadAsStringAsync();
            jwtResp.isSuccess = response.IsSuccessStatusCode;
            jwtResp.statusCode = response.StatusCode;
        }
        catch (Exception ex)
        {
        }
        return jwtResp;
    }

    /// <summary>
    /// Wykonuje zapytanie GET z odpowiednim tokenem JWT. W przypadku braku aktualnego tokena prosi serwer
    /// o uzyskanie.
    /// </summary>
    /// <param name="m_url">Adres.</param>
    /// <returns>Uzyskane dane lub null.</returns>
    public static async System.Threading.Tasks.Task<JWTResponse> GetData(string m_url)
    {
        // Returns null rather than a response when no token is set, so callers must check for null
        // before reading isSuccess. Unlike the POST and PUT methods, exceptions are not caught
        // here and reach the caller.
        if (token == "") return null;
        JWTResponse jwtResp = new JWTResponse();
        try
        {
            // Paired with DownloadProgress(-1) in the finally block, so each call that gets this
            // far reports one start and one end even when a request throws.
            MainWindow.DownloadProgress(1);
            HttpResponseMessage response = null;
            for (int tryCounter = 0; tryCounter < 3; tryCounter++)
            {
                var aHandler = new System.Net.Http.HttpClientHandler();
                aHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Automatic;
                var aClient = new System.Net.Http.HttpClient(aHandler);
                aClient.DefaultRequestHeaders.ExpectContinue = false;
                AddCredentials(ref aClient);
                // A URL that already contains "/api/v2/" (in any case) is taken as a path under
                // the server address, e.g. "/api/v2/x/" becomes App.currentServerAddress +
                // "/api/v2/x/"; anything else is placed under the v2 API root.
                if (m_url.ToLower().IndexOf("/api/v2/") >= 0)
                {
                    // ResponseHeadersRead lets the call complete once the headers arrive; the body
                    // is read afterwards by ReadAsStringAsync.
                    response = await aClient.GetAsync(App.currentServerAddress +
                        m_url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                }
                else
                {
                    response = await aClient.GetAsync(App.currentServerApi + "v2/" +
                        m_url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                }

                // Same renewal rule as PutJSONData: renew on 401 and retry, and stop on a failed
                // renewal or any other status.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    if (!(await ObtainToken()))
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            jwtResp.data = await response.Content.ReadAsStringAsync();
            jwtResp.isSuccess = response.IsSuccessStatusCode;
            jwtResp.statusCode = response.StatusCode;
        }
        finally
        {
            MainWindow.DownloadProgress(-1);
        }
        return jwtResp;
    }

    /// <summary>
    /// Wykonuje zapytanie POST.
    /// </summary>
    /// <param name="m_url">Adres.</param>
    /// <param name="m_content">Treść.</param>
    /// <returns>Odpowiedź serwera.</returns>
    public static async System.Threading.Tasks.Task<JWTResponse> PostJSONData(string m_url,
        string m_content, bool addCredentials = true)
    {
        JWTResponse jwtResp = new JWTResponse();

        try
        {
            HttpResponseMessage response = null;
            // Uses the same renewal loop as PutJSONData. Token requests pass addCredentials as
            // false, so they carry no Authorization header, and a 401 to them is final: renewing
            // would ask for a token again.
            for (int tryCounter = 0; tryCounter < 3; tryCounter++)
            {
                var aHandler = new System.Net.Http.HttpClientHandler();
                aHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Automatic;
                var aClient = new System.Net.Http.HttpClient(aHandler);
                aClient.DefaultRequestHeaders.ExpectContinue = false;
                if (addCredentials)
                {
                    AddCredentials(ref aClient);
                }
                var content = new StringContent(m_content);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

                response = await aClient.PostAsync(App.currentServerApi + "v2/" +
                    m_url, content);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    if (!addCredentials || !(await ObtainToken()))
                    {
                        break;
                    }
                }
                else
                {
                    string g = await response.Content.ReadAsStringAsync();
                    break;
                }
            }
            // Reached with the last response, whether it succeeded, failed or stayed 401.
            jwtResp.data = await response.Content.ReadAsStringAsync();
            jwtResp.isSuccess = response.IsSuccessStatusCode;
            jwtResp.statusCode = response.StatusCode;
        }
        catch (Exception ex)
        {            
        }
        return jwtResp;
    }


    /// <summary>
    /// Windows product name sent with every request; it is filled on the first AddCredentials call
    /// and reused afterwards.
    /// </summary>
    static string systemVersion = null;
    /// <summary>
    /// Dodaje nagłówki autoryzacji i informacje o systemie.
    /// </summary>
    /// <param name="aClient"></param>
    public static void AddCredentials(ref HttpClient aClient)
    {
        // The registry lookup runs once per process. A missing key or value raises an exception
        // that leaves "??" in the cache, and the lookup is not tried again.
        if (systemVersion == null)
        {
            try
            {
                string keyName = @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion";
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey sk = rk.OpenSubKey(keyName);
                systemVersion = sk.GetValue("ProductName").ToString();
            }
            catch
            {
                systemVersion = "??";
            }
        }
        // Reads the static token at call time, so a client created after ObtainToken carries the
        // renewed token. The remaining headers send a fixed type string, the app version, the
        // cached product name, the two-letter UI language such as "pl", and the app ID.
        aClient.DefaultRequestHeaders.Add("Authorization", "JWT " + token);
        aClient.DefaultRequestHeaders.Add("mType", "Windows 7");
        aClient.DefaultRequestHeaders.Add("mVersion", Analitycs.GetAppVersion(true));
        aClient.DefaultRequestHeaders.Add("mSystemVersion", systemVersion);
        aClient.DefaultRequestHeaders.Add("mLanguage", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
        aClient.DefaultRequestHeaders.Add("mGUID", AppPrivateData.appPrivateData.AppID);
    }

    /// <summary>
    /// Uzyskuje dane o użytkowniku.
    /// </summary>
    public static async System.Threading.Tasks.Task GetUserData()
    {
        // Fetches the user profile and sets App's student or teacher flag from it. Non-OK replies,
        // 401 included, are retried up to three times without renewing the token, after which the
        // method ends silently; every exception is swallowed.
        try
        {
            HttpResponseMessage response = null;
            for (int tryCounter = 0; tryCounter < 3; tryCounter++)
            {
                var aHandler = new System.Net.Http.HttpClientHandler();
                aHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Automatic;
                var aClient = new System.Net.Http.HttpClient(aHandler);
                aClient.DefaultRequestHeaders.ExpectContinue = false;
                AddCredentials(ref aClient);

                response = await aClient.GetAsync(App.currentServerApi + "v2/user/",
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var json = System.Json.JsonValue.Parse(await response.Content.ReadAsStringAsync());
                    try
                    {
                        // profile_type 1 marks a student and 2 a teacher; any other number sets
                        // neither flag and leaves both as they were.
                        int accountType = Int32.Parse(Courses.GetJSONValue(json, "profile_type", false));
                        switch (accountType)
                        {
                            case 1:
                                {
                                    App.user_is_school_student = true;
                                    break;
                                }
                            case 2:
                                {
                                    App.user_is_school_teacher = true;
                                    break;
                                }
                            default: { break; }
                        }
                        break;
                    }
                    catch
                    {
                        // Reached when profile_type is missing or not an integer: the boolean
                        // fields is_school_student and is_school_teacher then set both flags
                        // directly.
                        App.user_is_school_student = Courses.GetJSONBool(json, "is_school_student");
                        App.user_is_school_teacher = Courses.GetJSONBool(json, "is_school_teacher");
                        break;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sprawdza i zamyka inne sesje.
    /// </summary>
    /// <returns>Informacja o powodzeniu.</returns>
    public static async System.Threading.Tasks.Task<bool> CheckAndCloseOtherSessions()
    {                
        // Returns true when another session stays active, and false when there is none or the user
        // closed it. Not reaching the server, after three non-OK replies or an exception, also
        // yields false; non-OK replies are retried without token renewal.
        try
        {
            HttpResponseMessage response = null;
            for (int tryCounter = 0; tryCounter < 3; tryCounter++)
            {
                var aHandler = new System.Net.Http.HttpClientHandler();
                aHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Automatic;
                var aClient = new System.Net.Http.HttpClient(aHandler);
                aClient.DefaultRequestHeaders.ExpectContinue = false;
                AddCredentials(ref aClient);

                response = await aClient.GetAsync(App.currentServerApi + "v2/user/multiple_login",
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var json = System.Json.JsonValue.Parse(await response.Content.ReadAsStringAsync());
                    // show_multiple_login tells whether the account is logged in elsewhere.
                    bool isLogged = Courses.GetJSONBool(json, "show_multiple_login");
                    if (isLogged)
                    {
                        if (System.Windows.MessageBox.Show("Jesteś już zalogowany w innym urządzeniu. " + 
                            "Czy zakończyć inne sesje i zalogować w pridaZa?", Local.LK("LoginMessage"),System.Windows.MessageBoxButton.YesNo) ==
                            System.Windows.MessageBoxResult.Yes)
                        {
                            // Closing the other sessions counts as done only when the reply parses
                            // with status "OK"; any other outcome, like answering No, returns
                            // true.
                            JWTResponse presponse = await PostJSONData("user/multiple_login", "{}", true);
                            if (presponse.isSuccess)
                            {
                                var pjson = System.Json.JsonValue.Parse(presponse.data);
                                string status = Courses.GetJSONValue(pjson, "status", false);
                                if (status == "OK") return false;
                            }                        
                        }
                        return true;
                    }
                    // isLogged is always false here, so this returns false.
                    return isLogged;
                }
            }
        }
        catch
        {
        }
        return false;
    }


    /// <summary>
    /// Logowanie za pomocą tokena.
    /// </summary>
    /// <param name="tmptoken">Token.</param>
    /// <returns>Info.</returns>
    public static async System.Threading.Tasks.Task<bool> LoginByToken(string tmptoken)
    {
        // Exchanges a refresh token for a JWT and a new refresh token and stores both, so the next
        // renewal through ObtainToken uses the new refresh token. On an unsuccessful status the
        // server's body text is shown to the user before returning false; exceptions, such as a
        // reply that is not JSON, return false without a message.
        try
        {
            JWTResponse response = await PostJSONData("jwt/get_by_refresh",
                "{\"refresh_token\":\"" + tmptoken + "\"}", false);
            if (!response.isSuccess)
            {
                MessageBox.Show(response.data, "Cannot login: " + App.currentServerApi,
                    MessageBoxButton.OK,MessageBoxImage.Asterisk);
                return false;
            }
            JsonValue json = System.Json.JsonValue.Parse(response.data);
            token = Courses.GetJSONValue(json, "token", false);
            refreshToken = Courses.GetJSONValue(json, "refresh_token", false);
            tokenType = tokenType.deeplink;
            return (token.Length>0);
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Rozwiązuje deeplink.
    /// </summary>
    /// <param name="murl">Adres do zadania.</param>
    /// <returns>Otrzymany adres lub null.</returns>
    public static async System.Threading.Tasks.Task<string> Deeplink(string murl)
    {
        // Returns null when GetData returns null (no token) or the status is unsuccessful, and
        // otherwise the url field's value; a parse error is not caught and reaches the caller.
        JWTResponse response = await GetData(murl);
        if (response != null && response.isSuccess)
        {
            JsonValue json = System.Json.JsonValue.Parse(response.data);
            string url = Courses.GetJSONValue(json, "url", false);
            return url;
        }
        return null;
    }

    /// <summary>
    /// Logowanie za pomocą odpowiedniego adresu.
    /// </summary>
    /// <param name="url">Adres docelowy.</param>
    /// <returns>Info.</returns>
    public static async System.Threading.Tasks.Task<bool> AutoLog2mCourser(
        string url)
    {
        // Gets a refresh token, sending expiration_time 900 as a string, and passes the server's
        // login-by-refresh address to Process.Start with url as the next page. Both query values
        // are URL-encoded, so a next address containing '&' or '?' stays a single parameter.
        try
        {
            JWTResponse response = await PostJSONData("jwt/get_refresh_by_jwt",
                "{\"expiration_time\":\"900\"}", true);
            if (!response.isSuccess) return false;
            JsonValue json = System.Json.JsonValue.Parse(response.data);
            string mtoken = Courses.GetJSONValue(json, "refresh_token", false);
            string burl = App.currentServerAddress + "/accounts/login/by_refresh?token=" +
                WebUtility.UrlEncode(mtoken) + "&next=" + WebUtility.UrlEncode(url);
            System.Diagnostics.Process.Start(burl);
            // true means only that the address was handed to Process.Start, not that the login in
            // the browser succeeded.
            return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Pobiera adres przekierowania i otwiera go w przeglądarce.
    /// </summary>
    /// <param name="murl">Adres do zadania.</param>
    /// <returns>Otrzymany adres lub null.</returns>
    public static async System.Threading.Tasks.Task<string> CrossPage(string murl)
    {
        // Same request path as Deeplink, but reads redirection_url and also opens it.
        JWTResponse response = await GetData(murl);
        if (response != null && response.isSuccess)
        {
            JsonValue json = System.Json.JsonValue.Parse(response.data);
            string url = Courses.GetJSONValue(json, "redirection_url", false);
            // Only an absolute http or https address is opened; the url is returned even when it
            // is empty or was not opened.
            if (url != null && url.Length > 0 && IsWebUrl(url)) System.Diagnostics.Process.Start(url);
            return url;
        }
        return null;
    }

    /// <summary>
    /// Sprawdza, czy adres jest bezwzględnym adresem http lub https.
    /// </summary>
    /// <param name="url">Adres.</param>
    /// <returns>Czy adres jest adresem strony www.</returns>
    private static bool IsWebUrl(string url)
    {
        // A relative path such as "page/2" fails the absolute parse, and a file or mailto address
        // fails the scheme check; both give false.
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}


}
