using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BmcKit.Tests
{
    // Feedback.Send and Updates.Check against the program's own MockHttpServer on 127.0.0.1;
    // the endpoints are put back after each test.
    public class FeedbackUpdateTests : IDisposable
    {
        private readonly string feedbackEndpoint = Feedback.Endpoint, updateEndpoint = Updates.Endpoint;

        public void Dispose() { Feedback.Endpoint = feedbackEndpoint; Updates.Endpoint = updateEndpoint; }

        private static string Site(string path) { return "https://" + Brand.SiteFor(LanguageMode.Chinese) + path; }

        private static FeedbackResult Send(MockHttpServer site, string reply, out FeedbackItem item)
        {
            Feedback.Endpoint = "http://127.0.0.1:" + site.Port + "/api/feedback";
            site.Reply = reply;
            item = Feedback.Create(false, "no peer frames", "");
            return Feedback.Send(item, 5000);
        }

        [Fact]
        public void SendPostsTheReportAndShowsTheSitesReference()
        {
            using (var site = new MockHttpServer())
            {
                FeedbackItem item;
                var sent = Send(site, "HTTP/1.1 201 Created\r\nContent-Type: application/json\r\n\r\n{\"ok\":true,\"id\":\"FB-20261215-0001\"}", out item);
                Assert.True(sent.Sent);
                Assert.Equal("FB-20261215-0001", sent.Reference);
                Assert.StartsWith("POST /api/feedback HTTP/1.1", site.Requests.Single());
                Assert.EndsWith(Feedback.Json(item), site.Requests.Single());
                // Accepted without an id: the report's own Id is the reference.
                var bare = Send(site, "HTTP/1.1 200 OK\r\n\r\n{\"ok\": true}", out item);
                Assert.True(bare.Sent);
                Assert.Equal(item.Id, bare.Reference);
            }
        }

        [Fact]
        public void SendCountsNothingButAnOkReplyAsSent()
        {
            using (var site = new MockHttpServer())
            {
                FeedbackItem item;
                // A sign-in page with 200, an ok:false with 200, and a redirect that is not followed.
                var portal = Send(site, "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n<html>ok</html>", out item);
                var notOk = Send(site, "HTTP/1.1 200 OK\r\n\r\n{\"ok\":false,\"id\":\"FB-1\"}", out item);
                var moved = Send(site, "HTTP/1.1 302 Found\r\nLocation: http://127.0.0.1:1/\r\n\r\n{\"ok\":true}", out item);
                Assert.Equal(3, site.Requests.Count);
                foreach (var r in new[] { portal, notOk, moved }) { Assert.False(r.Sent); Assert.NotEqual("", r.Problem); }
                Assert.Equal(302, moved.Status);
                // 4xx shows the site's reason; 5xx does not.
                var rejected = Send(site, "HTTP/1.1 400 Bad Request\r\n\r\n{\"ok\":false,\"error\":\"message_required\"}", out item);
                var down = Send(site, "HTTP/1.1 503 Service Unavailable\r\n\r\n{\"ok\":false,\"error\":\"maintenance\"}", out item);
                Assert.Contains("HTTP 400", rejected.Problem);
                Assert.Contains("message_required", rejected.Problem);
                Assert.Contains("HTTP 503", down.Problem);
                Assert.DoesNotContain("maintenance", down.Problem);
            }
        }

        [Fact]
        public void SendReadsRetryAfterAsWholeSecondsOnly()
        {
            using (var site = new MockHttpServer())
            {
                FeedbackItem item;
                var zero = Send(site, "HTTP/1.1 429 Too Many Requests\r\nRetry-After: 0\r\n\r\n{}", out item);
                var date = Send(site, "HTTP/1.1 429 Too Many Requests\r\nRetry-After: Wed, 21 Oct 2026 07:28:00 GMT\r\n\r\n{}", out item);
                Assert.Equal(1, zero.RetryAfter);
                Assert.Equal(60, date.RetryAfter);
                Assert.False(zero.Sent || date.Sent);
            }
        }

        [Fact]
        public void SendWithoutASiteOrOverPlainHttpToAnotherComputerFails()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int dead = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Feedback.Endpoint = "http://127.0.0.1:" + dead + "/api/feedback";
            var offline = Feedback.Send(Feedback.Create(false, "x", ""), 5000);
            Assert.False(offline.Sent);
            Assert.Equal(0, offline.Status);
            Assert.NotEqual("", offline.Problem);
            // Refused before any connection: no traffic leaves the machine.
            Feedback.Endpoint = "http://" + Brand.SiteFor(LanguageMode.Chinese) + "/api/feedback";
            var plain = Feedback.Send(Feedback.Create(false, "x", ""), 5000);
            Assert.Contains("HTTPS", plain.Problem);
            Assert.Equal(0, plain.Status);
        }

        [Fact]
        public void EmptyMessageIsRefusedByCheck()
        {
            Assert.NotEqual("", Feedback.Check(Feedback.Create(false, "  \r\n ", "")));
            Assert.NotEqual("", Feedback.Check(Feedback.Create(false, "x", new string('c', Feedback.MaxContact + 1))));
            Assert.Equal("", Feedback.Check(Feedback.Create(true, new string('m', Feedback.MaxMessage), "")));
        }

        [Fact]
        public void ParseComparesVersionsAsNumbers()
        {
            var ahead = Updates.Parse("{\"version\":\"1.10.0\",\"url\":\"" + Site("/bmckit/") + "\",\"notes\":\"n\"}", "1.9.0");
            Assert.True(ahead.Newer);
            Assert.Equal("1.10.0", ahead.Latest);
            Assert.Equal(Site("/bmckit/?utm_source=bmckit&utm_medium=app"), ahead.Page);
            Assert.Equal("n", ahead.Notes);
            var shortForm = Updates.Parse("{\"version\":\"1.6\"}", "1.6.0");
            Assert.False(shortForm.Newer);
            Assert.Equal("", shortForm.Problem);
            var github = Updates.Parse("{\"url\":\"https://api.github.com/repos/torbelix/BMCKit/releases/1\",\"html_url\":\"https://github.com/torbelix/BMCKit/releases/tag/v2.0.0\",\"tag_name\":\"v2.0.0\",\"body\":\"b\"}", "1.6.0");
            Assert.True(github.Newer);
            Assert.Equal("2.0.0", github.Latest);
            Assert.Equal("https://github.com/torbelix/BMCKit/releases/tag/v2.0.0?utm_source=bmckit&utm_medium=app", github.Page);
            Assert.Equal("b", github.Notes);
            // No version, a version that is not one, or no JSON: a problem, never "up to date".
            foreach (var reply in new[] { "{\"url\":\"x\"}", "{\"version\":\"1.7.0-beta\"}", "[\"1.7.0\"]", "<html>sign in</html>", "" })
            {
                var bad = Updates.Parse(reply, "1.6.0");
                Assert.False(bad.Newer, reply);
                Assert.NotEqual("", bad.Problem);
            }
        }

        [Fact]
        public void PageLinkOpensOnlyHttpsPagesOfThePublisher()
        {
            string host = Brand.SiteFor(LanguageMode.Chinese), other = Brand.SiteFor(LanguageMode.English);
            Assert.Equal("https://dl." + other + "/a?utm_source=bmckit&utm_medium=app", Updates.PageLink("https://dl." + other + "/a"));
            Assert.Equal("https://" + host + "/a?b=1&utm_source=bmckit&utm_medium=app#c", Updates.PageLink("https://" + host + "/a?b=1#c"));
            foreach (var url in new[] { "http://" + host + "/", "https://" + host + ".evil.example/", "https://evil" + host + "/",
                                        "https://github.com/someone/BMCKit/releases/tag/v9", "ftp://" + host + "/", "/bmckit/", "" })
                Assert.Equal("", Updates.PageLink(url));
        }

        [Fact]
        public void CheckAsksTheSiteOnceAndReportsFailures()
        {
            using (var site = new MockHttpServer())
            {
                Updates.Endpoint = "http://127.0.0.1:" + site.Port + "/bmckit/latest.json";
                site.Reply = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n\r\n{\"version\":\"1.6.0\"}";
                var same = Updates.Check("1.6.0", 5000);
                Assert.False(same.Newer);
                Assert.Equal("", same.Problem);
                Assert.StartsWith("GET /bmckit/latest.json HTTP/1.1", site.Requests.Single());
                Assert.Contains("User-Agent: BMCKit/1.6.0", site.Requests.Single());
                site.Reply = "HTTP/1.1 404 Not Found\r\n\r\n{\"version\":\"9.0.0\"}";
                var missing = Updates.Check("1.6.0", 5000);
                site.Reply = "HTTP/1.1 301 Moved Permanently\r\nLocation: http://127.0.0.1:1/\r\n\r\n";
                var moved = Updates.Check("1.6.0", 5000);
                Assert.Contains("HTTP 404", missing.Problem);
                Assert.Contains("HTTP 301", moved.Problem);
                Assert.False(missing.Newer || moved.Newer);
            }
            Updates.Endpoint = "http://" + Brand.SiteFor(LanguageMode.Chinese) + "/bmckit/latest.json";
            Assert.Contains("HTTPS", Updates.Check("1.6.0", 1000).Problem);
        }

        [Fact]
        public void SettingsPointBothEndpointsAtThisMachineOnly()
        {
            string saved = Settings.Location;
            Settings.Location = Path.Combine(Path.GetTempPath(), "BMCKit-settings-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(Settings.Location, "Language=English\r\nFeedbackEndpoint=http://127.0.0.1:8080/api/feedback\r\nUpdateEndpoint=http://127.0.0.1:8080/bmckit/latest.json\r\n");
                Settings.LoadEndpoints();
                Assert.Equal("http://127.0.0.1:8080/api/feedback", Feedback.Endpoint);
                Assert.Equal("http://127.0.0.1:8080/bmckit/latest.json", Updates.Endpoint);
                // Setting a default clears the override, so the endpoint follows the language again.
                Updates.Endpoint = Updates.DefaultEndpoint(LanguageMode.English);
                Assert.Equal(Updates.DefaultEndpoint(L.Current), Updates.Endpoint);
                Feedback.Endpoint = Feedback.DefaultEndpoint(LanguageMode.English);
                // Plain http to another computer and junk are ignored; the first usable line wins.
                File.WriteAllText(Settings.Location, "FeedbackEndpoint=http://192.0.2.1/api/feedback\r\nFeedbackEndpoint=nonsense\r\n"
                    + "UpdateEndpoint=http://" + Brand.SiteFor(LanguageMode.Chinese) + "/bmckit/latest.json\r\nFeedbackEndpoint=http://[::1]:9/api/feedback\r\n");
                Settings.LoadEndpoints();
                Assert.Equal("http://[::1]:9/api/feedback", Feedback.Endpoint);
                Assert.Equal(Updates.DefaultEndpoint(L.Current), Updates.Endpoint);
            }
            finally
            {
                File.Delete(Settings.Location);
                Settings.Location = saved;
            }
        }
    }
}
