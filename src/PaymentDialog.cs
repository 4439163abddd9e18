/*
 * Shows a fixed-size dialog, centered on its parent, once the trial has ended. It stacks a title,
 * a payment message, a QR image, the website link and a close button in one themed column. The row
 * sizes are set so that the image row takes all leftover height.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GameMicMixer;

public sealed class PaymentDialog : Form {
    public PaymentDialog() {
        Text = "试用已结束";
        ClientSize = new Size(430, 610);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // The theme is applied first so the labels below inherit its 10 pt font and colors unless
        // they set their own.
        ProductTheme.ApplyForm(this);

        var layout = new TableLayoutPanel {Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 5, BackColor = ProductTheme.Background};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        // The only percent row gets what the fixed rows leave: 610 high minus 56 of padding minus
        // 193 of fixed rows gives 361 px, and the picture's margins take 12 px of that.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        Controls.Add(layout);

        var title = new Label {
            Text = "一天试用已结束",
            Font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold),
            ForeColor = ProductTheme.Text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        var message = new Label {
            Text = "支付 9.9 元即可获得专业版与后续更新。\n请扫描二维码添加微信联系 Zallario 工作室。",
            ForeColor = ProductTheme.Muted,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        var qr = new PictureBox {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Margin = new Padding(46, 6, 46, 6)
        };
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "zallario-wechat.jpg");
        // A missing image file is tolerated, and the box then stays a blank white area.
        if (File.Exists(path)) qr.Image = Image.FromFile(path);
        var site = ProductTheme.WebsiteLink();
        site.Anchor = AnchorStyles.None;
        var close = new Button {Text = "关闭", Anchor = AnchorStyles.None};
        ProductTheme.StyleButton(close, true);
        close.Click += (_, _) => Close();
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(message, 0, 1);
        layout.Controls.Add(qr, 0, 2);
        layout.Controls.Add(site, 0, 3);
        layout.Controls.Add(close, 0, 4);
    }
}
