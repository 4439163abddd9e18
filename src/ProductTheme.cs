/*
 * Holds the app's dark palette and helpers that restyle standard WinForms controls in place, plus
 * a factory for the website link. Callers create the controls themselves and pass them in. The
 * helpers only set colors, fonts and sizing, and for lists they add a custom draw handler.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GameMicMixer;

public static class ProductTheme
{
    public static readonly Color Background = Color.FromArgb(12, 17, 26);
    public static readonly Color Panel = Color.FromArgb(20, 29, 43);
    public static readonly Color Field = Color.FromArgb(28, 39, 56);
    public static readonly Color Border = Color.FromArgb(57, 75, 99);
    public static readonly Color Text = Color.FromArgb(234, 241, 250);
    public static readonly Color Muted = Color.FromArgb(157, 176, 199);
    public static readonly Color Accent = Color.FromArgb(41, 183, 220);
    public static readonly Color AccentDark = Color.FromArgb(19, 125, 161);

    public static void ApplyForm(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = Text;
        form.Font = new Font("Microsoft YaHei UI", 10);
    }

    public static void StyleButton(Button button, bool primary = false)
    {
        // AutoSize lets the width follow the caption, while the 34 px minimum keeps short captions
        // at a uniform height.
        button.AutoSize = true;
        button.MinimumSize = new Size(0, 34);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Accent : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? AccentDark : Color.FromArgb(35, 49, 69);
        button.BackColor = primary ? AccentDark : Field;
        button.ForeColor = Text;
        button.Padding = new Padding(10, 2, 10, 2);
        button.Cursor = Cursors.Hand;
    }

    public static void StyleField(ComboBox combo)
    {
        combo.BackColor = Field;
        combo.ForeColor = Text;
        combo.FlatStyle = FlatStyle.Flat;
    }

    public static void StyleList(ListBox list)
    {
        list.BackColor = Field;
        list.ForeColor = Text;
        list.BorderStyle = BorderStyle.FixedSingle;
        // With IntegralHeight off, the list can take any height instead of shrinking to a whole
        // number of 31 px rows.
        list.IntegralHeight = false;
        list.DrawMode = DrawMode.OwnerDrawFixed;
        list.ItemHeight = 31;
        // Owner drawing replaces the default painting, so this handler paints both the background
        // and the text, and it draws no focus rectangle.
        list.DrawItem += (_, e) =>
        {
            // An empty list still raises a draw with index -1, and that call has no item to paint.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using var back = new SolidBrush(selected ? AccentDark : Field);
            e.Graphics.FillRectangle(back, e.Bounds);
            // The text is inset 11 px from the left and vertically centered, and it is cut with an
            // ellipsis if wider than the row. GetItemText honors DisplayMember.
            TextRenderer.DrawText(e.Graphics, list.GetItemText(list.Items[e.Index]), list.Font,
                Rectangle.FromLTRB(e.Bounds.Left + 11, e.Bounds.Top, e.Bounds.Right, e.Bounds.Bottom), selected ? Color.White : Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
    }

    public static LinkLabel WebsiteLink()
    {
        var link = new LinkLabel
        {
            Text = "studio-site.example",
            AutoSize = true,
            LinkColor = Accent,
            ActiveLinkColor = Color.White,
            VisitedLinkColor = Accent
        };
        // UseShellExecute is needed for the shell to open the address in the default browser,
        // because it defaults to false on .NET Core and later.
        link.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo("https://studio-site.example") { UseShellExecute = true });
        return link;
    }
}
