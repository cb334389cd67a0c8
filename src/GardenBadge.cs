using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaldeNex.Setup
{
    /// <summary>
    /// The round badge beside the setup's title: a soft disc with a flower drawn inside its bounds.
    /// </summary>
    internal sealed class GardenBadge : Control
    {
        internal GardenBadge()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // As in SetupForm.OnPaintBackground, a size too small to draw in is skipped.
            if (Width < 8 || Height < 8) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle disc = new Rectangle(1, 1, Width - 3, Height - 3);
            using (LinearGradientBrush fill = new LinearGradientBrush(
                disc,
                Color.FromArgb(255, 236, 243),
                Color.FromArgb(232, 222, 250),
                LinearGradientMode.ForwardDiagonal))
            using (Pen ring = new Pen(Color.FromArgb(236, 196, 218), 1.5F))
            {
                e.Graphics.FillEllipse(fill, disc);
                e.Graphics.DrawEllipse(ring, disc);
            }

            // The petals scale with the badge, so the flower stays inside any bounds.
            float x = Width / 2F;
            float y = Height / 2F;
            float unit = Width < Height ? Width / 56F : Height / 56F;
            float length = 15 * unit;
            float breadth = 10 * unit;
            using (SolidBrush petal = new SolidBrush(Color.FromArgb(200, 244, 154, 188)))
            using (SolidBrush center = new SolidBrush(Color.FromArgb(230, 247, 190, 70)))
            {
                e.Graphics.FillEllipse(petal, x - breadth / 2, y - length - 2 * unit, breadth, length);
                e.Graphics.FillEllipse(petal, x + 2 * unit, y - breadth / 2, length, breadth);
                e.Graphics.FillEllipse(petal, x - breadth / 2, y + 2 * unit, breadth, length);
                e.Graphics.FillEllipse(petal, x - length - 2 * unit, y - breadth / 2, length, breadth);
                e.Graphics.FillEllipse(center, x - 6 * unit, y - 6 * unit, 12 * unit, 12 * unit);
            }
        }
    }
}
