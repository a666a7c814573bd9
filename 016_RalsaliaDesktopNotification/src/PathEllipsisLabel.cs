using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// A label that shortens a path that does not fit by leaving out its middle, so the drive and
    /// the file name stay visible.
    /// </summary>
    public class PathEllipsisLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
