/*
 * Declares shared UI enums for button style, button size and tone, plus a contract for controls
 * whose height depends on width.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BmcKit
{
    // 界面按钮的样式与尺寸。
    public enum ButtonKind { Secondary, Primary, Danger, Ghost }
    public enum ButtonSize { Normal, Small, Big }

    public enum Tone { Neutral, Ok, Warn, Bad, Info, Blue }

    // 按给定宽度计算所需高度的控件。
    public interface IFlexible
    {
        int HeightFor(int width);
    }
}
