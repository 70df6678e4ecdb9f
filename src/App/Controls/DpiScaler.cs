using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Controls
{
    /// <summary>
    /// Sizes a window to the application display scale of its screen when it loads: its client
    /// area, minimum size, layout and fonts follow DpiScaling.ComputeScale, kept inside the
    /// working area less the margin.
    /// </summary>
    internal sealed class DpiScaler : IDisposable
    {
        private readonly Form form;
        private readonly Size designSize;
        private readonly Size minimumSize;
        private readonly int margin;
        private readonly bool center;
        private readonly FontScaler fonts = new FontScaler();
        private float applied = 1F;

        public event Action<float> ScaleApplied;

        public DpiScaler(Form form, Size designSize, Size minimumSize, int margin) : this(form, designSize, minimumSize, margin, true) { }

        /// <summary>
        /// center places the window over its owner again once it has its new size.
        /// </summary>
        public DpiScaler(Form form, Size designSize, Size minimumSize, int margin, bool center)
        {
            if (form == null) throw new ArgumentNullException(Strings.StringTable.Gw());
            this.form = form;
            this.designSize = designSize;
            this.minimumSize = minimumSize;
            this.margin = margin;
            this.center = center;
            form.Load += OnLoad;
        }

        private void OnLoad(object sender, EventArgs e)
        {
            Rectangle area = Screen.FromControl(form).WorkingArea;
            float scale = DpiScaling.ComputeScale(area);
            fonts.Capture(form);
            form.SuspendLayout();
            // The minimum size is lifted first, or it would stop the window from shrinking.
            form.MinimumSize = Size.Empty;
            // Control.Scale works from the current bounds, so only the change since the last
            // scale is applied; fonts are set from their design sizes.
            if (Math.Abs(scale - applied) > 0.001F) form.Scale(new SizeF(scale / applied, scale / applied));
            applied = scale;
            fonts.Apply(form, scale);
            Size client = DpiScaling.ClampSize(DpiScaling.ScaleSize(designSize, scale), area, margin);
            Size minimum = DpiScaling.ScaleSize(minimumSize, scale);
            form.ClientSize = client;
            form.MinimumSize = new Size(Math.Min(minimum.Width, form.Width), Math.Min(minimum.Height, form.Height));
            form.ResumeLayout(true);
            if (center)
            {
                Rectangle over = form.Owner != null ? form.Owner.Bounds : area;
                form.Location = new Point(over.Left + (over.Width - form.Width) / 2, over.Top + (over.Height - form.Height) / 2);
            }
            DpiScaling.FitFormToScreen(form, margin);
            if (ScaleApplied != null) ScaleApplied(scale);
        }

        public void Dispose()
        {
            form.Load -= OnLoad;
        }
    }
}
