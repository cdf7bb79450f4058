/*
 * Maps the market maker name and ECN code fields, and builds an ADVISE query asking ECN_INFO for
 * every field id found on this type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace QuadaRo.MarketData.Interop.CAL
{
    public class ECNCode
    {
        public ECNCode()
        {
        }

        [CALField(CALField.MarketMakerName)]
        public string MarketMakerName { get; set; }

        [CALField(CALField.ECNCode)]
        public int ECN { get; set; }

        /// <summary>
        /// Field ids come from the CALField attributes on this type, in the order
        /// CALFieldBuilder.GetFieldIDs returns them. Ids a and b give "ADVISE a, b FROM ECN_INFO".
        /// </summary>
        public static string CQLQuery()
        {
            List<int> fieldIDs = CALFieldBuilder.GetFieldIDs(typeof(ECNCode));
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("ADVISE ");
            stringBuilder.Append(string.Join(", ", (from f in fieldIDs
                                                    select f.ToString()).ToArray<string>()));
            stringBuilder.Append(" FROM ECN_INFO");
            return stringBuilder.ToString();
        }
    }
}
