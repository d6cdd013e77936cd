/*
 * Adds a case-insensitive, culture-independent substring test to String as an extension method.
 */
namespace Zalbevan
{
    using System;

    public static class StringExtensions
    {
        /// <summary>
        /// A case-insensitive substring test.
        /// </summary>
        public static Boolean ContainsNoCase(this String text, String value)
        {
            return text.Contains(value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
