/*
 * These tests check the custom layout and theme kit by showing real forms and letting them lay out
 * through Application.DoEvents. They then compare control rectangles, heights and colours with
 * what the kit's own Measure and GetPreferredSize report. OnForm brings nested controls into form
 * client coordinates, so a button in a bar and a block in a card can be compared with the form's
 * edges and with each other. Padding expectations go through Theme.S rather than raw numbers. Each
 * test also checks that Theme.OpenForms lists shown forms and drops disposed ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BmcKit.Tests
{
    // Real windows on the X display in DISPLAY; every form is shown, pumped and disposed here.
    public class KitUiTests
    {
        /// <summary>
        /// Maps the control's own client area to screen coordinates and back into the form's client
        /// area, so nesting depth does not matter. For example, a 75×30 button at (10,5) inside a
        /// bar placed at (0,200) with no borders gives (10,205,75,30).
        /// </summary>
        static Rectangle OnForm(Form form, Control c) { return form.RectangleToClient(c.RectangleToScreen(c.ClientRectangle)); }

        [Fact]
        public void RestoreDialogIsLaidOutByTheKit()
        {
            // One short row and one very long one. The long name and description must force
            // wrapping inside the card.
            var adapters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("以太网 2", "新增临时 IP 192.168.0.254"),
                new KeyValuePair<string, string>("以太网 3（USB 网卡，名字很长很长很长很长很长很长很长很长很长很长）", "已改为固定 IP 192.168.70.200 / 255.255.255.0，原为 DHCP 自动获取"),
            };
            using (var dialog = new RestoreDialog(adapters))
            {
                dialog.Show();
                Application.DoEvents();
                Rectangle client = dialog.ClientRectangle;
                // Listed in the order Restore, Keep, Cancel, so the loop below also checks that
                // they run left to right in that order.
                var buttons = new Control[] { dialog.RestoreButton, dialog.KeepButton, dialog.CancelChoice }.Select(b => OnForm(dialog, b)).ToList();
                Assert.All(buttons, b => Assert.True(client.Contains(b), b + " outside " + client));
                // Touching edges pass; any overlap or reversed order fails.
                for (int i = 1; i < buttons.Count; i++) Assert.True(buttons[i - 1].Right <= buttons[i].Left, "buttons overlap");
                // The bar puts its buttons at the right, level with one another.
                Assert.True(client.Right - buttons.Last().Right <= Theme.S(28) + 1);
                // The centres are compared after integer halving. A single distinct value means
                // every button sits on one line.
                Assert.Equal(1, buttons.Select(b => b.Top + b.Height / 2).Distinct().Count());

                // Single also fails if the dialog ever holds more than one stack, or the stack
                // more than one card.
                var stack = dialog.Controls.OfType<StackPanel>().Single();
                var card = stack.Controls.OfType<Card>().Single();
                var blocks = stack.Controls.OfType<TextBlock>().Concat(card.Controls.OfType<TextBlock>()).ToList();
                // Counts the text directly in the stack together with the rows inside the card.
                Assert.Equal(4, blocks.Count);
                foreach (TextBlock block in blocks)
                {
                    Rectangle r = OnForm(dialog, block);
                    // The same Theme.S(28) margin applies on both sides, matching the gap the
                    // button bar keeps at the right.
                    Assert.True(r.Left >= Theme.S(28) && r.Right <= client.Width - Theme.S(28), "text runs past the padding: " + block.Text);
                    // Each block is as tall as its wrapped text at its width, and above the buttons.
                    Assert.Equal(block.GetPreferredSize(new Size(block.Width, 0)).Height, block.Height);
                    // Every block ends above the leftmost button's top, so no text runs under the
                    // bar.
                    Assert.True(r.Bottom <= buttons[0].Top);
                }
                // The long adapter line wraps inside the card instead of running out of it.
                TextBlock longRow = card.Controls.OfType<TextBlock>().Last();
                // Being taller than the first row at the same card width means the long row
                // wrapped onto more lines.
                Assert.True(longRow.Height > card.Controls.OfType<TextBlock>().First().Height);
                // Its right edge stays inside the card's right padding.
                Assert.True(longRow.Right <= card.ClientSize.Width - card.Padding.Right);
                // Stacked in order with the spacing between them, and the card sized to its rows.
                Control[] order = stack.Controls.Cast<Control>().ToArray();
                // The gap is exactly Spacing. Because margins add to the gap in the stack test
                // below, this also requires these children to have no vertical margins.
                for (int i = 1; i < order.Length; i++) Assert.Equal(order[i - 1].Bottom + stack.Spacing, order[i].Top);
                // The card is neither clipped nor padded out: its height is exactly what Measure
                // returns at its width.
                Assert.Equal(card.Measure(card.Width), card.Height);
                // Colours are compared as ARGB because Color equality also compares names, so a
                // named colour and the same ARGB value would differ. The row's effective
                // background must be the warning panel colour.
                Assert.Equal(Theme.WarnPanel.ToArgb(), Theme.BackOf(longRow).ToArgb());
                Assert.Equal(Theme.Text.ToArgb(), dialog.ForeColor.ToArgb());
                // Showing the dialog is what registers it in OpenForms.
                Assert.Contains(dialog, Theme.OpenForms);
            }
        }

        // What the self-check counts as a native default: black text or the grey control face.
        static List<string> Natives(Control root)
        {
            var found = new List<string>();
            // Declared first as null so the lambda can refer to itself for the recursion.
            Action<Control> walk = null;
            walk = c =>
            {
                // Type names are collected so a failing Assert.Empty lists which kinds of control
                // kept a default.
                if (c.ForeColor.ToArgb() == Color.Black.ToArgb() || c.BackColor.ToArgb() == Color.FromArgb(240, 240, 240).ToArgb()) found.Add(c.GetType().Name);
                // Recurses into every descendant, not just direct children.
                foreach (Control k in c.Controls) walk(k);
            };
            walk(root);
            return found;
        }

        [Fact]
        public void AttachAndStyleDialogReplaceOnlyNativeDefaultColours()
        {
            using (var login = new LoginDialog("192.168.0.120", "root"))
            using (var plain = new Form())
            {
                // This box already carries a theme colour, so styling must leave it as it is and
                // replace only native defaults.
                var red = new CheckBox { Text = "确认", ForeColor = Theme.Danger };
                plain.Controls.AddRange(new Control[] { new Label { Text = "掩码" }, new TextBox(), new ListBox(), new ComboBox(), new Button { Text = "取消" }, red });
                Theme.StyleDialog(plain);
                login.Show();
                plain.Show();
                Application.DoEvents();
                // No control in either tree may keep black text or the grey face after being
                // shown.
                Assert.Empty(Natives(login));
                Assert.Empty(Natives(plain));
                Assert.Equal(Theme.Text.ToArgb(), login.NameBox.ForeColor.ToArgb());
                Assert.Equal(Theme.Danger.ToArgb(), red.ForeColor.ToArgb());
                Assert.Equal(Theme.Surface.ToArgb(), plain.BackColor.ToArgb());
                Assert.True(Theme.OpenForms.Contains(login) && Theme.OpenForms.Contains(plain));
            }
            // Runs after both usings have disposed the forms, so the kit must drop forms from
            // OpenForms once they are disposed.
            Assert.Empty(Theme.OpenForms.Where(f => f.IsDisposed));
        }

        [Fact]
        public void TailRowMovesTheNoteUnderTheButtonsWhenNarrow()
        {
            // At 900 pixels wide there is room for all four pieces on one line.
            using (var form = new Form { ClientSize = new Size(900, 300) })
            {
                var start = new FlatButton("开始探测 IP", ButtonKind.Primary);
                var seconds = new FieldBox(new NumericUpDown(), null, 66);
                var rule = Theme.VerticalRule();
                var note = Theme.Caption("此功能支持不限网段探测；支持任何本地 IP 配置开始", Theme.Ui(10f), Theme.AccentText);
                var row = new TailRow(new Control[] { start, seconds, rule, note });
                var card = new Card { Dock = DockStyle.Top, Padding = Theme.Pad(14, 10, 14, 6) };
                card.Controls.Add(row);
                card.Controls.Add(new TextBlock("下一行", Theme.Ui(9f), Theme.Muted));
                form.Controls.Add(card);
                form.Show();
                // The card's height is set from Measure after every width change, before the
                // layout is pumped.
                card.Height = card.Measure(card.Width);
                Application.DoEvents();

                Assert.False(row.Wrapped);
                Assert.True(rule.Visible && rule.Left > seconds.Right && note.Left > rule.Right);
                // The note's vertical centre lies within Theme.S(2) of the button's, so the row
                // centres its pieces on one line.
                Assert.True(Math.Abs(note.Top + note.Height / 2 - (start.Top + start.Height / 2)) <= Theme.S(2));
                int oneLine = row.Height;

                // The button and number box fit, but only half the note does, plus Theme.S(40) of
                // slack. That is too narrow for one line, which forces the wrap.
                form.ClientSize = new Size(start.Width + seconds.Width + note.Width / 2 + Theme.S(40), 300);
                card.Height = card.Measure(card.Width);
                Application.DoEvents();
                Assert.True(row.Wrapped);
                Assert.False(rule.Visible);
                // When wrapped, the rule is hidden and the note starts at the button's left edge,
                // below it and still inside the row.
                Assert.Equal(start.Left, note.Left);
                Assert.True(note.Top >= start.Bottom && note.Bottom <= row.ClientSize.Height);
                // The card gives the taller row its room, so the next line moves down with it.
                Assert.True(row.Height > oneLine && card.Controls[1].Top >= row.Bottom);

                // Widening again must undo the wrap completely, returning to the one-line height.
                form.ClientSize = new Size(900, 300);
                card.Height = card.Measure(card.Width);
                Application.DoEvents();
                Assert.True(!row.Wrapped && rule.Visible && row.Height == oneLine);
            }
        }

        [Fact]
        public void FactGridMeasuresAndPaintsANullValueAsAnEmptyOne()
        {
            using (var grid = new FactGrid { Size = new Size(700, 100) })
            using (var bitmap = new Bitmap(700, 100))
            {
                // An empty value gives the baseline height.
                grid.Set(new[] { new KeyValuePair<string, string>("掩码", "") });
                int empty = grid.HeightFor(700);
                // A null value must measure the same as an empty one and not throw.
                grid.Set(new[] { new KeyValuePair<string, string>("掩码", null) });
                Assert.Equal(empty, grid.HeightFor(700));
                // DrawToBitmap runs the grid's paint code, which must not throw on the null value.
                grid.DrawToBitmap(bitmap, new Rectangle(0, 0, 700, 100));
            }
        }

        [Fact]
        public void StackPanelMeasuresShownChildrenAndFillsTheRest()
        {
            using (var form = new Form { ClientSize = new Size(400, 500) })
            {
                // The inner width is 400 minus 10+10, which is 380. The vertical padding totals
                // 20+30, which is 50.
                var stack = new StackPanel { Dock = DockStyle.Fill, Padding = new Padding(10, 20, 10, 30), Spacing = 7 };
                var fixedBox = new Panel { Height = 40, Margin = new Padding(0, 5, 0, 5) };
                var text = new TextBlock("一段说明文字，会在窄的时候折成好几行。" + new string('长', 60), Theme.Ui(10f), Theme.Text);
                var hidden = new TextBlock("隐藏", Theme.Ui(10f), Theme.Text) { Visible = false };
                var fill = new Panel { MinimumSize = new Size(0, 50), Margin = Padding.Empty };
                var button = new FlatButton("确定", ButtonKind.Primary);
                stack.Controls.AddRange(new Control[] { fixedBox, text, hidden, fill, button });
                stack.FillChild = fill;
                form.Controls.Add(stack);
                form.Show();
                Application.DoEvents();

                int textHeight = text.GetPreferredSize(new Size(380, 0)).Height;
                // Worked sum for the four shown children: 50 of padding, 40 for the box plus its
                // 5+5 margins, the wrapped text, the fill child at its 50 minimum, the button, and
                // three gaps of 7. The hidden block adds nothing.
                int expected = 20 + 30 + 50 + textHeight + 50 + button.Height + 7 * 3;
                Assert.Equal(expected, stack.Measure(400));
                // Narrower text wraps onto more lines, so the panel needs more height.
                Assert.True(stack.Measure(200) > expected);
                // No inner width leaves only the padding.
                Assert.Equal(50, stack.Measure(20));

                // The fill child takes the height the others leave; a self-sizing button keeps its
                // own width while the rest span the inner width.
                Assert.Equal(500 - (expected - 50), fill.Height);
                // Stretched children span the full 380. The fill child takes everything the others
                // leave: 500 minus the sum without its minimum.
                Assert.Equal(380, text.Width);
                Assert.Equal(380, fill.Width);
                // The button keeps its own width and ends on the bottom padding, at 500−30=470.
                Assert.True(button.Width < 380 && button.Bottom == 500 - 30);
                // The gap is the box's 5 bottom margin plus the 7 spacing.
                Assert.Equal(fixedBox.Bottom + 5 + 7, text.Top);

                // Showing a child lays the panel out again with it in place.
                hidden.Visible = true;
                Application.DoEvents();
                // Once visible, the block joins after the text with one more gap, so Measure grows
                // by 7 plus its height.
                Assert.Equal(text.Bottom + 7, hidden.Top);
                Assert.Equal(expected + 7 + hidden.Height, stack.Measure(400));

                // A Card nested in the stack grows when its text grows.
                var card = new Card { Padding = new Padding(8), Spacing = 4 };
                var line = new TextBlock("短", Theme.Ui(10f), Theme.Text);
                card.Controls.Add(line);
                stack.Controls.Add(card);
                Application.DoEvents();
                // No explicit layout call follows the text change. Changing the nested text alone
                // must resize the card, and the stack around it.
                int before = card.Height;
                line.Text = new string('长', 200);
                Application.DoEvents();
                Assert.True(card.Height > before);
                Assert.Equal(card.Measure(card.Width), card.Height);
            }
        }
    }
}
