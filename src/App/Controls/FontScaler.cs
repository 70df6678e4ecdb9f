using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App.Controls
{
    /// <summary>
    /// Remembers the design fonts of a control tree and sets them again at a scale.
    /// </summary>
    internal sealed class FontScaler
    {
        private readonly Dictionary<Control, Font> fonts = new Dictionary<Control, Font>();

        /// <summary>
        /// Only controls not seen before are recorded, so capturing an already scaled tree again
        /// keeps the design fonts.
        /// </summary>
        public void Capture(Control root)
        {
            if (root == null) return;
            if (!fonts.ContainsKey(root))
            {
                fonts.Add(root, root.Font);
                root.Disposed += delegate { fonts.Remove(root); };
            }
            foreach (Control child in root.Controls) Capture(child);
        }

        public void Apply(Control root, float scale)
        {
            if (root == null) return;
            Font design;
            if (fonts.TryGetValue(root, out design))
            {
                float size = design.Size * scale;
                // An unchanged size keeps the current font, so no needless relayout follows.
                if (root.Font.Size != size || root.Font.Style != design.Style || root.Font.Name != design.Name)
                    root.Font = new Font(design.FontFamily, size, design.Style, design.Unit);
            }
            foreach (Control child in root.Controls) Apply(child, scale);
        }
    }
}
