/*
 * Exposes the language associated with a file session as a string.
 */
namespace App.Licensing
{
    internal interface ISessionLanguage
    {
        string FileSessionLanguage { get; }
    }
}
