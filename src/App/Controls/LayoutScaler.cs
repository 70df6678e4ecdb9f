using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App.Controls
{
    /// <summary>
    /// Remembers the design bounds of a control tree and lays it out again at a scale. The root
    /// keeps its location, which belongs to its own parent.
    /// </summary>
    internal sealed class LayoutScaler
    {
        private readonly Dictionary<Control, Rectangle> bounds = new Dictionary<Control, Rectangle>();

        /// <summary>
        /// Only controls not seen before are recorded, so capturing an already scaled tree again
        /// keeps the design bounds.
        /// </summary>
        public void Capture(Control root)
        {
            if (root == null) return;
            if (!bounds.ContainsKey(root))
            {
                bounds.Add(root, root.Bounds);
                root.Disposed += delegate { bounds.Remove(root); };
            }
            foreach (Control child in root.Controls) Capture(child);
        }

        public void Apply(Control root, float scale)
        {
            Rectangle design;
            if (root == null || !bounds.TryGetValue(root, out design)) return;
            root.Size = DpiScaling.ScaleSize(design.Size, scale);
            foreach (Control child in root.Controls) ApplyTree(child, scale);
        }

        private void ApplyTree(Control control, float scale)
        {
            Rectangle design;
            if (bounds.TryGetValue(control, out design))
                control.Bounds = new Rectangle(DpiScaling.ScalePoint(design.Location, scale), DpiScaling.ScaleSize(design.Size, scale));
            foreach (Control child in control.Controls) ApplyTree(child, scale);
        }
    }
}
