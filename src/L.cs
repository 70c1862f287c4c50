/*
 * Translates interface text and device-data values between simplified Chinese and English at run
 * time. Text passed through Show is registered under its displayed string in per-language tables.
 * Use can then switch language by walking each form in Theme.OpenForms, each styled menu and each
 * styled tooltip, mapping every old-language string back to its Txt and writing the new-language
 * one. Device values go through D, which resolves whole phrases, glossary terms, '；' segments,
 * bracket groups and leading phrases from LangData, then caches the result. One lock, gate, guards
 * the text tables, the data cache and the miss list, and LangData takes it when it clears that
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BmcKit
{
    // L — 运行时本地化门面：界面文本以 Txt（简体/英文）表示，按当前语言取值；
    // 显示过的文本会被登记，切换语言时把已显示的界面文本换成新语言。
    public static class L
    {
        /// <summary>
        /// Holds the effective language and is never System, because Use resolves System to Chinese
        /// or English before storing it here.
        /// </summary>
        private static LanguageMode current = LanguageMode.Chinese;
        /// <summary>
        /// Holds the mode last requested through Use, which may be System; current holds the
        /// language that texts are actually shown in.
        /// </summary>
        public static LanguageMode Mode { get; private set; }
        public static LanguageMode Current { get { return current; } }
        /// <summary>
        /// Raised at the end of every Use call, even when the effective language did not change,
        /// with a null sender.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// Shared with LangData.AddTerm, which locks it while clearing the data cache.
        /// </summary>
        internal static readonly object gate = new object();
        /// <summary>
        /// Each of these is a pair of dictionaries indexed by Slot (0 for Chinese, 1 for English)
        /// and keyed by the displayed string. Fixed texts are never removed, while Remember rotates
        /// recent into older once slot 0 grows past 4000 entries.
        /// </summary>
        static readonly Dictionary<string, Txt>[] fixedTexts = Tables();
        static Dictionary<string, Txt>[] recent = Tables();
        static Dictionary<string, Txt>[] older = Tables();
        /// <summary>
        /// Holds keys of the form slot|text, so each clashing display string is reported only once
        /// in conflicts.
        /// </summary>
        static readonly HashSet<string> conflictKeys = new HashSet<string>();
        static readonly List<string> conflicts = new List<string>();
        /// <summary>
        /// The order must match Slot, with Chinese at index 0 and English at index 1, because
        /// Remember writes fixedTexts[i] and recent[i] from languages[i].
        /// </summary>
        static readonly LanguageMode[] languages = { LanguageMode.Chinese, LanguageMode.English };

        public static Txt T(string zh, string en)
        {
            return new Txt(zh, en);
        }

        // F —— 占位符版多语言：参数里的 Txt 各自按当前语言取值，纯 Str 照样。
        public static Txt F(string zh, string en, params object[] args)
        {
            // Both sides are formatted immediately, so the Txt holds finished strings; for
            // example, F("共 {0} 项", "{0} items", 3) gives "共 3 项" and "3 items".
            return new Txt(Format(zh, args, LanguageMode.Chinese), Format(en, args, LanguageMode.English), true);
        }

        // Mix —— 两种语言共用同一模板，只有 Txt 参数按语言取值。
        public static Txt Mix(string template, params object[] args)
        {
            // Fits templates with no language-specific words, for example Mix("{0}: {1}", label,
            // 42) where only the Txt label changes between languages.
            return F(template, template, args);
        }

        public static Txt List(IEnumerable<string> items)
        {
            // The items are materialized once, so a lazy sequence is enumerated a single time for
            // both joins; Chinese uses the enumeration comma and English uses comma plus space.
            List<string> values = items.ToList();
            return new Txt(string.Join("、", values), string.Join(", ", values), true);
        }

        // 两种占位符：Txt 按目标语言取值再填充；其它对象按不变文化转文本。
        // 这样 F/Mix/List 各自只需一个占位符约定，格式指示符（{0:f1} 之类）照常生效。
        static string Format(string template, object[] args, LanguageMode language)
        {
            // Arguments go into a new array, so the caller's array is unchanged for the second
            // language pass; with {0:f1} and 1.5 the output is 1.5 even where the current culture
            // writes 1,5.
            object[] values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                values[i] = args[i] is Txt ? ((Txt)args[i]).In(language) : args[i];
            return string.Format(CultureInfo.InvariantCulture, template, values);
        }

        public static string NativeName(LanguageMode language)
        {
            // Any value other than English, System included, yields the Chinese name.
            return language == LanguageMode.English ? "English" : "简体中文";
        }

        // 任一条以 zh 开头的语言记录即判为中文；都不是则为英文。
        public static LanguageMode SystemLanguage()
        {
            // The names are checked in order: UI culture, first registry profile language, then
            // current culture. For example, en-US followed by zh-Hans-CN still gives Chinese.
            foreach (string culture in SystemNames())
                if (culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return LanguageMode.Chinese;
            return LanguageMode.English;
        }

        /// <summary>
        /// When set, replaces the culture and registry lookup entirely, so SystemLanguage can be
        /// driven from a fixed list.
        /// </summary>
        internal static Func<IEnumerable<string>> SystemNamesOverride;

        static IEnumerable<string> SystemNames()
        {
            if (SystemNamesOverride != null) return SystemNamesOverride();
            List<string> names = new List<string>();
            names.Add(CultureInfo.CurrentUICulture.Name);
            try
            {
                // A missing key or value leaves that entry out, and any exception while reading is
                // swallowed, so detection falls back to the two culture names.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile"))
                    if (key != null)
                    {
                        string[] languages = key.GetValue("Languages") as string[];
                        if (languages != null && languages.Length > 0) names.Add(languages[0]);
                    }
            }
            catch (Exception) { }
            names.Add(CultureInfo.CurrentCulture.Name);
            return names;
        }

        // System 时跟随系统语言；实际语言变了才重排已显示的界面。
        public static void Use(LanguageMode mode)
        {
            // The request is stored before it is resolved, so Mode can stay System while current
            // holds Chinese or English.
            Mode = mode;
            LanguageMode effective = mode == LanguageMode.System ? SystemLanguage() : mode;
            LanguageMode from = current;
            if (effective != from)
            {
                // current must change before Retext runs, because Remap looks strings up in the
                // from slot but writes text.In(current), which must already be the new language.
                current = effective;
                Retext(from);
            }
            if (Changed != null) Changed(null, EventArgs.Empty);
        }

        static Dictionary<string, Txt>[] Tables()
        {
            return new[] { new Dictionary<string, Txt>(), new Dictionary<string, Txt>() };
        }

        static int Slot(LanguageMode language)
        {
            // Anything not English, System included, maps to slot 0.
            return language == LanguageMode.English ? 1 : 0;
        }

        // 构造当屏显示：登记语言无关的固定文本，返回当前语言的显示文本。
        internal static string Show(Txt text)
        {
            // Registering before returning lets a later language switch find exactly this
            // displayed string and replace it.
            Remember(text);
            return text.In(current);
        }

        static void Remember(Txt text)
        {
            lock (gate)
            {
                // Dynamic texts are stored last-writer-wins with no conflict check. Once slot 0
                // passes 4000 entries, the recent pair becomes older and the previous older pair
                // is discarded, so only two generations stay searchable.
                if (text.Dynamic)
                {
                    if (recent[0].Count > 4000) { older = recent; recent = Tables(); }
                    for (int i = 0; i < languages.Length; i++)
                        recent[i][text.In(languages[i])] = text;
                    return;
                }
                for (int i = 0; i < languages.Length; i++)
                {
                    string shown = text.In(languages[i]);
                    Txt earlier;
                    // The first fixed text registered under a display string keeps that key. A
                    // later one that is not SameAs it is logged once per slot and string, for
                    // example under key 1|Open, with both Zh/En pairs.
                    if (!fixedTexts[i].TryGetValue(shown, out earlier)) fixedTexts[i][shown] = text;
                    else if (!earlier.SameAs(text) && conflictKeys.Add(i + "|" + shown))
                        conflicts.Add("\"" + shown + "\": " + earlier.Zh + " / " + earlier.En + " | " + text.Zh + " / " + text.En);
                }
            }
        }

        // 同一显示文本被登记成互相矛盾的两份固定文本——它在某个语言下会翻不过去。
        internal static List<string> Conflicts
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // keep registering.
            get { lock (gate) return conflicts.ToList(); }
        }

        static bool Find(string shown, int slot, out Txt text)
        {
            // Fixed texts are checked before dynamic ones and recent before older, so a newer
            // dynamic text wins over an older one with the same display string.
            lock (gate)
                return fixedTexts[slot].TryGetValue(shown, out text)
                    || recent[slot].TryGetValue(shown, out text)
                    || older[slot].TryGetValue(shown, out text);
        }

        // 把 from 语言显示的文本换成当前语言显示的文本；认不出就保留原样，
        // 它可能是某个自由文本框、或并非经由本类显示出来的文本。
        internal static string Remap(string shown, LanguageMode from)
        {
            Txt text;
            // Only the old language's slot is searched, so a string that is not registered in that
            // language stays as it is.
            if (string.IsNullOrEmpty(shown) || !Find(shown, Slot(from), out text)) return shown;
            return text.In(current);
        }

        public static string Now(string shown)
        {
            // Needs no source language: it tries the current slot, then every slot in turn, and
            // returns the first match in the current language or the input unchanged.
            if (string.IsNullOrEmpty(shown)) return shown;
            Txt text;
            if (Find(shown, Slot(current), out text)) return text.In(current);
            foreach (LanguageMode language in languages)
                if (Find(shown, Slot(language), out text)) return text.In(current);
            return shown;
        }

        // ---------------- 设备数据值翻译（D） ----------------
        //
        // 设备吐出来的数据或代码拼的短句，不是界面文本。规则：
        //   · 认识的值（整句短语）直接译；
        //   · 含中文的句子按术语表做替换，再按"；"、括号和句首短语拆开翻译；
        //   · 替换剩下的中文就是还没收录的数据值——见 DataMisses。

        public static Txt D(string zh)
        {
            // Empty input gets a new empty Txt and is never cached.
            if (string.IsNullOrEmpty(zh)) return new Txt("", "", true);
            Txt text;
            lock (gate)
                if (dataCache.TryGetValue(zh, out text)) return text;
            // Translation runs outside the lock, so two threads may translate the same value, and
            // the later write simply replaces the earlier entry.
            text = new Txt(zh, Data(zh), true);
            lock (gate)
            {
                // Past 5000 entries the whole cache is cleared rather than trimmed, so later
                // values are translated afresh.
                if (dataCache.Count > 5000) dataCache.Clear();
                dataCache[zh] = text;
            }
            return text;
        }

        // 含中文的值在术语表里没有整句译文，也没有能按标点组合出来的译文——认不出
        // 的那一截。
        internal static List<string> DataMisses
        {
            get { lock (gate) return misses.ToList(); }
        }

        internal static void ClearDataMisses()
        {
            lock (gate) misses.Clear();
        }

        static string Data(string s)
        {
            // Recursive calls can pass an empty piece, such as the inside of X（）, which returns at
            // once.
            if (s.Length == 0) return s;
            string hit;
            // A whole-phrase hit returns before any term replacement, so a listed phrase is never
            // altered by the glossary.
            if (LangData.Phrases.TryGetValue(s, out hit)) return hit;
            // Terms are applied one after another to the running result, longest first because
            // AddTerm keeps them sorted, so a long term is not broken up by a shorter term inside
            // it.
            foreach (string[] term in LangData.Terms)
                if (s.IndexOf(term[0], StringComparison.Ordinal) >= 0) s = s.Replace(term[0], term[1]);
            // 括号外的"；"是并列分隔，各段分别翻译。
            List<string> parts = SplitOutside(s, '；');
            // Each segment goes back through Data and can again hit a phrase, bracket or prefix;
            // for example, A；B becomes Data(A) + "; " + Data(B).
            if (parts.Count > 1) return string.Join("; ", parts.Select(Data));
            // 括号是前面短语的补语，优先于"句首短语 + 数据值"。
            int open = s.IndexOf('（');
            // open > 0 leaves text that starts with a bracket to the later steps. For ab（cd）, open
            // is 2 and the inner length is 6 - 2 - 2 = 2, giving Data(ab) + " (" + Data(cd) + ")".
            if (open > 0 && s.EndsWith("）", StringComparison.Ordinal))
                return Data(s.Substring(0, open)).TrimEnd() + " (" + Data(s.Substring(open + 1, s.Length - open - 2)) + ")";
            // 句首短语——按原中文长度降序排列。
            foreach (string[] pair in LangData.Prefixes)
                if (s.StartsWith(pair[0], StringComparison.Ordinal) && s.Length > pair[0].Length)
                    return pair[1] + Value(s.Substring(pair[0].Length));
            return Value(s);
        }

        // 比 Data 少一层句首短语，认不出的中文记入 misses。
        static string Value(string s)
        {
            string hit;
            if (LangData.Phrases.TryGetValue(s, out hit)) return hit;
            // A bracketed remainder left after a prefix is sent back to Data, which splits it into
            // head and bracket.
            if (s.IndexOf('（') > 0 && s.EndsWith("）", StringComparison.Ordinal)) return Data(s);
            // Only text still holding an ideograph in U+4E00–U+9FFF is recorded; the set keeps
            // each value once and stops accepting new ones at 200.
            if (Regex.IsMatch(s, "[\u4e00-\u9fff]"))
                lock (gate)
                    if (misses.Count < 200) misses.Add(s);
            return Punctuation(s);
        }

        internal static readonly Dictionary<string, Txt> dataCache = new Dictionary<string, Txt>();
        static readonly HashSet<string> misses = new HashSet<string>();

        // 中文标点换成英文标点，并收掉多余的空格。
        internal static string Punctuation(string s)
        {
            // The replacements run in order, so a（b）：c becomes a (b): c. A single pass halves runs
            // of two spaces, so a （b） turns into a  (b) and then a (b).
            return s.Replace("（", " (").Replace("）", ")")
                    .Replace("：", ": ").Replace("；", "; ")
                    .Replace("，", ", ").Replace("、", ", ").Replace("。", ". ")
                    .Replace("  ", " ").Trim();
        }

        // 按括号深度切分：数据值里括号外的"；"才是并列分隔，括号里的不是。
        static List<string> SplitOutside(string s, char separator)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            // For x（a；b）；y the parts are x（a；b） and y, since the first separator is at depth 1; a
            // closing bracket lowers depth only while one is open, so depth never goes negative.
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '（') depth++;
                else if (s[i] == '）' && depth > 0) depth--;
                else if (s[i] == separator && depth == 0)
                {
                    parts.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(s.Substring(start));
            // Empty pieces from leading, trailing or doubled separators are dropped, so text made
            // only of separators yields an empty list and Data carries on with the whole text.
            return parts.Where(p => p.Length > 0).ToList();
        }

        // 已显示的屏幕换语言时重排：文本换算用 from 语言（此刻还是旧语言），
        // 换算不出的自由文本保持原样。
        static void Retext(LanguageMode from)
        {
            // Tooltips are snapshotted once and reused for every control. All forms and styled
            // menus receive their new text before any form is laid out again.
            Func<string, string> text = s => Remap(s, from);
            List<ToolTip> tips = Theme.StyledTips.ToList();
            foreach (Form form in Theme.OpenForms)
                Theme.WithoutRedraw(form, () =>
                {
                    // The form caption is remapped here because Retext(Control) only visits child
                    // controls.
                    form.Text = text(form.Text);
                    Retext(form, text, tips);
                });
            foreach (ContextMenuStrip menu in Theme.StyledMenus)
                Retext(menu.Items, text);
            foreach (Form form in Theme.OpenForms)
                Relayout(form);
        }

        // 递归处理所有子控件，包括不可见的 tab 页。
        static void Retext(Control c, Func<string, string> text, List<ToolTip> tips)
        {
            foreach (Control k in c.Controls)
            {
                TextBoxBase box = k as TextBoxBase;
                // Non-text-box controls and read-only text boxes are remapped; editable boxes keep
                // their text but are still checked for tooltips and descended into.
                if (box == null || box.ReadOnly)
                {
                    string showed = text(k.Text);
                    Chip chip = k as Chip;
                    // 可写文本框里是用户的数据，不参与换算。
                    if (showed != k.Text && chip != null) chip.Set(showed, chip.Tone);
                    else if (showed != k.Text) k.Text = showed;
                }
                IRetext retext = k as IRetext;
                // Controls implementing IRetext receive the same mapping function to apply to
                // themselves.
                if (retext != null) retext.Retext(text);
                DataGridView grid = k as DataGridView;
                if (grid != null) Retext(grid, text);
                ListBox list = k as ListBox;
                if (list != null)
                    for (int i = 0; i < list.Items.Count; i++)
                    {
                        // Only string items are replaced, and other item objects are left as they
                        // are.
                        string item = list.Items[i] as string;
                        if (item != null && text(item) != item) list.Items[i] = text(item);
                    }
                foreach (ToolTip tip in tips)
                {
                    // GetToolTip returns an empty string for a control without a tip, so the
                    // length test skips those controls.
                    string shown = tip.GetToolTip(k);
                    if (shown.Length > 0 && text(shown) != shown) tip.SetToolTip(k, text(shown));
                }
                // Recursion goes depth-first through Controls, which lists children whether or not
                // they are visible, so hidden tab pages are covered.
                Retext(k, text, tips);
            }
        }

        static void Retext(DataGridView grid, Func<string, string> text)
        {
            // Headers are remapped unconditionally. Cells change only when their value is a string
            // that the mapping alters, so typed values stay as they are.
            foreach (DataGridViewColumn column in grid.Columns)
                column.HeaderText = text(column.HeaderText);
            foreach (DataGridViewRow row in grid.Rows)
                foreach (DataGridViewCell cell in row.Cells)
                {
                    string shown = cell.Value as string;
                    if (shown != null && text(shown) != shown) cell.Value = text(shown);
                    if (cell.ToolTipText.Length > 0) cell.ToolTipText = text(cell.ToolTipText);
                }
        }

        static void Retext(ToolStripItemCollection items, Func<string, string> text)
        {
            foreach (ToolStripItem item in items)
            {
                // Nested submenus are covered by recursing into DropDownItems.
                item.Text = text(item.Text);
                if (!string.IsNullOrEmpty(item.ToolTipText)) item.ToolTipText = text(item.ToolTipText);
                ToolStripMenuItem menu = item as ToolStripMenuItem;
                if (menu != null) Retext(menu.DropDownItems, text);
            }
        }

        static void Relayout(Control c)
        {
            // Children are laid out before their parent, so a container lays out around
            // already-updated children; controls without children skip PerformLayout.
            foreach (Control child in c.Controls) Relayout(child);
            if (c.Controls.Count > 0) c.PerformLayout();
        }
    }

    // 数据值翻译的静态表。
    internal static class LangData
    {
        /// <summary>
        /// Whole-value translations, matched exactly before any other rule.
        /// </summary>
        internal static readonly Dictionary<string, string> Phrases;
        /// <summary>
        /// Leading phrases with their English, ordered longest Chinese first.
        /// </summary>
        internal static readonly List<string[]> Prefixes;
        /// <summary>
        /// The glossary, filled only through AddTerm and kept longest first.
        /// </summary>
        internal static readonly List<string[]> Terms;

        // 运行时登记：数据值到达时顺手补术语，下次显示就出英文。
        internal static void AddTerm(string zh, string en)
        {
            // An existing term keeps its first translation, and a repeat with different English is
            // ignored.
            if (string.IsNullOrEmpty(zh) || Terms.Any(t => t[0] == zh)) return;
            Terms.Add(new[] { zh, en });
            // Sorted after every add; equal lengths keep no fixed order, since List.Sort is not
            // stable.
            Terms.Sort((a, b) => b[0].Length.CompareTo(a[0].Length));
            // Values translated before this term are dropped from the cache, so the next display
            // uses it.
            lock (L.gate) L.dataCache.Clear();
        }

        private static Dictionary<string, string> Build(string[] rows)
        {
            var d = new Dictionary<string, string>();
            // Reads alternating key and value entries; an odd trailing entry is ignored and a
            // repeated key keeps its last value.
            for (int i = 0; i + 1 < rows.Length; i += 2) d[rows[i]] = rows[i + 1];
            return d;
        }

        static LangData()
        {
            Phrases = Build(new[] { "源地址已观测", "Seen as source", "探测目标/待验证", "Probe target, unverified", "仅发现链路设备", "Link device only", "公告地址/待验证", "Advertised, unverified", "提议地址/待验证", "Offered, unverified", "请求地址/待验证", "Requested, unverified", "未取得 IPv4", "No IPv4 yet", "ACK已发送/待验证", "ACK sent, unverified", "单播源地址/待验证", "Unicast source, unverified", "地址冲突/勿用", "Conflict, do not use", "地址线索", "Address clue", "疑似交换机", "Likely switch", "疑似路由器", "Likely router", "DHCP服务器", "DHCP server", "DHCP响应端/中继", "DHCP responder / relay", "DHCP客户端", "DHCP client", "DHCP参数请求", "DHCP parameter request", "手动试探", "Manual probe", "仅 MAC", "MAC only", "待分配", "Awaiting address", "未见标签", "Untagged", "本机 DHCP", "Local DHCP", "ARP 源地址", "ARP source address", "免费 ARP", "gratuitous ARP", "ARP 地址冲突探测", "ARP address conflict probe", "尚不能确认已经使用", "not yet confirmed in use", "IPv4 源地址", "IPv4 source address", "IPv6 源地址", "IPv6 source address", "链路本地；访问需网卡作用域", "link-local; access needs the adapter scope", "链路本地", "link-local", "STP 生成树报文", "STP spanning-tree frame", "对端是交换机或网桥", "the peer is a switch or bridge", "PVST+ 生成树报文", "PVST+ spanning-tree frame", "对端是交换机", "the peer is a switch", "转发其他网段的 IP 报文", "forwards IP packets from other networks", "对端是路由器或网关", "the peer is a router or gateway", "以太网源 MAC", "Ethernet source MAC", "以太网报文，未见 IPv4", "Ethernet frames, no IPv4", "以太网报文", "Ethernet frames", "本报文未给出可用地址", "no usable address in this frame", "LLDP 管理地址公告", "LLDP management address advertisement", "LLDP 公告启用了交换 / 路由能力", "LLDP advertises switching / routing enabled", "LLDP 公告", "LLDP advertisement", "CDP 管理地址公告", "CDP management address advertisement", "CDP 公告", "CDP advertisement", "对端是 Cisco 网络设备", "the peer is Cisco network equipment", "DHCP 响应端", "DHCP responder", "DHCP ACK 给客户端分配的地址", "address assigned to the client in a DHCP ACK", "DHCP OFFER 提供的地址", "address offered in a DHCP OFFER", "尚未确认接受", "acceptance not yet confirmed", "DHCP INFORM 仅请求参数", "DHCP INFORM requests parameters only", "不能证明该 IP 是动态分配", "does not prove the IP came from DHCP", "DHCP 客户端当前使用的地址", "address the DHCP client is using", "DHCP Option 50 请求地址", "address requested in DHCP option 50", "可能是历史租约", "may be an old lease", "DHCP 客户端请求", "DHCP client request", "没有 DHCP 服务时拿不到分配地址", "gets no address without a DHCP server", "本机 DHCP OFFER 已发送", "local DHCP OFFER sent", "等待客户端接受", "waiting for the client to accept", "本机 DHCP ACK 已发送", "local DHCP ACK sent", "访问前核实客户端", "verify the client before access", "所选接口主动 ARP 解析成功", "active ARP resolution on the selected adapter succeeded", "设备类型仍需核实", "device type still to be verified", "默认候选地址 ARP 响应", "ARP reply from a default candidate address", "品牌/设备身份待核实", "brand / device identity to be verified", "指定网段 ARP 响应", "ARP reply in the chosen subnet", "设备身份待核实", "device identity to be verified", "客户端报告 DHCP 地址冲突。请停止服务并更换 BMC 分配地址。", "The client reported a DHCP address conflict. Stop the server and give the BMC another address.", "ARP 检查发现分配地址被另一 MAC 使用。请更换 DHCP 地址。", "The ARP check found the address in use by another MAC. Choose another DHCP address.", "已发送 DHCP OFFER", "DHCP OFFER sent", "已发送 DHCP ACK", "DHCP ACK sent", "已发送 DHCP NAK", "DHCP NAK sent", "等待客户端重新请求", "waiting for the client to ask again", "服务根可读取", "service root readable", "有回应", "responds", "支持 IPMI", "IPMI supported", "有回应，未声明 IPMI", "responds, IPMI not declared", "未知", "Unknown", "本地分配的 MAC，无注册厂商", "Locally administered MAC, no registered vendor", "厂商未收录", "Vendor not listed", "已连接", "Connected", "未连接", "Disconnected", "物理网卡", "Physical", "虚拟网卡", "Virtual", "类型待确认", "Type unconfirmed", "系统标记为虚拟接口", "Windows marks it as virtual", "系统标记为非硬件接口", "Windows marks it as not hardware", "软件或虚拟设备路径", "software or virtual device path", "虚拟机网络设备", "virtual machine network device", "虚拟网卡 / TAP / TUN 驱动", "virtual / TAP / TUN driver", "系统确认硬件接口", "Windows confirms a hardware interface", "系统标记为非物理设备", "Windows marks it as not physical", "硬件总线与设备属性一致", "hardware bus matches the device properties", "缺少可确认的硬件信息", "no hardware information to confirm it", "服务器", "Servers", "存储", "Storage", "存储网络", "Storage network", "官方资料", "Official documentation", "厂商手册转载", "Vendor manual (mirrored)", "第三方参考", "Third-party reference", "官方＋厂商手册转载", "Official + mirrored vendor manual", "官方＋第三方", "Official + third-party", "官方＋社区资料", "Official + community", "手册转载＋第三方", "Mirrored manual + third-party", "是", "Yes", "否", "No", "同一报文可能被记录多次", "the same packet may be counted more than once" });
            var pre = new List<string[]>
            {
                new[] { "DHCP 主机名：", "DHCP host name: " },
                new[] { "DHCP 厂商类：", "DHCP vendor class: " },
                new[] { "LLDP 系统名：", "LLDP system name: " },
                new[] { "LLDP 端口：", "LLDP port: " },
                new[] { "CDP 设备：", "CDP device: " },
                new[] { "CDP 端口：", "CDP port: " },
                new[] { "CDP 平台：", "CDP platform: " },
                new[] { "Redfish：", "Redfish: " },
                new[] { "网页标题：", "Web title: " },
                new[] { "网页服务：", "Web server: " },
                new[] { "证书：", "Certificate: " },
                new[] { "RMCP：", "RMCP: " },
                new[] { "候选系列：", "candidate series: " },
                new[] { "IANA 企业号 ", "IANA enterprise " },
                new[] { "查询目标 ", "query target " },
                new[] { "服务标识 ", "server identifier " },
            };
            // Longest first, so a prefix that extends a shorter one is tried before it.
            Prefixes = pre.OrderByDescending(p => p[0].Length).ToList();
            // Starts empty, so Data replaces no terms until AddTerm is called.
            Terms = new List<string[]>();
        }
    }
}
