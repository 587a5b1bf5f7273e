using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MinoVio.WinForms;

/// <summary>
/// A flat button: primary (filled), plain (bordered) or a sidebar navigation entry with a glyph.
/// </summary>
internal class AppButton : Button
{
    public AppButton()
    {
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Font(9.5f);
        Size = new Size(140, 34);
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
    }

    public AppButton(string text, bool primary) : this() { Text = text; Primary = primary; }

    public bool Primary { get; set; }
    public bool Navigation { get; set; }
    public bool Selected { get; set; }
    /// <summary>
    /// A name such as "connection"; drawn as its initial in a small box.
    /// </summary>
    public string Glyph { get; set; } = "";

    protected override void OnPaint(PaintEventArgs e)
    {
        var back = Navigation ? (Selected ? Theme.Accent : Theme.Sidebar) : Primary ? Theme.Accent : Color.White;
        var fore = !Enabled ? Theme.Muted : Navigation ? (Selected ? Color.White : Theme.SidebarText) : Primary ? Color.White : Theme.Text;
        if (!Enabled && !Navigation) back = Primary ? Color.FromArgb(180, 176, 222) : Theme.Background;
        if (Navigation && !Selected && ClientRectangle.Contains(PointToClient(Cursor.Position))) back = Color.FromArgb(48, 45, 83);
        e.Graphics.Clear(Parent?.BackColor ?? back);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(back)) e.Graphics.FillRectangle(fill, 0, 0, Width - 1, Height - 1);
        if (!Navigation && !Primary) using (var border = new Pen(Color.FromArgb(200, 200, 214))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        var textBounds = ClientRectangle;
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak;
        if (Navigation)
        {
            if (Glyph.Length > 0)
            {
                var box = new Rectangle(10, (Height - 20) / 2, 20, 20);
                using (var pen = new Pen(fore)) e.Graphics.DrawRectangle(pen, box);
                TextRenderer.DrawText(e.Graphics, Glyph.Substring(0, 1).ToUpperInvariant(), Theme.Font(8, true), box, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            textBounds = new Rectangle(38, 0, Width - 42, Height);
        }
        else flags |= TextFormatFlags.HorizontalCenter;
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, fore, flags);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
    }
}

/// <summary>
/// A bordered box around a TextBox. Text is the input's text, and TextChanged fires as the user
/// types.
/// </summary>
internal sealed class EntryBox : Panel
{
    public TextBox Input { get; } = new() { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = Theme.Font(10), ForeColor = Theme.Text };

    public EntryBox()
    {
        BackColor = Color.White;
        Padding = new Padding(8, 7, 8, 4);
        Size = new Size(200, 32);
        Controls.Add(Input);
        Input.TextChanged += (_, _) => OnTextChanged(EventArgs.Empty);
        Click += (_, _) => Input.Focus();
    }

    public override string Text { get => Input.Text; set => Input.Text = value; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(Input.Focused ? Theme.Accent : Color.FromArgb(200, 200, 214));
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>
/// The white panel that pages stack.
/// </summary>
internal sealed class Card : Panel
{
    public Card()
    {
        BackColor = Color.White;
        Margin = new Padding(0, 0, 0, 12);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(Color.FromArgb(222, 222, 234));
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>
/// The connection state as a coloured dot: green connected, red disconnected, grey unverified.
/// </summary>
internal sealed class StatusDot : Control
{
    public StatusDot()
    {
        Size = new Size(32, 32);
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public bool? Connected { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var color = !Enabled ? Theme.Background : Connected == true ? Theme.Success : Connected == false ? Theme.Danger : Theme.Muted;
        using var fill = new SolidBrush(color);
        var size = Math.Min(Width, Height) / 2;
        e.Graphics.FillEllipse(fill, (Width - size) / 2, (Height - size) / 2, size, size);
    }
}
