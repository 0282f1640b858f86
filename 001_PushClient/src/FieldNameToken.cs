using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client
{
    /// <summary>
    /// Splits a field name on "-" into one item per nesting level, outermost first. Every part but
    /// the last is parsed as a repeating group; the last must be a plain integer ordinal.
    /// </summary>
    internal class FieldNameToken
    {
        private static readonly Regex RegexPattern = new Regex("-", RegexOptions.Compiled);
        private List<FieldNameTokenItem> fieldNameTokens;

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldNameToken"/> class.
        /// </summary>
        private FieldNameToken()
        {
            fieldNameTokens = new List<FieldNameTokenItem>();
        }

        /// <summary>
        /// Parses the specified field name.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        public static FieldNameToken parse(string fieldName)
        {
            FieldNameToken fieldNameToken = null;
            // Regex.Split never returns an empty array, so the null return below is not reached
            // for a non-null name. A name without "-" gives one element, so the token has depth 0.
            var fieldNameElements = RegexPattern.Split(fieldName);
            if (fieldNameElements.Length == 0)
            {
                return null;
            }
            fieldNameToken = new FieldNameToken();
            if (fieldNameElements.Length > 1)
            {
                for (var i = 0; i < fieldNameElements.Length - 1; i++)
                {
                    // A part that is not "ordinalViteration" fails the parse rather than leaving a
                    // null item behind.
                    fieldNameToken.add(FieldNameTokenItem.parseRepeatingGroup(fieldNameElements[i])
                        ?? throw new FormatException("Not a repeating group: " + fieldNameElements[i]));
                }
            }
            // int.Parse throws FormatException on a non-numeric last part and
            // ArgumentNullException is not possible here, so a malformed name fails the whole
            // parse rather than returning null.
            fieldNameToken.add(new FieldNameTokenItem(int.Parse(fieldNameElements[fieldNameElements.Length - 1])));
            return fieldNameToken;
        }

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        private void add(FieldNameTokenItem item)
        {
            fieldNameTokens.Add(item);
        }

        /// <summary>
        /// Gets the field ordinal.
        /// </summary>
        /// <param name="level">The level.</param>
        public int getFieldOrdinal(int level)
        {
            // An out-of-range level returns 0 rather than throwing, so callers cannot tell a
            // missing level from an ordinal of 0.
            if (level < 0 || fieldNameTokens.Count <= level)
            {
                return 0;
            }
            return fieldNameTokens.ToArray()[level].FieldOrdinal;
        }

        /// <summary>
        /// Gets the depth.
        /// </summary>
        public int getDepth()
        {
            // Depth counts levels below the first: "a-b-3" has three items and depth 2, a plain
            // "3" has depth 0.
            return (fieldNameTokens.Count - 1);
        }

        /// <summary>
        /// Gets the iteration.
        /// </summary>
        /// <param name="level">The level.</param>
        public int getIteration(int level)
        {
            // Same range rule as getFieldOrdinal: an out-of-range level gives 0.
            if (level < 0 || fieldNameTokens.Count <= level)
            {
                return 0;
            }
            return fieldNameTokens.ToArray()[level].Iteration;
        }

        /// <summary>
        /// Tostrings this instance.
        /// </summary>
        public string tostring()
        {
            var sb = new StringBuilder();
            if (fieldNameTokens != null)
            {
                foreach (FieldNameTokenItem f in fieldNameTokens)
                {
                    sb.Append(f.tostring());
                }
            }
            return sb.ToString();
        }
    }
}
