/*
 * Owner-draws TabControl tab headers. Each tab gets a dark fill and bold text, green when selected
 * and grey otherwise, and the selected tab gets a green accent line on the edge facing the page.
 * Left and Right tabs have their text rotated to run along the tab.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RegisTrace_v2.UI
{
    /// <summary>
    /// Helper для TabControl:
    /// Любые вкладки:
    /// активная = зеленый текст + зеленая полоска
    /// неактивная = серый текст
    ///
    /// Важно:
    /// - для Top используется обычный горизонтальный текст
    /// - для Left/Right используется vertical text
    /// - для Bottom используется обычный горизонтальный текст
    /// </summary>
    public static class TabStyleHelper
    {
        private static readonly Color ActiveTextColor = Color.LimeGreen;
        private static readonly Color InactiveTextColor = Color.FromArgb(130, 130, 130);
        private static readonly Color ActiveBackColor = Color.FromArgb(30, 50, 30);
        private static readonly Color InactiveBackColor = Color.FromArgb(25, 25, 25);

        /// <summary>
        /// Removing the handler before adding it keeps repeated Apply calls from drawing each tab
        /// twice. DrawItem is only raised when the control's DrawMode is OwnerDrawFixed, which
        /// Apply does not set.
        /// </summary>
        public static void Apply(TabControl tabControl)
        {
            if (tabControl == null) return;
            tabControl.DrawItem -= TabControl_DrawItem;
            tabControl.DrawItem += TabControl_DrawItem;
        }

        private static void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            var tc = sender as TabControl;
            // Ignores senders that are not a TabControl and indices outside the current tab list.
            if (tc == null || e.Index < 0 || e.Index >= tc.TabCount) return;

            bool selected = (e.Index == tc.SelectedIndex);
            string text = tc.TabPages[e.Index].Text;
            Rectangle bounds = e.Bounds;
            Graphics g = e.Graphics;

            Color textColor = selected ? ActiveTextColor : InactiveTextColor;
            Color backColor = selected ? ActiveBackColor : InactiveBackColor;

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (Brush bgBrush = new SolidBrush(backColor))
                g.FillRectangle(bgBrush, bounds);

            bool isVertical = tc.Alignment == TabAlignment.Left ||
                              tc.Alignment == TabAlignment.Right;

            // The font, brush and StringFormat are disposed after each draw.
            using (Font boldFont = new Font(tc.Font.FontFamily, tc.Font.Size, FontStyle.Bold))
            using (Brush textBrush = new SolidBrush(textColor))
            {
                using StringFormat sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter
                };

                if (isVertical)
                {
                    // The transform is saved and restored so the accent line below is drawn in
                    // untransformed coordinates.
                    GraphicsState state = g.Save();

                    float cx = bounds.Left + bounds.Width / 2f;
                    float cy = bounds.Top + bounds.Height / 2f;

                    g.TranslateTransform(cx, cy);

                    // Rotating about the tab centre by 270 degrees makes Left tabs read bottom to
                    // top, and 90 degrees makes Right tabs read top to bottom.
                    if (tc.Alignment == TabAlignment.Left)
                        g.RotateTransform(270f);
                    else
                        g.RotateTransform(90f);

                    // Width and height swap in the rotated frame, and the rectangle is centred on
                    // the origin: a tab 30 wide and 100 tall gives (-50, -15, 100, 30).
                    RectangleF rotatedBounds = new RectangleF(
                        -bounds.Height / 2f,
                        -bounds.Width / 2f,
                        bounds.Height,
                        bounds.Width);

                    g.DrawString(text, boldFont, textBrush, rotatedBounds, sf);

                    g.Restore(state);
                }
                else
                {
                    g.DrawString(text, boldFont, textBrush, bounds, sf);
                }
            }

            // The 2-pixel accent sits on the side facing the tab page: the right edge for Left
            // tabs, the left edge for Right tabs, the bottom for Top and the top for Bottom. It is
            // inset 2 pixels at each end.
            if (selected)
            {
                using (Pen accentPen = new Pen(ActiveTextColor, 2f))
                {
                    if (tc.Alignment == TabAlignment.Left)
                    {
                        int x = bounds.Right - 1;
                        g.DrawLine(accentPen, x, bounds.Top + 2, x, bounds.Bottom - 2);
                    }
                    else if (tc.Alignment == TabAlignment.Right)
                    {
                        int x = bounds.Left + 1;
                        g.DrawLine(accentPen, x, bounds.Top + 2, x, bounds.Bottom - 2);
                    }
                    else if (tc.Alignment == TabAlignment.Top)
                    {
                        int y = bounds.Bottom - 1;
                        g.DrawLine(accentPen, bounds.Left + 2, y, bounds.Right - 2, y);
                    }
                    else
                    {
                        int y = bounds.Top + 1;
                        g.DrawLine(accentPen, bounds.Left + 2, y, bounds.Right - 2, y);
                    }
                }
            }
        }
    }
}
