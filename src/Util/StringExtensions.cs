namespace KidsGuard.Util
{
    using System;

    /// <summary>
    /// Extension methods for strings that aren't specific to a particular library.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Null and empty input are returned as they are; otherwise only the first character
        /// changes, e.g. "Name" becomes "name".
        /// </summary>
        public static string LowerFirst(this string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                // Lower-cases with the current culture, so the result can differ between machines.
                return input[0].ToString().ToLower() + input.Substring(1);

            }
            return input;
        }
    }
}
