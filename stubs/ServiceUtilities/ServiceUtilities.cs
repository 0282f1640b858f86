// Stand-in for the maker's ServiceUtilities library, which no registry serves: only the members
// that Push.Client and Push.Director call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceUtilities
{
    public static class Globals
    {
        /// <summary>
        /// The name of the machine this service runs on, as its log lines name it.
        /// </summary>
        public static string ServerName
        {
            get { return Environment.MachineName; }
        }
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> values)
        {
            return values == null || !values.Any();
        }

        public static string Join<T>(this IEnumerable<T> values, string separator)
        {
            return string.Join(separator, values);
        }
    }
}
