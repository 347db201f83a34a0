/*
 * Argument guards that throw before any work starts: ArgumentNullException for a null value, and
 * ArgumentException, naming the parameter, for a null, empty or whitespace-only string.
 */
using System;

namespace AionCore.Services
{
    static class Exceptions
    {
        public static void ThrowIfNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void ThrowIfEmptyOrWhitespace(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"'{name}' cannot be empty or whitespace.", name);
        }
    }
}
