using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App.Controls
{
    /// <summary>
    /// Remembers the design bounds, padding and margins of a control tree and lays it out again
    /// at a scale. The root keeps its location, which belongs to its own parent.
    /// </summary>
    internal sealed class LayoutScaler
    {
        private readonly Dictionary<Control, Design> designs = new Dictionary<Control, Design>();

        /// <summary>
        /// Only controls not seen before are recorded, so capturing an already scaled tree again
        /// keeps the design values.
        /// </summary>
        public void Capture(Control root)
        {
            if (root == null) return;
            if (!designs.ContainsKey(root))
            {
                designs.Add(root, new Design { Bounds = root.Bounds, Padding = root.Padding, Margin = root.Margin });
                root.Disposed += delegate { designs.Remove(root); };
            }
            foreach (Control child in root.Controls) Capture(child);
        }

        public void Apply(Control root, float scale)
        {
            Design design;
            if (root == null || !designs.TryGetValue(root, out design)) return;
            root.Size = DpiScaling.ScaleSize(design.Bounds.Size, scale);
            ApplySpacing(root, design, scale);
            foreach (Control child in root.Controls) ApplyTree(child, scale);
        }

        private void ApplyTree(Control control, float scale)
        {
            Design design;
            if (designs.TryGetValue(control, out design))
            {
                control.Bounds = new Rectangle(DpiScaling.ScalePoint(design.Bounds.Location, scale), DpiScaling.ScaleSize(design.Bounds.Size, scale));
                ApplySpacing(control, design, scale);
            }
            foreach (Control child in control.Controls) ApplyTree(child, scale);
        }

        private static void ApplySpacing(Control control, Design design, float scale)
        {
            control.Padding = Scale(design.Padding, scale);
            control.Margin = Scale(design.Margin, scale);
        }

        private static Padding Scale(Padding value, float scale)
        {
            return new Padding((int)Math.Round(value.Left * scale), (int)Math.Round(value.Top * scale), (int)Math.Round(value.Right * scale), (int)Math.Round(value.Bottom * scale));
        }

        private struct Design
        {
            public Rectangle Bounds;
            public Padding Padding;
            public Padding Margin;
        }
    }
}
