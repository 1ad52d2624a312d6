using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace DMAIProSetup
{
    /// <summary>The frame every setup page is shown in: a title band, the body the page's controls go into, and
    /// the Back, Next and Cancel buttons.</summary>
    internal class SetupWindow : Form
    {
        protected readonly Button back = new Button { Text = "< Back", Left = 326, Top = 412, Width = 90, Height = 30 };
        protected readonly Button next = new Button { Text = "Next >", Left = 422, Top = 412, Width = 90, Height = 30 };
        protected readonly Button cancel = new Button { Text = "Cancel", Left = 522, Top = 412, Width = 90, Height = 30 };
        protected readonly Panel body = new Panel { Left = 0, Top = 84, Width = 640, Height = 316 };
        private readonly Label title = new Label { Left = 28, Top = 14, Width = 584, Height = 30, Font = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold) };
        private readonly Label subtitle = new Label { Left = 28, Top = 48, Width = 584, Height = 24 };

        public SetupWindow(string caption)
        {
            Text = caption;
            ClientSize = new Size(640, 456);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Panel band = new Panel { Left = 0, Top = 0, Width = 640, Height = 80, BackColor = Color.White };
            band.Controls.Add(title);
            band.Controls.Add(subtitle);
            Controls.Add(band);
            Controls.Add(body);
            Controls.Add(back);
            Controls.Add(next);
            Controls.Add(cancel);
        }

        /// <summary>Replaces the body with the given controls under a new title and subtitle.</summary>
        protected void Page(string caption, string sub, params Control[] controls)
        {
            title.Text = caption;
            subtitle.Text = sub;
            body.Controls.Clear();
            body.Controls.AddRange(controls);
        }

        public static Label Para(string text, int top, int height)
        {
            return new Label { Text = text, Left = 28, Top = top, Width = 584, Height = height };
        }

        /// <summary>Shows pages 0..n-1 through show and saves each as page-N.png in folder (for /snapshot=).</summary>
        public void Snapshot(string folder, int n, Action<int> show)
        {
            Directory.CreateDirectory(folder);
            Show();
            for (int i = 0; i < n; i++)
            {
                show(i);
                Refresh();
                for (int k = 0; k < 10; k++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(30);
                }
                // Taken from the screen, so the page looks exactly as it is shown.
                using (Bitmap b = new Bitmap(Width, Height))
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.CopyFromScreen(Location, Point.Empty, Size);
                    b.Save(Path.Combine(folder, "page-" + i + ".png"), ImageFormat.Png);
                }
            }
            Hide();
        }
    }

    internal static class DpiScale
    {
        /// <summary>The font at the given point size; Windows Forms scales points with the screen's DPI.</summary>
        public static Font CreateFont(string name, float size)
        {
            return new Font(name, size);
        }
    }
}
