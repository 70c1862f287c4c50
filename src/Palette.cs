/*
 * Holds a set of named UI colours, and Light is the one instance defined here. Hex turns a
 * 0xRRGGBB integer into an opaque Color, for example 0xFFFFFF into alpha 255 with red, green and
 * blue at 255.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BmcKit {
public sealed class Palette {
    public Color Ground;
    public Color Surface;
    public Color Panel;
    public Color HeaderBack;
    public Color Border;
    public Color Divider;
    public Color ControlLine;
    public Color ControlHover;
    public Color DisabledLine;
    public Color SecondaryHover;
    public Color SecondaryDown;
    public Color SegmentHover;
    public Color SegmentOn;
    public Color Track;
    public Color MenuHover;
    public Color MenuBorder;
    public Color Text;
    public Color Body;
    public Color Secondary;
    public Color Muted;
    public Color Faint;
    public Color Disabled;
    public Color Accent;
    public Color AccentHover;
    public Color AccentDown;
    public Color AccentDisabled;
    public Color AccentText;
    public Color OnAccent;
    public Color OnAccentDisabled;
    public Color AccentHalo;
    public Color LiveHalo;
    public Color Selection;
    public Color SelectionBar;
    public Color Side;
    public Color SideHover;
    public Color SideDivider;
    public Color SideText;
    public Color SideMuted;
    public Color WarnPanel;
    public Color WarnPanelText;
    public Color Done;
    public Color Danger;
    public Color DangerLine;
    public Color DangerHoverLine;
    public Color DangerHover;
    /// <summary>
    /// In Light, both arrays have six entries, so valid indexes run from 0 to 5.
    /// </summary>
    public Color[] ToneBack;
    public Color[] ToneFore;

    /// <summary>
    /// Shifts and masks take one byte per channel, and any bits above the low 24 are ignored.
    /// </summary>
    static Color Hex(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }

    /// <summary>
    /// Only the reference is readonly. The public fields and array elements of Light can still be
    /// reassigned.
    /// </summary>
    public static readonly Palette Light = new Palette {
        Ground = Hex(0xF4F6F8), Surface = Hex(0xFFFFFF), Panel = Hex(0xFAFBFC), HeaderBack = Hex(0xF7F9FA), Border = Hex(0xE1E6EC), Divider = Hex(0xEEF1F4),
        ControlLine = Hex(0xC5CED8), ControlHover = Hex(0x8FA3B6), DisabledLine = Hex(0xDDE3E9),
        SecondaryHover = Hex(0xF6F8FA), SecondaryDown = Hex(0xE8ECF0), SegmentHover = Hex(0xE4E8EC), SegmentOn = Hex(0xFFFFFF), Track = Hex(0xE6EBF0), MenuHover = Hex(0xECF2F5), MenuBorder = Hex(0xD5DCE3),
        Text = Hex(0x17212B), Body = Hex(0x283440), Secondary = Hex(0x4A5867), Muted = Hex(0x5A6878), Faint = Hex(0x7A8796), Disabled = Hex(0x97A3AF),
        Accent = Hex(0x0B6E69), AccentHover = Hex(0x095C58), AccentDown = Hex(0x074C48), AccentDisabled = Hex(0xA9C9C7), AccentText = Hex(0x0B6E69), OnAccent = Hex(0xFFFFFF), OnAccentDisabled = Hex(0xFFFFFF), AccentHalo = Hex(0xDCEFED), LiveHalo = Hex(0xD5ECEA), Selection = Hex(0xE3F2F0), SelectionBar = Hex(0xF2F8F7),
        Side = Hex(0x13202D), SideHover = Hex(0x1C2E40), SideDivider = Hex(0x26384B), SideText = Hex(0xB9C6D3), SideMuted = Hex(0x8C9FB2),
        WarnPanel = Hex(0xFFF6E3), WarnPanelText = Hex(0x5C3D00), Done = Hex(0x1E7A4C), Danger = Hex(0xA1241B),
        DangerLine = Hex(0xE7B3AC), DangerHoverLine = Hex(0xC9786E), DangerHover = Hex(0xFDF3F1),
        ToneBack = new[] { Hex(0xEDF0F3), Hex(0xE2F3E9), Hex(0xFFF0D2), Hex(0xFCE7E4), Hex(0xE0F0EF), Hex(0xE3EEFB) },
        ToneFore = new[] { Hex(0x3E4C5A), Hex(0x15603B), Hex(0x734800), Hex(0x9E2318), Hex(0x0A5753), Hex(0x1D5A96) }
    };

}

}
