/*
 * Both tests change static settings (the feedback and update endpoints and the UI language), so
 * the originals are captured in fields when the instance is built and Dispose puts them back. Each
 * test picks English first, so the expected strings match. Each gives the mock server a canned raw
 * HTTP reply, starts the action with PerformClick, and asserts only after Pump's condition holds.
 * It then checks both what the window shows and the exact request line the server recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    // The feedback dialog's Submit and the main window's update button against the program's own
    // MockHttpServer on 127.0.0.1; the endpoints are put back after each test.
    public class FeedbackUpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so these fields hold whatever the endpoints
        /// were just before that test ran.
        /// </summary>
        private readonly string feedbackEndpoint = Feedback.Endpoint, updateEndpoint = Updates.Endpoint;

        /// <summary>
        /// xUnit calls Dispose after each test even when an assertion failed. The language is reset
        /// to Chinese, not to a captured value.
        /// </summary>
        public void Dispose() { Feedback.Endpoint = feedbackEndpoint; Updates.Endpoint = updateEndpoint; L.Use(LanguageMode.Chinese); }

        [Fact]
        public void SubmitPostsTheReportAndShowsTheSitesReference()
        {
            L.Use(LanguageMode.English);
            using (var site = new MockHttpServer())
            using (var dialog = new FeedbackDialog())
            {
                // Uses the mock server's port. The path here must match the POST line asserted
                // below.
                Feedback.Endpoint = "http://127.0.0.1:" + site.Port + "/api/feedback";
                // A 201 reply whose JSON id field becomes the reference shown in StateText.
                site.Reply = "HTTP/1.1 201 Created\r\nContent-Type: application/json\r\n\r\n{\"ok\":true,\"id\":\"FB-20261215-0001\"}";
                dialog.Show();
                Application.DoEvents();
                dialog.MessageText.Text = "no peer frames";
                dialog.SubmitButton.PerformClick();
                // Submit finishes asynchronously, so the text is checked only once LastResult has
                // been set.
                Pump(() => dialog.LastResult != null);
                Assert.Equal("Sent. Thank you! Reference: FB-20261215-0001", dialog.StateText.Text);
                Assert.False(dialog.SubmitButton.Visible);
                Assert.StartsWith("POST /api/feedback HTTP/1.1", site.Requests.Single());
                // The body must be exactly what Feedback.Json builds from the dialog's Last
                // report, which ties the wire format to that method rather than to a literal.
                Assert.EndsWith(Feedback.Json(dialog.Last), site.Requests.Single());
            }
        }

        [Fact]
        public void UpdateButtonOffersTheDownloadPageAndAdminButtonFollowsRights()
        {
            L.Use(LanguageMode.English);
            OnUiContext(() =>
            {
                using (var site = new MockHttpServer())
                using (var form = new MainForm(true))
                {
                    form.Show();
                    Application.DoEvents();
                    // The admin button is shown only when the process lacks admin rights, however
                    // the test runner was started.
                    Assert.Equal(!Backend.IsAdmin(), form.admin.Visible);
                    Updates.Endpoint = "http://127.0.0.1:" + site.Port + "/bmckit/latest.json";
                    string page = "https://" + Brand.SiteFor(LanguageMode.English) + "/bmckit/";
                    site.Reply = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n\r\n{\"version\":\"1.7.0\",\"url\":\"" + page + "\"}";
                    var launched = new List<string>();
                    string shown = null;
                    // Records the launched target instead of starting anything.
                    form.LaunchOverride = (file, arguments) => launched.Add(file);
                    // Captures the message and answers with canOpen, so the offer is accepted
                    // whenever one is made and no message box blocks the test.
                    form.UpdatePromptOverride = (message, canOpen) => { shown = message; return canOpen; };
                    form.updateButton.PerformClick();
                    // The button being enabled again marks the end of the check, which keeps later
                    // asserts from racing it.
                    Pump(() => shown != null && form.updateButton.Enabled);
                    Assert.StartsWith("Version 1.7.0 is available (this is 1.6.0).", shown);
                    // The page from the JSON is opened exactly once, with the tracking query
                    // parameters appended.
                    Assert.Equal(new[] { page + "?utm_source=bmckit&utm_medium=app" }, launched);
                    Assert.StartsWith("GET /bmckit/latest.json", site.Requests.Single());
                }
            });
        }
    }
}
