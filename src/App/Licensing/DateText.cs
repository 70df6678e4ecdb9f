using System;
using System.Globalization;

namespace App.Licensing
{
    // A local date and time as the user's culture writes it short.
    internal static class DateText
    {
        public static string Format(DateTime value)
        {
            return value.ToString("g", CultureInfo.CurrentCulture);
        }
    }
}
