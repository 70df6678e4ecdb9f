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
        private readonly LayoutScaler layout = new LayoutScaler();
        private readonly FontScaler fonts = new FontScaler();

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
            layout.Capture(form);
            fonts.Capture(form);
            form.SuspendLayout();
            // The minimum size is lifted first, or it would stop the window from shrinking.
            form.MinimumSize = Size.Empty;
            layout.Apply(form, scale);
            // Fonts keep the small reserve DpiScaling adds to text below full scale.
            fonts.Apply(form, DpiScaling.ScaleForDpi(scale));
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
