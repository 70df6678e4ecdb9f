using System.Windows.Forms;

namespace App.Controls
{
    // A list view that paints through a back buffer, so refreshing its rows does not flicker.
    internal sealed class EntryListView : ListView
    {
        public EntryListView()
        {
            DoubleBuffered = true;
        }
    }
}
