using System.Drawing;
using System.Windows.Forms;

namespace MinoVio.WinForms;

/// <summary>
/// The program's colours, fonts and plain labels.
/// </summary>
internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(244, 244, 249);
    public static readonly Color Sidebar = Color.FromArgb(32, 29, 66);
    public static readonly Color SidebarText = Color.FromArgb(196, 192, 228);
    public static readonly Color Text = Color.FromArgb(30, 30, 46);
    public static readonly Color Muted = Color.FromArgb(105, 105, 125);
    public static readonly Color Info = Color.FromArgb(226, 231, 250);
    public static readonly Color Danger = Color.FromArgb(196, 43, 43);
    public static readonly Color Success = Color.FromArgb(32, 140, 80);
    public static readonly Color Accent = Color.FromArgb(83, 74, 200);

    public static System.Drawing.Font Font(float size, bool bold = false) => new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);

    public static System.Windows.Forms.Label Label(string text, bool muted) => new()
    {
        Text = text,
        AutoSize = false,
        ForeColor = muted ? Muted : Text,
        BackColor = Color.Transparent,
        Font = Font(muted ? 9 : 10)
    };
}

internal static class SupportUi
{
    public static System.Windows.Forms.Label Label(string text, float size = 10, bool bold = false, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Theme.Font(size, bold),
        ForeColor = color ?? Theme.Text,
        BackColor = Color.Transparent
    };

    public static void SetText(Control control, string text) => control.Text = text;
}
