/*
 * Contract that answers whether a given token string is valid.
 */
namespace App.Licensing
{
    internal interface ITokenValidator
    {
        bool IsValid(string token);
    }
}
