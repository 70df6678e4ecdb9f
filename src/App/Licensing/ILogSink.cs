/*
 * Contract for writing one log entry from category, message, detail and source.
 */
namespace App.Licensing
{
    internal interface ILogSink
    {
        void WriteEntry(string category, string message, string detail, string source);
    }
}
