/*
 * Joins strings into a quoted English list with "and" before the last item, so a, b and c become
 * "a", "b" and "c".
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using MELRAVAN.Common;
using Newtonsoft.Json.Linq;

namespace MELRAVAN.Common.Utils
{
    class CopyHelper
    {
        /// <summary>
        /// Null or empty input gives an empty string. Items are not escaped, so quotes inside items
        /// pass through.
        /// </summary>
        public static string GetListString(List<String> list)
        {
            if (list == null || list.Count == 0)
            {
                return string.Empty;
            }

            if (list.Count == 1)
            {
                return "\"" + list[0] + "\"";
            }
            else if (list.Count == 2)
            {
                return $"\"{list[0]}\" and \"{list[1]}\"";
            }
            else
            {
                var joinedString = string.Join("\", \"", list.GetRange(0, list.Count - 1));
                joinedString = $"\"{joinedString}\" and \"{list[list.Count - 1]}\"";
                return joinedString;
            }
        }

    }

}
