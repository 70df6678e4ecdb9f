/*
 * Shows transcription records as owner-drawn rounded cards, each with a timestamp line and a
 * preview of up to two lines of transcript. OnDrawItem lays out each row from the current row
 * height and fonts. GetBoundedPreview turns the transcript into wrapped text with an ellipsis and
 * caches it per record. ApplyScale swaps the fonts and row height for a new DPI and clears the
 * cache, because every cached line break depends on the old font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using Strings;
using Whisper;

namespace App.Controls
{
    internal sealed class TranscriptListBox : ListBox
    {
        private const int DefaultHistoryRowHeight = 96;
        private const int HistoryPreviewLimit = 400;
        /// <summary>
        /// Once this many records are cached, the whole cache is cleared rather than evicting
        /// single entries.
        /// </summary>
        private const int HistoryPreviewCacheLimit = 256;
        private Font metadataFont;
        private Font previewFont;
        /// <summary>
        /// Keyed by record Id. An entry is reused only while the transcript length and the preview
        /// width both match.
        /// </summary>
        private readonly Dictionary<long, RenderCacheEntry> previewCache = new Dictionary<long, RenderCacheEntry>();

        public TranscriptListBox()
        {
            // A fixed draw mode gives every row the same ItemHeight, which ApplyScale changes.
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = DefaultHistoryRowHeight;
            IntegralHeight = false;
            BorderStyle = BorderStyle.None;
            BackColor = UiTheme.ColorPaper;
            ForeColor = UiTheme.ColorInk;
            metadataFont = new Font(StringTable.GetString87(), 9F, FontStyle.Regular, GraphicsUnit.Point);
            previewFont = new Font(StringTable.GetString86(), 8.8F, FontStyle.Regular, GraphicsUnit.Point);
        }

        internal void ApplyScale(float policyScale)
        {
            // The row height never goes below 78 pixels, however small the scale.
            ItemHeight = Math.Max(78, DpiScaling.ScaleSize(new Size(1, DefaultHistoryRowHeight), policyScale).Height);
            float p = DpiScaling.ScaleForDpi(policyScale);
            Font oldMetadata = metadataFont;
            Font oldPreview = previewFont;
            metadataFont = new Font(StringTable.GetString87(), DpiScaling.MaxOf(9F, p), FontStyle.Regular, GraphicsUnit.Point);
            previewFont = new Font(StringTable.GetString86(), DpiScaling.MaxOf(8.8F, p), FontStyle.Regular, GraphicsUnit.Point);
            // The old fonts are disposed only after the new ones are assigned, so a repaint never
            // sees a disposed font.
            oldMetadata.Dispose();
            oldPreview.Dispose();
            // Cached line breaks were measured with the old font, so they are no longer valid.
            previewCache.Clear();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                metadataFont.Dispose();
                previewFont.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnDrawItem(DrawItemEventArgs eventArgs)
        {
            // Index is -1 when an empty list is drawn with focus, and such calls are ignored.
            if (eventArgs.Index < 0 || eventArgs.Index >= Items.Count)
            {
                return;
            }

            bool selected = (eventArgs.State & DrawItemState.Selected) != 0;
            Rectangle bounds = eventArgs.Bounds;
            // Insets of 4 px on each side and 3 px top and bottom separate the cards. The Max
            // calls keep the width and height at least 1 so a very small row still gives a valid
            // path.
            Rectangle rowBounds = new Rectangle(
                bounds.Left + 4,
                bounds.Top + 3,
                Math.Max(1, bounds.Width - 8),
                Math.Max(1, bounds.Height - 6));
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);

            using (SolidBrush outerBrush = new SolidBrush(BackColor))
            {
                // The full row is painted with the list background first, so the corners outside
                // the rounded card do not keep pixels from the previous paint.
                eventArgs.Graphics.FillRectangle(outerBrush, bounds);
            }

            Color rowBrushColor = selected ? UiTheme.ColorAccentTint : UiTheme.ColorIvory;
            Color borderColor = selected
                ? UiTheme.BlendColors(UiTheme.ColorTaupe, UiTheme.ColorAccent, 0.55F)
                : UiTheme.ColorBorderBeige;
            using (GraphicsPath path = UiTheme.CreateRoundedPath(rowBounds, 12))
            using (SolidBrush brush = new SolidBrush(rowBrushColor))
            using (Pen borderPen = new Pen(borderColor))
            {
                eventArgs.Graphics.FillPath(brush, path);
                eventArgs.Graphics.DrawPath(borderPen, path);
            }

            if (selected)
            {
                using (SolidBrush accentBrush = new SolidBrush(UiTheme.ColorAccent))
                {
                    // A 4 px bar placed 12 px from the top and bottom of the card marks the
                    // selected row.
                    Rectangle accentBounds = new Rectangle(
                        rowBounds.Left + 6,
                        rowBounds.Top + 12,
                        4,
                        rowBounds.Height - 24);
                    using (GraphicsPath accentPath = UiTheme.CreateRoundedPath(accentBounds, 2))
                    {
                        eventArgs.Graphics.FillPath(accentBrush, accentPath);
                    }
                }
            }

            TranscriptionRecord entry = Items[eventArgs.Index] as TranscriptionRecord;
            // Items that are not TranscriptionRecord still get a card, but no text.
            if (entry == null)
            {
                return;
            }

            // Padding scales with the card. For a 440×90 card: horizontal 20, top 9, gap 3.
            int horizontalPadding = Math.Max(16, rowBounds.Width / 22);
            int topPadding = Math.Max(7, rowBounds.Height / 10);
            int timestampGap = Math.Max(3, rowBounds.Height / 24);
            int timestampHeight = Math.Max(16, metadataFont.Height + 1);
            Rectangle timestampBounds = new Rectangle(
                rowBounds.Left + horizontalPadding,
                rowBounds.Top + topPadding,
                rowBounds.Width - (horizontalPadding * 2),
                timestampHeight);
            TextRenderer.DrawText(
                eventArgs.Graphics,
                App.Licensing.DateText.Format(entry.StartedLocal),
                metadataFont,
                timestampBounds,
                selected ? UiTheme.ColorAccentAlt : UiTheme.ColorInk,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // The preview fills the rest of the card below the timestamp, keeping the same bottom
            // padding as the top, with a minimum height of 16 px.
            Rectangle previewBounds = new Rectangle(
                rowBounds.Left + horizontalPadding,
                timestampBounds.Bottom + timestampGap,
                rowBounds.Width - (horizontalPadding * 2),
                Math.Max(16, rowBounds.Bottom - topPadding - timestampBounds.Bottom - timestampGap));
            string preview = GetBoundedPreview(eventArgs.Graphics, entry, previewBounds.Width);
            // WordBreak is used because the preview text already holds line breaks from
            // WrapPreviewText.
            TextRenderer.DrawText(
                eventArgs.Graphics,
                preview,
                previewFont,
                previewBounds,
                selected ? UiTheme.ColorInk : UiTheme.ColorMutedInk,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        private string GetBoundedPreview(Graphics graphics, TranscriptionRecord entry, int width)
        {
            int transcriptLength = entry.Transcript == null ? 0 : entry.Transcript.Length;
            RenderCacheEntry cached;
            // A cache hit needs the same transcript length and the same width, so resizing the
            // list or appending text rebuilds the preview.
            if (previewCache.TryGetValue(entry.Id, out cached) && cached.transcriptLength == transcriptLength && cached.cachedWidth == width)
            {
                return cached.cachedText;
            }

            string source = entry.Transcript;
            // Only the first 400 characters are wrapped, which limits how many text measurements
            // one row can need.
            if (source != null && source.Length > HistoryPreviewLimit)
            {
                source = source.Substring(0, HistoryPreviewLimit);
            }

            string displayed = PreparePreviewText(source);
            if (string.IsNullOrEmpty(displayed))
            {
                // Blank and whitespace-only transcripts show a localized placeholder instead of an
                // empty card.
                displayed = Localizer.Translate("Empty transcription", "Lege Transkription");
            }

            // The preview is capped at two lines.
            string bounded = WrapPreviewText(graphics, displayed, previewFont, width, 2);
            if (previewCache.Count >= HistoryPreviewCacheLimit)
            {
                previewCache.Clear();
            }

            cached = new RenderCacheEntry();
            cached.transcriptLength = transcriptLength;
            cached.cachedWidth = width;
            cached.cachedText = bounded;
            previewCache[entry.Id] = cached;
            return bounded;
        }

        private static string PreparePreviewText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return raw.Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>
        /// Fills lines greedily word by word, up to maxLines. A single word wider than the line is
        /// cut with an ellipsis. If words are left over, the last line is shortened to end in an
        /// ellipsis.
        /// </summary>
        private static string WrapPreviewText(Graphics graphics, string text, Font font, int width, int maxLines)
        {
            if (string.IsNullOrWhiteSpace(text) || width <= 1 || maxLines <= 0)
            {
                return string.Empty;
            }

            // Only spaces separate words, so runs of spaces collapse and tabs stay inside words.
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> lines = new List<string>();
            int index = 0;
            while (index < words.Length && lines.Count < maxLines)
            {
                StringBuilder line = new StringBuilder();
                while (index < words.Length)
                {
                    string candidate = line.Length == 0 ? words[index] : line.ToString() + " " + words[index];
                    if (MeasurePreviewWidth(graphics, candidate, font, width))
                    {
                        line.Clear();
                        line.Append(candidate);
                        index++;
                        continue;
                    }

                    // A word that does not fit on an empty line is cut and still consumed, so
                    // every pass of the outer loop moves forward by at least one word.
                    if (line.Length == 0)
                    {
                        line.Append(FitPreviewLine(graphics, words[index], font, width));
                        index++;
                    }

                    break;
                }

                if (line.Length > 0)
                {
                    lines.Add(line.ToString());
                }
            }

            // Example: with words enough for three lines and maxLines 2, index stops before the
            // third line's words, and the second line is trimmed until it plus the ellipsis fits.
            if (index < words.Length && lines.Count > 0)
            {
                int last = lines.Count - 1;
                lines[last] = FitPreviewLine(graphics, lines[last], font, width);
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        private static bool MeasurePreviewWidth(Graphics graphics, string text, Font font, int width)
        {
            // Size.Empty means no size limit. NoPadding measures the same way the preview is
            // drawn, so a line that fits here also fits when drawn.
            Size measured = TextRenderer.MeasureText(
                graphics,
                text,
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            return measured.Width <= width;
        }

        private static string FitPreviewLine(Graphics graphics, string text, Font font, int width)
        {
            string candidate = text.TrimEnd();
            // A line that already ends with an ellipsis, such as a cut word, does not get a second
            // one.
            string suffix = candidate.EndsWith("…", StringComparison.Ordinal) ? string.Empty : "…";
            // Characters are removed from the end until the text plus the suffix fits. If nothing
            // fits, the result is the ellipsis alone.
            while (candidate.Length > 0 && !MeasurePreviewWidth(graphics, candidate + suffix, font, width))
            {
                // Trailing spaces are removed after each cut, so the ellipsis never follows a
                // space.
                candidate = candidate.Substring(0, candidate.Length - 1).TrimEnd();
            }

            return candidate + suffix;
        }

        /// <summary>
        /// The cached preview for one record, with the transcript length and width it was built
        /// for.
        /// </summary>
        private sealed class RenderCacheEntry
        {
            public int transcriptLength;
            public int cachedWidth;
            public string cachedText;
        }
    }
}
