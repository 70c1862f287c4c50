using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BmcKit
{
    // The check for a newer release ("检查更新"). It asks the site of the current language for
    // /bmckit/latest.json, once, with a GET; the reply is the site's own {"version","url","notes"}
    // or a GitHub release ({"tag_name","html_url","body"}). Nothing is downloaded: a newer
    // version only offers its page, and only a page on the publisher's sites.
    public static class Updates
    {
        // The publisher's release pages on GitHub, which GitHub's release format points at.
        private const string Releases = "/torbelix/BMCKit/releases/";

        private static string endpointOverride;
        public static string Endpoint                           // where the latest version is read
        {
            get { return endpointOverride ?? DefaultEndpoint(L.Current); }
            // Same rule as Feedback.Endpoint: either language's default clears the override.
            set { endpointOverride = (value == DefaultEndpoint(LanguageMode.Chinese) || value == DefaultEndpoint(LanguageMode.English)) ? null : value; }
        }

        public static string DefaultEndpoint(LanguageMode language)
        {
            return "https://" + Brand.SiteFor(language) + "/bmckit/latest.json";
        }

        // Asks the site. Any failure comes back in Problem, never as "up to date".
        public static UpdateInfo Check(string current, int timeout)
        {
            Uri uri = new Uri(Endpoint);
            // Same rule as feedback: https, or plain http to this machine only.
            if (!Feedback.Allowed(uri)) return new UpdateInfo { Problem = L.T("更新地址不是 HTTPS，已停止检查。", "The update address is not HTTPS; nothing was checked.") };
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/json";
                request.UserAgent = "BMCKit/" + current;
                request.Timeout = request.ReadWriteTimeout = timeout;
                // Allowed saw only the first address, so a redirect is not followed.
                request.AllowAutoRedirect = false;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return Read(response, current);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse) using (ex.Response) return Read((HttpWebResponse)ex.Response, current);
                return new UpdateInfo { Problem = NetworkProblem(ex) };
            }
            catch (IOException ex) { return new UpdateInfo { Problem = ex.Message }; }
            catch (InvalidOperationException ex) { return new UpdateInfo { Problem = ex.Message }; }
            catch (NotSupportedException ex) { return new UpdateInfo { Problem = ex.Message }; }
        }

        private static UpdateInfo Read(HttpWebResponse response, string current)
        {
            int status = (int)response.StatusCode;
            // A 3xx, a missing page or a server error is a failed check.
            if (status < 200 || status >= 300)
                return new UpdateInfo { Problem = L.F("更新网站回应 HTTP {0}。", "The update site answered HTTP {0}.", status) };
            string body;
            try { using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) body = reader.ReadToEnd(); }
            catch (Exception ex) { return new UpdateInfo { Problem = ex.Message }; }
            return Parse(body, current);
        }

        private static string NetworkProblem(WebException ex)
        {
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                    return L.T("无法连接更新网站，电脑可能没有连接外网。", "Could not reach the update site; this computer may be offline.");
                case WebExceptionStatus.Timeout:
                    return L.T("连接更新网站超时。", "The connection to the update site timed out.");
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return L.T("无法建立安全的 HTTPS 连接（证书或加密协议问题）。", "A secure HTTPS connection could not be made (certificate or protocol problem).");
                default:
                    return ex.Message;
            }
        }

        // Reads the site's reply and compares its version with current.
        public static UpdateInfo Parse(string json, string current)
        {
            Dictionary<string, object> reply;
            try { reply = new JavaScriptSerializer().DeserializeObject(json ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { reply = null; }
            catch (InvalidOperationException) { reply = null; }
            Func<string, string> field = name => reply != null && reply.ContainsKey(name) && reply[name] is string ? ((string)reply[name]).Trim() : "";
            // The site's own "version", else GitHub's tag ("v1.6.1").
            string latest = field("version");
            if (latest.Length == 0) latest = field("tag_name").TrimStart('v', 'V');
            int[] theirs = Numbers(latest), ours = Numbers(current);
            // A sign-in page, a filter page or a reply without a version is no answer at all.
            if (theirs == null || ours == null)
                return new UpdateInfo { Problem = L.T("更新网站的回应不是版本信息，可能被网络代理或登录页拦截。",
                                                      "The reply held no version; a proxy or sign-in page may have intercepted it.") };
            // GitHub's "url" is its API address; the release page is "html_url".
            string page = field("html_url");
            if (page.Length == 0) page = field("url");
            string notes = field("notes");
            if (notes.Length == 0) notes = field("body");
            return new UpdateInfo { Latest = latest, Newer = Compare(theirs, ours) > 0, Page = PageLink(page), Notes = notes };
        }

        // "1.6.0" → {1, 6, 0}; null when any part is not a number.
        private static int[] Numbers(string version)
        {
            string[] parts = (version ?? "").Split('.');
            int[] numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i])) return null;
            return numbers;
        }

        // Missing parts count as 0, so 1.6 and 1.6.0 are the same version.
        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        // The page to open for a download: only an HTTPS page on the publisher's sites (either
        // language's site or a host under it, or its release pages on GitHub), tagged as coming
        // from the app. Anything else gives "".
        public static string PageLink(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return "";
            string host = uri.Host.ToLowerInvariant();
            bool own = new[] { LanguageMode.Chinese, LanguageMode.English }.Select(l => Brand.SiteFor(l).ToLowerInvariant()).Any(site => host == site || host.EndsWith("." + site, StringComparison.Ordinal))
                       || (host == "github.com" && uri.AbsolutePath.StartsWith(Releases, StringComparison.OrdinalIgnoreCase));
            if (!own) return "";
            // The tag goes into the query, in front of any #fragment.
            int hash = url.IndexOf('#');
            string head = hash < 0 ? url : url.Substring(0, hash), fragment = hash < 0 ? "" : url.Substring(hash);
            return head + (head.Contains("?") ? "&" : "?") + Brand.Tracking + fragment;
        }
    }
}
