namespace MuGuard.Launcher;

/// <summary>A flat gold button drawn by hand; a change of text repaints only on request.</summary>
internal sealed class ThemedButton : Button
{
    private readonly bool _primary;
    private bool _hover;

    public ThemedButton(string text, bool primary = false)
    {
        _primary = primary;
        Text = text;
        Font = primary ? Theme.StatusFont : Theme.DetailFont;
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var face = !Enabled ? Theme.Panel
            : _primary ? (_hover ? Theme.GoldLight : Theme.Gold)
            : _hover ? Theme.GoldDark : Theme.Panel;
        var text = !Enabled ? Theme.TextDim : _primary ? Theme.Panel : Theme.Text;
        using (var brush = new SolidBrush(face))
        using (var pen = new Pen(Enabled ? Theme.Gold : Theme.GoldDark))
        {
            e.Graphics.FillRectangle(brush, ClientRectangle);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>A thin gold bar for <see cref="Fraction"/> from 0 to 1.</summary>
internal sealed class ThemedProgressBar : Control
{
    private double _fraction;

    public ThemedProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public double Fraction
    {
        get => _fraction;
        set
        {
            _fraction = Math.Clamp(value, 0, 1);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var back = new SolidBrush(Theme.Panel);
        using var fill = new SolidBrush(Theme.Gold);
        e.Graphics.FillRectangle(back, ClientRectangle);
        e.Graphics.FillRectangle(fill, 0, 0, (int)(Width * _fraction), Height);
    }
}

internal sealed class ThemedCheckBox : CheckBox
{
    public ThemedCheckBox(string text)
    {
        Text = text;
        ForeColor = Theme.Text;
        BackColor = Color.Transparent;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Theme.Gold;
    }
}

/// <summary>A slider from 0 to its maximum, for the volumes.</summary>
internal sealed class ThemedSlider : TrackBar
{
    public ThemedSlider(int maximum)
    {
        Maximum = maximum;
        TickStyle = TickStyle.None;
        BackColor = Theme.Panel;
    }
}
