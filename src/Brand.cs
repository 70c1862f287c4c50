using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BmcKit
{
    // 品牌信息：软件名、发布者网站（中文版与英文版各一个）、版权链接和图标。
    public static class Brand
    {
        const string Owner = "TorbeLix";
        internal const string Tracking = "utm_source=bmckit&utm_medium=app";

        // Icon colours: a light slate monitor, an amber power light and a mint screen, so the icon
        // reads on the dark sidebar.
        public static Color DashSlate { get { return Color.FromArgb(255, 0xCB, 0xD5, 0xE1); } }
        public static Color DashLed { get { return Color.FromArgb(255, 0xFF, 0xB0, 0x20); } }
        public static Color DashMint { get { return Color.FromArgb(255, 0x6E, 0xE7, 0xC8); } }

        public static string AppName { get { return L.T("管理口IP工具箱", "BMC Kit"); } }

        /// <summary>
        /// The Chinese build's site is kitsite-cn.example and the English one's kitsite.example;
        /// every mode other than English counts as Chinese. Feedback and updates use the same host.
        /// </summary>
        public static string SiteFor(LanguageMode language)
        {
            return language == LanguageMode.English ? "kitsite.example" : "kitsite-cn.example";
        }

        public static string Site { get { return SiteFor(L.Current); } }
        /// <summary>
        /// The home page of the current language's site, tagged as coming from this program.
        /// </summary>
        public static string Url { get { return "https://" + Site + "/?" + Tracking; } }

        /// <summary>
        /// True for an http or https link to either site's host, with or without "www.".
        /// </summary>
        public static bool IsOwnLink(string link)
        {
            Uri uri;
            if (!Uri.TryCreate((link ?? "").Trim(), UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            string host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host.Substring(4) : uri.Host;
            return string.Equals(host, SiteFor(LanguageMode.Chinese), StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, SiteFor(LanguageMode.English), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens Url in the default browser. A failure is shown to the owner instead of thrown.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show(owner, L.F("无法打开浏览器：{0}\r\n请手动访问 {1}", "The browser could not be opened: {0}\r\nPlease visit {1} by hand.", ex.Message, Site),
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// "© 2026 TorbeLix · site" with the site as a link to Url. It follows a language switch
        /// by building its text and link again. dark puts it on the sidebar colour.
        /// </summary>
        public static LinkLabel Link(Color text, Color link, bool dark)
        {
            return new SiteLink(text, link, dark);
        }

        sealed class SiteLink : LinkLabel, IRetext
        {
            public SiteLink(Color text, Color link, bool dark)
            {
                AutoSize = true;
                Margin = Padding.Empty;
                Font = Theme.Ui(9f);
                ForeColor = text;
                LinkColor = ActiveLinkColor = VisitedLinkColor = link;
                LinkBehavior = LinkBehavior.HoverUnderline;
                BackColor = dark ? Theme.Side : Color.Transparent;
                UseMnemonic = false;
                Fill();
                LinkClicked += (s, e) => Open(FindForm());
            }

            void Fill()
            {
                string lead = "© 2026 " + Owner + " · ", site = Brand.Site;
                Text = lead + site;
                Links.Clear();
                Links.Add(lead.Length, site.Length, Url);
            }

            void IRetext.Retext(Func<string, string> text) { Fill(); }
        }

        /// <summary>
        /// Paints the icon scaled into box. It is drawn on a 96 × 83 grid: a light slate monitor
        /// with rounded corners, an amber light at its top left, a mint screen with a slate pulse
        /// line, then the stand. Outside those shapes nothing is painted, so the corners stay
        /// transparent.
        /// </summary>
        public static void PaintIcon(Graphics g, RectangleF box)
        {
            GraphicsState saved = g.Save();
            try
            {
                g.TranslateTransform(box.X, box.Y);
                g.ScaleTransform(box.Width / 96f, box.Height / 83f);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush slate = new SolidBrush(DashSlate))
                using (SolidBrush led = new SolidBrush(DashLed))
                using (SolidBrush mint = new SolidBrush(DashMint))
                using (Pen pulse = new Pen(DashSlate, 3.5f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    Theme.FillRound(g, DashSlate, new RectangleF(4, 4, 88, 56), 10);
                    g.FillEllipse(led, 8, 8, 10, 10);
                    g.FillRectangle(mint, 22, 18, 64, 34);
                    g.DrawLines(pulse, new[] { new PointF(28, 42), new PointF(38, 42), new PointF(44, 33), new PointF(50, 47), new PointF(56, 38), new PointF(60, 42), new PointF(80, 42) });
                    g.FillRectangle(slate, 41, 60, 14, 11);
                    Theme.FillRound(g, DashSlate, new RectangleF(26, 70, 44, 9), 4);
                }
            }
            finally { g.Restore(saved); }
        }
    }
}
