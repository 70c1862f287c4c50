/*
 * Collects a problem report or suggestion, checks it, and posts it as JSON to the feedback
 * service, with e-mail and clipboard as fallbacks. Feedback.Create fills in the app version, a
 * Windows description and the interface language. Send turns the HTTP status, the reply body or
 * the network error into a FeedbackResult. The dialog runs the send on a pool thread and hands the
 * result back to the UI thread through BeginInvoke and Finish. Last and LastResult carry the
 * previous attempt, so a retry can keep its Id and the fallbacks send the same report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BmcKit
{
    // How to send a problem report or a suggestion ("问题与建议"), shared by the Chinese
    // and the English build. The report goes over HTTPS to the site the matching build
    // points at; the address shown underneath is a contact address for mail.
    //
    // A customer must never lose a report because of a network problem on site: a failed
    // send is explained, and the text can be copied or mailed instead.
    public static class Feedback
    {
        public const string Address = "feedback@kitsite-cn.example";   // contact address for mailed reports
        /// <summary>
        /// Also used as the TextBox MaxLength of the dialog, so typing and Check agree on the
        /// limit.
        /// </summary>
        public const int MaxMessage = 5000;
        /// <summary>
        /// Likewise the MaxLength of the contact box.
        /// </summary>
        public const int MaxContact = 200;

        /// <summary>
        /// Null means the endpoint follows the current interface language; a value pins one
        /// address.
        /// </summary>
        private static string endpointOverride;
        internal static string Endpoint                          // the site this build reports to
        {
            get { return endpointOverride ?? DefaultEndpoint(L.Current); }
            // Assigning either language's default clears the override rather than storing it, so a
            // later language switch still changes the site reported to.
            set { endpointOverride = (value == DefaultEndpoint(LanguageMode.Chinese) || value == DefaultEndpoint(LanguageMode.English)) ? null : value; }
        }

        public static string DefaultEndpoint(LanguageMode language)
        {
            // The scheme is fixed to https here, so a default endpoint always passes Allowed.
            return "https://" + Brand.SiteFor(language) + "/api/feedback";
        }

        public static string AppVersion
        {
            get { Version v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        public static FeedbackItem Create(bool suggestion, string message, string contact)
        {
            // Null input becomes empty and both texts are trimmed, so a message of only spaces
            // fails Check and the limits apply to the trimmed length.
            return new FeedbackItem
            {
                Kind = suggestion ? "suggestion" : "problem",
                Message = (message ?? "").Trim(),
                Contact = (contact ?? "").Trim(),
                Version = AppVersion,
                Windows = WindowsVersion(),
                Language = L.Current == LanguageMode.English ? "en" : "zh",
            };
        }

        public static string Check(FeedbackItem item)
        {
            // An empty string means the item is valid; any other value is the message to show.
            if (item.Message.Length == 0) return L.T("请填写内容。", "Please describe the problem or suggestion.");
            if (item.Message.Length > MaxMessage)
                return L.F("内容不能超过 {0} 字。", "Please keep it under {0} characters.", MaxMessage);
            if (item.Contact.Length > MaxContact)
                return L.F("联系方式不能超过 {0} 字。", "The contact must be under {0} characters.", MaxContact);
            return "";
        }

        public static string WindowsVersion()
        {
            try
            {
                // Windows 11 的 ProductName 仍写着 Windows 10，只有看 build 编号
                // （22000 起）才分得出是哪一个系统。
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // Without the registry key, the runtime's own version string is reported.
                    if (key == null) return Environment.OSVersion.VersionString;
                    string product = Convert.ToString(key.GetValue("ProductName") ?? "Windows");
                    // DisplayVersion is preferred, with ReleaseId as the older name for the same
                    // thing, else nothing.
                    string display = Convert.ToString(key.GetValue("DisplayVersion") ?? key.GetValue("ReleaseId") ?? "");
                    string build = Convert.ToString(key.GetValue("CurrentBuild") ?? key.GetValue("CurrentBuildNumber") ?? "");
                    object ubr = key.GetValue("UBR");
                    int number;
                    // For ProductName "Windows 10 Pro" and CurrentBuild "22631", the name becomes
                    // "Windows 11 Pro"; a build that is not a number leaves the name as it is.
                    if (int.TryParse(build, out number) && number >= 22000) product = product.Replace("Windows 10", "Windows 11");
                    // With display "23H2", build "22631" and UBR 2861 the result is "Windows 11
                    // Pro 23H2 (22631.2861)"; with no build there are no parentheses, and the UBR
                    // only ever follows a build.
                    return (product + " " + display).Trim() + (build.Length > 0 ? " (" + build + (ubr != null ? "." + ubr : "") + ")" : "");
                }
            }
            catch (Exception) { return Environment.OSVersion.VersionString; }
        }

        // Every value is sent as a JSON string.
        public static string Json(FeedbackItem item)
        {
            // Fields are written in this order; a null value is written as an empty string by
            // Quote.
            string[][] fields =
            {
                new[] {"app", "BMCKit"},
                new[] {"version", item.Version},
                new[] {"kind", item.Kind},
                new[] {"message", item.Message},
                new[] {"contact", item.Contact},
                new[] {"windows", item.Windows},
                new[] {"language", item.Language},
                new[] {"id", item.Id},
            };
            // Produces one flat object such as {"app":"BMCKit","version":"1.4.2",...} with no
            // whitespace.
            return "{" + string.Join(",", fields.Select(f => Quote(f[0]) + ":" + Quote(f[1])).ToArray()) + "}";
        }

        private static string Quote(string s)
        {
            // Escapes quote, backslash and control characters; U+2028 and U+2029 are escaped as
            // well because JavaScript treats them as line ends. Other non-ASCII text passes
            // through and is UTF-8 encoded at send time.
            StringBuilder result = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"') result.Append("\\\"");
                else if (c == '\\') result.Append("\\\\");
                else if (c == '\n') result.Append("\\n");
                else if (c == '\r') result.Append("\\r");
                else if (c == '\t') result.Append("\\t");
                else if (c < 0x20 || c == 0x2028 || c == 0x2029) result.Append("\\u").Append(((int)c).ToString("x4"));
                else result.Append(c);
            }
            return result.Append('"').ToString();
        }

        private static string JsonField(string json, string name)
        {
            // Only a string value of up to 200 characters or escapes matches; a longer value, a
            // number or a missing field gives "". The name is placed into the pattern unescaped.
            Match m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.){0,200})\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }

        // https only, except for a loopback server.
        internal static bool Allowed(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        }

        // Sends the report. A failure to send comes back in Problem.
        public static FeedbackResult Send(FeedbackItem item, int timeoutMs = 15000)
        {
            // Starts with Sent false, so any early return reports a failure.
            FeedbackResult result = new FeedbackResult();
            Uri uri = new Uri(Endpoint);
            if (!Allowed(uri)) { result.Problem = L.T("反馈地址不是 HTTPS，已停止发送。", "The feedback address is not HTTPS; nothing was sent."); return result; }
            // OR keeps the protocols already enabled for the process and adds TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // No byte order mark, so the body starts with "{".
            byte[] body = new UTF8Encoding(false).GetBytes(Json(item));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                request.UserAgent = "BMCKit/" + item.Version + " (" + item.Windows + ")";
                // Timeout bounds connecting and getting the response, ReadWriteTimeout each stream
                // read or write, so a whole send can take longer than timeoutMs.
                request.Timeout = request.ReadWriteTimeout = timeoutMs;
                // A redirect is not followed; its 3xx status reaches Read and falls into the "site
                // unavailable" branch.
                request.AllowAutoRedirect = false;
                // Sends the body with the headers instead of waiting for a 100 Continue reply
                // first.
                request.ServicePoint.Expect100Continue = false;
                // Must be set before GetRequestStream.
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return Read(response, result, item);
            }
            catch (WebException ex)
            {
                // Error statuses arrive as a WebException that still carries the response; those
                // go to Read so the status and the server's reason reach the user. Only failures
                // with no response at all become NetworkProblem text.
                if (ex.Response is HttpWebResponse) using (ex.Response) return Read((HttpWebResponse)ex.Response, result, item);
                result.Problem = NetworkProblem(ex);
                return result;
            }
            catch (IOException ex) { result.Problem = ex.Message; return result; }
            catch (InvalidOperationException ex) { result.Problem = ex.Message; return result; }
            catch (NotSupportedException ex) { result.Problem = ex.Message; return result; }
        }

        private static FeedbackResult Read(HttpWebResponse response, FeedbackResult result, FeedbackItem item)
        {
            // Recorded before the body is read, so the status is kept even if reading fails.
            result.Status = (int)response.StatusCode;
            string body = "";
            // A body that cannot be read stays empty, which makes a 2xx reply count as not coming
            // from the service.
            try { using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) body = reader.ReadToEnd(); } catch (Exception) { }
            // Both regular expressions below then scan at most 4096 characters.
            if (body.Length > 4096) body = body.Substring(0, 4096);   // guard against a wrong URL sending back a page
            // Success needs "ok": true somewhere in the body; a 2xx alone is not enough.
            bool success = Regex.IsMatch(body, "\"ok\"\\s*:\\s*true");
            if (result.Status >= 200 && result.Status < 300)
            {
                if (success)
                {
                    result.Sent = true;
                    result.Reference = JsonField(body, "id");
                    // If the service returns no id, the item's own Id is shown as the reference.
                    if (result.Reference.Length == 0) result.Reference = item.Id;
                    return result;
                }
                // HTTP 200 without the expected JSON: a login page, a corporate filter page.
                result.Problem = L.T("网站的回应不是反馈接口的格式，可能被网络代理或登录页拦截。",
                                     "The reply was not from the feedback service; a proxy or sign-in page may have intercepted it.");
                return result;
            }
            // The server's reason is looked up under "message", then "error", but only the 4xx
            // text uses it.
            string reason = JsonField(body, "message");
            if (reason.Length == 0) reason = JsonField(body, "error");
            // 429 is checked before the other 4xx codes; every remaining status, including 3xx and
            // 5xx, is reported as the site being unavailable.
            if (result.Status == 429)
            {
                int wait;
                // Only the whole-seconds form of Retry-After is read; a date, a missing header or
                // an unparsable value gives 60, and 0 or less becomes 1.
                result.RetryAfter = int.TryParse(response.Headers["Retry-After"], out wait) ? Math.Max(1, wait) : 60;
                // Seconds are rounded up to whole minutes: 61 gives (61+59)/60 = 2, 60 gives 1, 1
                // gives 1.
                result.Problem = L.F("提交太频繁，请 {0} 分钟后再试。", "Too many submissions; please try again in {0} min.", (result.RetryAfter + 59) / 60);
            }
            else if (result.Status >= 400 && result.Status < 500)
                result.Problem = L.F("网站未接受这条反馈（HTTP {0}）{1}", "The site did not accept this feedback (HTTP {0}){1}", result.Status, reason.Length > 0 ? "：" + reason : "。");
            else
                result.Problem = L.F("网站暂时不可用（HTTP {0}）。", "The site is unavailable right now (HTTP {0}).", result.Status);
            return result;
        }

        private static string NetworkProblem(WebException ex)
        {
            // Common connection failures get a message naming the cause; any other status falls
            // back to the framework's own message.
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return L.T("找不到 kitsite-cn.example，电脑可能没有连接外网。", "kitsite.example could not be found; this computer may be offline.");
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return L.T("找不到系统设置的网络代理。", "The system proxy could not be found.");
                case WebExceptionStatus.ConnectFailure:
                    return L.T("无法连接 kitsite-cn.example，电脑可能没有连接外网。", "Could not connect to kitsite.example; this computer may be offline.");
                case WebExceptionStatus.Timeout:
                    return L.T("连接 kitsite-cn.example 超时。", "The connection to kitsite.example timed out.");
                case WebExceptionStatus.TrustFailure:
                // Certificate and protocol negotiation failures share one message.
                case WebExceptionStatus.SecureChannelFailure:
                    return L.T("无法建立安全的 HTTPS 连接（证书或加密协议问题）。", "A secure HTTPS connection could not be made (certificate or protocol problem).");
                default:
                    return ex.Message;
            }
        }

        private static Txt KindName(FeedbackItem item)
        {
            // Any kind other than "suggestion" is shown as a problem.
            return item.Kind == "suggestion" ? L.T("建议", "Suggestion") : L.T("问题", "Problem");
        }

        public static string Subject(FeedbackItem item)
        {
            // Used as the mail subject by MailLink.
            return L.F("管理口IP工具箱 {0} 反馈：{1}", "BMC Kit {0} feedback: {1}", item.Version, KindName(item));
        }

        public static string PlainText(FeedbackItem item)
        {
            // The same text goes to the clipboard and into the mail body; an empty contact is
            // shown as a dash so the line is never blank.
            return L.F("类型：{0}\r\n\r\n{1}\r\n\r\n联系方式：{2}\r\n软件：管理口IP工具箱 {3}\r\n系统：{4}\r\n界面语言：{5}\r\n编号：{6}",
                       "Type: {0}\r\n\r\n{1}\r\n\r\nContact: {2}\r\nApp: BMC Kit {3}\r\nWindows: {4}\r\nLanguage: {5}\r\nID: {6}",
                       KindName(item), item.Message, item.Contact.Length > 0 ? item.Contact : "—",
                       item.Version, item.Windows,
                       item.Language, item.Id);
        }

        // A report can also be sent by e-mail, so that one can be written with no network
        // connection. For a long message the link is shortened and the whole report is left
        // in the clipboard by the caller (shortened == true).
        public static string MailLink(FeedbackItem item, out bool shortened)
        {
            // Escaped once and reused in every candidate link below.
            string subject = Uri.EscapeDataString(Subject(item));
            string body = PlainText(item);
            string link = "mailto:" + Address + "?subject=" + subject + "&body=" + Uri.EscapeDataString(body);
            // The limit is on the escaped link, so non-ASCII text costs far more than its length:
            // one CJK character is three UTF-8 bytes and so nine characters, and 300 Chinese
            // characters alone add about 2700.
            shortened = link.Length > 1800;
            if (!shortened) return link;
            string note = L.T("\r\n\r\n（内容较长，已截断；完整内容已复制，可粘贴到这里。）",
                              "\r\n\r\n(Shortened; the full text was copied and can be pasted here.)");
            // Each pass cuts at least 50 characters or a fifth of what is left: 1000 gives 800,
            // 640, 512 and so on; 200 gives 150, 100, 50 and then 0.
            int keep = item.Message.Length;
            while (keep > 0)
            {
                keep = Math.Max(0, keep - Math.Max(50, keep / 5));
                // A copy with only the message cut, so contact, version and Id still reach the
                // mail.
                FeedbackItem shorter = new FeedbackItem
                {
                    Kind = item.Kind, Message = item.Message.Substring(0, keep) + "…", Contact = item.Contact,
                    Version = item.Version, Windows = item.Windows, Language = item.Language, Id = item.Id,
                };
                // The note is added only to shortened bodies.
                link = "mailto:" + Address + "?subject=" + subject + "&body=" + Uri.EscapeDataString(PlainText(shorter) + note);
                if (link.Length <= 1800) return link;
            }
            // Reached when even an empty message does not fit, for example because of a long
            // contact; the body then holds only the note, and the caller has copied the full text.
            return "mailto:" + Address + "?subject=" + subject + "&body=" + Uri.EscapeDataString(note.Trim());
        }
    }

    // The in-application form. If a report was not sent the dialog stays open, explains
    // why, and says what can be done instead.
    public sealed class FeedbackDialog : Form
    {
        internal readonly Segmented Kind = new Segmented();
        internal readonly TextBox MessageText = new TextBox();
        internal readonly TextBox ContactBox = new TextBox();
        internal readonly TextBox AddressBox = new TextBox();
        internal readonly FlatButton SubmitButton;
        internal readonly FlatButton CloseButton;
        internal readonly FlatButton MailButton;
        internal readonly FlatButton CopyButton;
        /// <summary>
        /// Hidden until the first ShowState; it holds the status text and the fallback row.
        /// </summary>
        internal readonly Card StatePanel;
        internal readonly TextBlock StateText;

        private readonly TextBlock problem;
        private readonly TextBlock details;
        /// <summary>
        /// The row with the mail and copy buttons and the address, shown only when ShowState offers
        /// a fallback.
        /// </summary>
        private readonly Control fallback;
        private readonly StackPanel stack;
        private readonly Panel footer;
        /// <summary>
        /// The client width never changes; Fit only recomputes the height.
        /// </summary>
        private readonly int width;
        /// <summary>
        /// Set from Submit until Finish, so a second click while a request is in flight does
        /// nothing.
        /// </summary>
        private bool sending;

        /// <summary>
        /// The item of the latest Submit; Mail and Copy use it so the fallback carries the report
        /// that was tried, including its Id.
        /// </summary>
        internal FeedbackItem Last;
        internal FeedbackResult LastResult;
        internal Func<FeedbackItem, FeedbackResult> SendOverride;     // tests only
        internal Func<string, bool> OpenOverride;                      // tests only
        /// <summary>
        /// Starts as a completed task, so waiting on it before any submit returns at once.
        /// </summary>
        internal Task Sending = Task.FromResult(0);
        /// <summary>
        /// The text last offered to the clipboard, kept even when copying fails.
        /// </summary>
        internal string CopiedText;

        public FeedbackDialog()
        {
            Text = L.T("问题反馈 · 管理口IP工具箱", "Feedback · BMC Kit");
            Font = Theme.Ui(10.0f);
            using (System.IO.Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Icon"))
            using (Icon icon = new Icon(source)) Icon = (Icon)icon.Clone();
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None; BackColor = Theme.Surface;
            width = Theme.S(600);
            // Text width inside the 28-unit side paddings, used at 361 to measure wrapped text
            // heights.
            int inner = width - Theme.S(56);

            stack = new StackPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = Theme.Pad(28, 22, 28, 8), Spacing = Theme.S(10) };
            TextBlock title = new TextBlock(L.T("问题反馈", "Feedback"), Theme.Ui(13.0f, FontStyle.Bold), Theme.Text);
            TextBlock lead = new TextBlock(L.T("遇到问题或有改进建议，写下来发给 TorbeLix。遇到问题时，请写明在哪一步、看到了什么提示。",
                                               "Tell TorbeLix about a problem or an idea. For a problem, say which step you were on and what the program showed."),
                                           Theme.Ui(10.0f), Theme.Muted);
            Kind.Items.Add(L.T("问题", "Problem")); Kind.Items.Add(L.T("建议", "Suggestion"));
            // Index 0 is a problem and index 1 a suggestion; Current depends on this order.
            Kind.Label = item => item.ToString(); Kind.SelectedIndex = 0; Kind.Relayout();

            MessageText.Multiline = true; MessageText.AcceptsReturn = true; MessageText.ScrollBars = ScrollBars.Vertical;
            MessageText.MaxLength = Feedback.MaxMessage; MessageText.Font = Theme.Ui(10.0f);
            FieldBox fieldMessage = new FieldBox(MessageText, null, 300) { Height = Theme.S(150), Margin = System.Windows.Forms.Padding.Empty };
            MessageText.Height = fieldMessage.Height - Theme.S(16);
            ContactBox.MaxLength = Feedback.MaxContact; ContactBox.Font = Theme.Ui(10.0f);
            Theme.Cue(ContactBox, L.T("联系方式（可选，邮箱或电话，便于回复你）", "Contact (optional: e-mail or phone, so we can reply)"));
            FieldBox fieldContact = new FieldBox(ContactBox, null, 300) { Margin = System.Windows.Forms.Padding.Empty };
            details = new TextBlock(L.F("会附带：管理口IP工具箱 {0} · {1} · 界面语言。不附带日志、IP 或 MAC。",
                                        "Also sent: BMC Kit {0} · {1} · interface language. No logs, IP or MAC addresses.",
                                        Feedback.AppVersion, Feedback.WindowsVersion()), Theme.Ui(9.0f), Theme.Muted);
            // The validation message: shown when Check fails and hidden again as soon as the
            // message text changes.
            problem = new TextBlock("", Theme.Ui(9.0f), Theme.Fore(Tone.Warn)) { Visible = false };

            // 邮件发送和复制只在发送失败时出现，作为备用。
            StatePanel = new Card { Fill = Theme.WarnPanel, Line = Color.Empty, Radius = Theme.S(10),
                                    Padding = Theme.Pad(14, 10, 14, 10), Spacing = Theme.S(8), Visible = false };
            StateText = new TextBlock("", Theme.Ui(9.5f), Theme.WarnPanelText);
            MailButton = new FlatButton(L.T("用邮件发送", "Send by e-mail"), ButtonKind.Secondary, "\uE715", ButtonSize.Small);
            CopyButton = new FlatButton(L.T("复制内容", "Copy text"), ButtonKind.Secondary, "\uE8C8", ButtonSize.Small);
            AddressBox.Text = Feedback.Address; AddressBox.ReadOnly = true; AddressBox.Font = Theme.Ui(9.5f);
            FieldBox fieldAddress = new FieldBox(AddressBox, null, 190) { Margin = System.Windows.Forms.Padding.Empty };
            fallback = Theme.Flow(MailButton, CopyButton, fieldAddress);
            StatePanel.Controls.Add(StateText); StatePanel.Controls.Add(fallback);

            // The order here is the top-to-bottom order on screen.
            stack.Controls.AddRange(new Control[] { title, lead, Kind, fieldMessage, fieldContact, details, problem, StatePanel });
            SubmitButton = new FlatButton(L.T("提交", "Submit"), ButtonKind.Primary, null, ButtonSize.Normal) { MinWidth = Theme.S(96) };
            CloseButton = new FlatButton(L.T("取消", "Cancel"), ButtonKind.Secondary, null, ButtonSize.Normal) { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(88) };
            SubmitButton.Margin = Theme.Pad(0, 0, 10, 0); CloseButton.Margin = System.Windows.Forms.Padding.Empty;
            Control actions = Theme.Bar(new Control[0], SubmitButton, CloseButton); actions.Dock = DockStyle.Fill;
            footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(64), BackColor = Theme.Surface, Padding = Theme.Pad(28, 0, 28, 8) };
            footer.Controls.Add(actions);
            Controls.Add(stack); Controls.Add(footer);
            // Esc triggers the close button, which ends the dialog with Cancel.
            CancelButton = CloseButton;
            SubmitButton.Click += (s, e) => Submit();
            MailButton.Click += (s, e) => Mail();
            CopyButton.Click += (s, e) => Copy();
            MessageText.TextChanged += delegate { if (problem.Visible) { problem.Visible = false; Fit(); } };

            // Only the six controls visible at start are summed, hence five spacings; the problem
            // text and the state panel are hidden and added later by Fit.
            int natural = stack.Padding.Vertical + stack.Spacing * 5 + title.GetPreferredSize(new Size(inner, 0)).Height
                          + lead.GetPreferredSize(new Size(inner, 0)).Height + Kind.Height + fieldMessage.Height
                          + fieldContact.Height + details.GetPreferredSize(new Size(inner, 0)).Height;
            ClientSize = new Size(width, natural + footer.Height);
            // Focus is set once the form is shown, since a control cannot take focus earlier.
            Shown += delegate { MessageText.Focus(); };
            Theme.Attach(this);
        }

        private void Fit()
        {
            // Before the form is shown the constructor's ClientSize stands.
            if (!Visible) return;
            ClientSize = new Size(width, stack.Measure(width) + footer.Height);
        }

        private FeedbackItem Current()
        {
            // Values are passed as typed; Create trims them.
            return Feedback.Create(Kind.SelectedIndex == 1, MessageText.Text, ContactBox.Text);
        }

        internal void Submit()
        {
            if (sending) return;
            FeedbackItem item = Current();
            // Failing validation shows the message and returns before Last or the Id are touched.
            string problem = Feedback.Check(item);
            if (problem.Length > 0)
            {
                this.problem.Text = problem;
                this.problem.Visible = true;
                Fit();
                MessageText.Focus();
                return;
            }
            // A retry of an unsent, unchanged report keeps the earlier identifier.
            if (Last != null && LastResult != null && !LastResult.Sent && Last.Message == item.Message
                && Last.Contact == item.Contact && Last.Kind == item.Kind) item.Id = Last.Id;
            // Set before sending, so Mail and Copy during or after a failed attempt use this item.
            Last = item;
            sending = true;
            // Re-enabled only by Finish after a failure.
            SubmitButton.Enabled = false;
            ShowState(L.T("正在提交到 TorbeLix…", "Sending to TorbeLix…"), false, false);
            // The default send uses the 15 second timeout.
            Func<FeedbackItem, FeedbackResult> send = SendOverride ?? (x => Feedback.Send(x));
            // Exposed so a test can wait for the request instead of sleeping a fixed time.
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // Replaced on each submit, so it always refers to the newest request.
            Sending = done.Task;
            // The request runs on a pool thread so the window stays responsive; the continuation
            // also runs there, which is why Finish goes through BeginInvoke.
            Task.Run(() => send(item)).ContinueWith(t =>
            {
                // An exception that escapes send becomes the problem text, with the innermost
                // exception's message.
                FeedbackResult result = t.Status == TaskStatus.RanToCompletion ? t.Result
                    : new FeedbackResult { Problem = t.Exception.GetBaseException().Message };
                // BeginInvoke throws InvalidOperationException once the window handle is gone;
                // Finish is then skipped and the task completes with false.
                try { BeginInvoke((Action)(() => { Finish(result); done.TrySetResult(true); })); }
                catch (InvalidOperationException) { done.TrySetResult(false); }
            });
        }

        private void Finish(FeedbackResult result)
        {
            // Cleared first so that another Submit is possible afterwards.
            sending = false;
            LastResult = result;
            // A sent report locks the form: only Close remains, and it becomes the primary button.
            if (result.Sent)
            {
                ShowState(L.F("已提交，谢谢！反馈编号：{0}", "Sent. Thank you! Reference: {0}", result.Reference), true, false);
                SubmitButton.Visible = false;
                CloseButton.Text = L.T("关闭", "Close"); CloseButton.Kind = ButtonKind.Primary;
                MessageText.ReadOnly = ContactBox.ReadOnly = true; Kind.Enabled = false;
                CloseButton.Focus();
                return;
            }
            // A failure leaves the text editable and shows the mail and copy fallback.
            ShowState(L.F("没有提交成功：{0}\r\n现场没有外网时，可以联网后再点“提交”，或用邮件发送到下面的地址。",
                          "Not sent: {0}\r\nWithout internet access on site, submit again once online, or send it by e-mail to the address below.",
                          result.Problem), false, true);
            SubmitButton.Enabled = true; SubmitButton.Text = L.T("重新提交", "Submit again");
        }

        private void ShowState(string text, bool success, bool offerFallback)
        {
            // Neutral colours for progress and success; the warning look only appears together
            // with the fallback, as after a failed send.
            StatePanel.Fill = success || !offerFallback ? Theme.SelectionBar : Theme.WarnPanel;
            StateText.ForeColor = success || !offerFallback ? Theme.Text : Theme.WarnPanelText;
            StateText.Text = text;
            fallback.Visible = offerFallback;
            StatePanel.Visible = true;
            // The panel is laid out first so that Fit measures its new height.
            StatePanel.PerformLayout();
            Fit();
        }

        internal void Mail()
        {
            // Last is used unless it is missing or its message is empty, so text edited after the
            // latest submit is not what gets mailed.
            FeedbackItem item = Last ?? Current();
            if (item.Message.Length == 0) item = Current();
            string problem = Feedback.Check(item);
            // Same validation as Submit; an invalid item opens nothing.
            if (problem.Length > 0) { this.problem.Text = problem; this.problem.Visible = true; Fit(); return; }
            bool shortened;
            string link = Feedback.MailLink(item, out shortened);
            if (shortened) CopyQuietly(item);   // the whole report, so nothing has to be retyped
            bool opened;
            // OpenOverride replaces launching the mail program.
            if (OpenOverride != null) opened = OpenOverride(link);
            else
            {
                // The mailto link is handed to the shell; any exception counts as having no mail
                // program.
                try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); opened = true; }
                catch (Exception) { opened = false; }
            }
            if (opened)
                StateText.Text = shortened
                    ? L.F("已打开邮件程序，收件人 {0}。内容较长，完整内容已复制，可粘贴到邮件中。", "Your mail program opened, addressed to {0}. The text was long, so the full text was copied for pasting.", Feedback.Address)
                    : L.F("已打开邮件程序，收件人 {0}，内容已填好，确认后发送即可。", "Your mail program opened, addressed to {0} with the text filled in. Check it and send.", Feedback.Address);
            else
            {
                // Without a mail program the full text is copied whether or not the link was
                // shortened.
                CopyQuietly(item);
                StateText.Text = L.F("没有找到默认邮件程序。内容已复制，请在任意邮箱中粘贴并发送到 {0}。", "No default mail program was found. The text was copied; paste it into any mail and send it to {0}.", Feedback.Address);
            }
            Fit();
        }

        /// <summary>
        /// Unlike Mail, Copy runs no Check, so even an empty or overlong report can be copied.
        /// </summary>
        internal void Copy()
        {
            FeedbackItem item = Last ?? Current();
            if (item.Message.Length == 0) item = Current();
            // The message depends on whether the clipboard accepted the text.
            StateText.Text = CopyQuietly(item)
                ? L.F("内容已复制。可以联网后粘贴到邮件，发送到 {0}。", "Copied. Paste it into an e-mail to {0} once you are online.", Feedback.Address)
                : L.T("复制失败，请选中上面的内容手动复制。", "Copying failed; please select the text above and copy it.");
            Fit();
        }

        // Fills the form with a typical problem, for automated screenshots only.
        internal void PreviewState(string state)
        {
            // "empty" leaves both fields blank; any other state fills in the sample report.
            if (state != "empty")
            {
                MessageText.Text = L.T("点“开始探测 IP”后插上网线，3 分钟后仍显示“等待对端报文”。服务器是 Dell R760，网线直连 iDRAC 口。",
                                       "After Start IP probe and plugging in the cable, the page still says \"Waiting for the peer\" after 3 minutes. The server is a Dell R760, cabled straight to the iDRAC port.");
                ContactBox.Text = "engineer@example.com";
            }
            // Makes Mail and Copy in the preview use the same item the form shows.
            Last = Current();
            // "failed" and "sent" call Finish with a made-up result; other states only show the
            // form.
            if (state == "failed") Finish(new FeedbackResult { Problem = L.T("找不到 kitsite-cn.example，电脑可能没有连接外网。", "kitsite.example could not be found; this computer may be offline.") });
            if (state == "sent") Finish(new FeedbackResult { Sent = true, Reference = "FB-20261013-0042" });
        }

        private bool CopyQuietly(FeedbackItem item)
        {
            // Stored before the clipboard call, so the text is kept even when copying fails.
            CopiedText = Feedback.PlainText(item);
            // SetText throws ExternalException when the clipboard cannot be opened, for example
            // while another program holds it.
            try { Clipboard.SetText(CopiedText); return true; }
            catch (ExternalException) { return false; }
        }
    }
}
