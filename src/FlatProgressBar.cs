using System;
using System.Drawing;
using System.Windows.Forms;

namespace SubVisionAI
{
    /// <summary>
    /// Flat progress bar for the dark wizards: the track is painted in BackColor and the filled
    /// share (Value, a percent from 0 to 100) in FillColor.
    /// </summary>
    internal sealed class FlatProgressBar : Control
    {
        private int _value;
        private Color _fillColor = Color.FromArgb(59, 130, 246);

        public FlatProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.FromArgb(39, 39, 42);
        }

        public int Value
        {
            get => _value;
            set { _value = value; Invalidate(); }
        }

        public Color FillColor
        {
            get => _fillColor;
            set { _fillColor = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            int fillWidth = Width * Math.Max(0, Math.Min(100, _value)) / 100;
            if (fillWidth > 0)
            {
                using var brush = new SolidBrush(_fillColor);
                e.Graphics.FillRectangle(brush, 0, 0, fillWidth, Height);
            }
        }
    }
}
