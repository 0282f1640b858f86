/*
 * Represents one element of a parsed field name: a field ordinal and, for a repeating group, which
 * iteration of that group it is. parseRepeatingGroup reads the text form, and tostring writes it
 * back out.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client
{
    class FieldNameTokenItem
    {

        public int FieldOrdinal;
        public int Iteration;
        public Boolean IsRepeatingGroup;

        private FieldNameTokenItem()
        { 
        }

        public FieldNameTokenItem(int fieldOrdinal)
        { 
            FieldOrdinal = fieldOrdinal;
        }

        private static readonly Regex RegexPattern = new Regex("V", RegexOptions.Compiled);

        /// <summary>
        /// Splitting "3V2" on V gives ordinal 3 and iteration 2. Text without exactly one V returns
        /// null. An empty or non-numeric part, such as in "3V", makes Int32.Parse throw.
        /// </summary>
        public static FieldNameTokenItem parseRepeatingGroup(String repeatingGroup)
        {
            FieldNameTokenItem fieldNameTokenItem = null;

            String[] split = RegexPattern.Split(repeatingGroup);
            if (2 == split.Length)
            {
                fieldNameTokenItem = new FieldNameTokenItem();
                fieldNameTokenItem.FieldOrdinal = Int32.Parse(split[0]);
                fieldNameTokenItem.Iteration = Int32.Parse(split[1]);
                fieldNameTokenItem.IsRepeatingGroup = true;
            }

            return fieldNameTokenItem;
        }

        public String tostring()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(FieldOrdinal);
            if (IsRepeatingGroup)
            {
                // A repeating group prints as "3V2-", the same shape Marker.tostring builds, while
                // a plain item prints only its ordinal.
                sb.Append(string.Format("V{0}-", Iteration));
            }

            return sb.ToString();
        }
    }
}
