using System.Drawing.Drawing2D;

namespace MuGuard.Launcher;

/// <summary>The launcher's dark and gold look, shared by every window.</summary>
internal static class Theme
{
    public static readonly Color Text = Color.FromArgb(232, 224, 208);
    public static readonly Color TextDim = Color.FromArgb(160, 150, 132);
    public static readonly Color Panel = Color.FromArgb(30, 26, 24);
    public static readonly Color Gold = Color.FromArgb(212, 170, 70);
    public static readonly Color GoldLight = Color.FromArgb(245, 214, 130);
    public static readonly Color GoldDark = Color.FromArgb(110, 82, 34);
    public static readonly Color BackgroundTop = Color.FromArgb(36, 28, 24);
    public static readonly Color BackgroundBottom = Color.FromArgb(12, 10, 10);

    public static readonly Font StatusFont = new(FontFamily.GenericSansSerif, 11f, FontStyle.Bold);
    public static readonly Font DetailFont = new(FontFamily.GenericSansSerif, 8.25f);
    public static readonly Font HeroFont = new(FontFamily.GenericSerif, 36f, FontStyle.Bold);
    public static readonly Font SubtitleFont = new(FontFamily.GenericSansSerif, 12f);
    private static readonly Font BodyFont = new(FontFamily.GenericSansSerif, 9f);

    /// <summary>Colours, font and the painted background of a window.</summary>
    public static void Apply(Form form)
    {
        form.BackColor = BackgroundBottom;
        form.ForeColor = Text;
        form.Font = BodyFont;
        form.Paint += (_, e) => PaintBackground(e.Graphics, form.ClientRectangle);
    }

    public static void PaintSeparator(Graphics graphics, int x, int y, int width)
    {
        using var pen = new Pen(GoldDark);
        graphics.DrawLine(pen, x, y, x + width, y);
    }

    public static void PaintBackground(Graphics graphics, Rectangle bounds)
    {
        // A gradient brush can't be made for an empty area, as while a window is minimised.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        using var brush = new LinearGradientBrush(bounds, BackgroundTop, BackgroundBottom, LinearGradientMode.Vertical);
        graphics.FillRectangle(brush, bounds);
    }
}
