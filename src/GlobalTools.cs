/*
 * Joins any sequence of strings with a separator, as string.Join does.
 */
using System.Collections.Generic;

namespace RaldaNo.HereMap.DataProvider
{
    public static class GlobalTools
    {
        public static string Join(string separator, IEnumerable<string> values)
        {
            return string.Join(separator, values);
        }
    }
}
