// Stand-in for DarkUI's DarkToolWindow (DarkUI is not served here): a dark tool window with its title on top,
// which the host docks, closes and shows again.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DarkUI.Docking
{
    public enum DarkDockArea
    {
        Document,
        Left,
        Right,
        Bottom
    }

    public class DarkToolWindow : UserControl
    {
        public DarkToolWindow()
        {
            BackColor = Color.FromArgb(60, 63, 65);
            Padding = new Padding(0, 25, 0, 0);
        }

        public string DockText { get; set; }
        public DarkDockArea DefaultDockArea { get; set; }
        public string SerializationKey { get; set; }
        public event EventHandler WindowClosed;

        // The host closing the window; it shows it again by adding it back and making it visible.
        public void Close()
        {
            Visible = false;
            if (Parent != null)
            {
                Parent.Controls.Remove(this);
            }
            WindowClosed?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawString(DockText, Font, Brushes.Gainsboro, 5, 6);
            base.OnPaint(e);
        }
    }
}
