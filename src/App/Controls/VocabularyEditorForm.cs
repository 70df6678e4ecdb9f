using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace App.Controls
{
    /// <summary>
    /// Edits the premium vocabulary, the words the engine is told to expect, one a line. Every
    /// change is saved at once, so the next session already reads it.
    /// </summary>
    internal sealed class VocabularyEditorForm : Form
    {
        private readonly TextBox editor;
        private bool loading;

        public VocabularyEditorForm(bool embedded)
        {
            BackColor = UiTheme.ColorWhite;
            if (embedded)
            {
                TopLevel = false;
                FormBorderStyle = FormBorderStyle.None;
            }
            editor = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = UiTheme.ColorPaper,
                ForeColor = UiTheme.ColorInk,
                Font = UiTheme.CreateUiFont(10.5f, false)
            };
            Padding = new Padding(8);
            Controls.Add(editor);
            loading = true;
            try { editor.Text = File.ReadAllText(AppDataPaths.PremiumVocabularyFile, Encoding.UTF8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            loading = false;
            editor.TextChanged += delegate { if (!loading) Save(); };
        }

        /// <summary>
        /// Hands the text, saved or not, to a form that replaces this one.
        /// </summary>
        public void CopyTextTo(VocabularyEditorForm target)
        {
            if (target != null && target != this) target.editor.Text = editor.Text;
        }

        private void Save()
        {
            string path = AppDataPaths.PremiumVocabularyFile;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A side file is swapped in, so the engine never reads a half-written list.
                string temporaryPath = path + Strings.StringTable.GetString8();
                File.WriteAllText(temporaryPath, editor.Text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            catch (IOException ex) { Logger.WriteLog(ex.Message); }
            catch (UnauthorizedAccessException ex) { Logger.WriteLog(ex.Message); }
        }
    }
}
