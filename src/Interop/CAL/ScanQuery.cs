using System.Collections.Generic;





using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Interop.CAL.Scanner;


namespace QuadaRo.MarketData.Interop.CAL
{
    static class ScanQuery
    {
        /// <summary>
        /// Clauses are appended in a fixed order, and each one ends with a space so the next AND
        /// joins cleanly. The region defaults to US when none is set.
        /// </summary>
        public static string CqlScanQuery(ScanDefinition scanAttributes)
        {
            string cql = "ADVISE 31,36 FROM SCANNING WHERE ";
            //Region Info
            string region = $"511 = \"{(scanAttributes.Region != null ? scanAttributes.Region.TwoLetterISORegionName : "US")}\" ";
            string universe = "";
            // An empty universe, included list or excluded list leaves its clause out entirely.
            if (scanAttributes.Universe.Length > 0)
                universe = $"AND 359 = \"{scanAttributes.Universe}\" ";

            string included = "";
            if (scanAttributes.Included.Count > 0)
            {
                string incl = "";
                // Items are joined with semicolons, e.g. A;B;C.
                foreach (var include in scanAttributes.Included)
                {
                    if (incl.Length > 0)
                        incl += ";";

                    incl += include;
                }
                included = $"AND 34=\"{incl}\" ";
            }

            string excluded = "";
            if (scanAttributes.Excluded.Count > 0)
            {
                string excl = "";
                foreach (var exclude in scanAttributes.Excluded)
                {
                    if (excl.Length > 0)
                        excl += ";";

                    excl += exclude;
                }
                excluded = $"AND 35=\"{excl}\" ";
            }

            string criterias = GenerateScanCriterias(scanAttributes.Criteria);
            string expr = $"AND 33=\"{criterias}\"";

            string query = $"{cql}{region}{universe}{included}{excluded}{expr}";
            return query;
        }

        public static string CqlScanIdentifiers(uint transactionID)
        {
            var cql = string.Format("REQUEST {0},{1} FROM SCANNING WHERE {2}=\"{3}\"",
                                    (int)CALField.ScanningIdentifier, (int)CALField.ScanningIdentifierName, (int)CALField.TransactionId, transactionID);

            return cql;
        }

        /// <summary>
        /// Nests the criteria to the left, so each link applies to everything before it. For a, b
        /// and c the result is ((a L2 b) L3 c), where L2 and L3 are the Link descriptions of the
        /// second and third criteria. The first criterion's Link is never used, one criterion gives
        /// no parentheses, and an empty list gives an empty string.
        /// </summary>
        public static string GenerateScanCriterias(List<ScanCriteria> criterias)
        {
            string expression = "";
            bool expr_extra = false;

            // determine how many tests we have
            for (int i = 1; i < criterias.Count; i++) expression += "(";

            foreach (ScanCriteria c in criterias)
            {
                if (expr_extra)
                {
                    //Operator inserted between any two complete criteria
                    expression += c.Link.GetDescription();
                }
                expression += c.ToString();

                if (expr_extra)
                {
                    expression += ")";
                }
                expr_extra = true;

            }
            return expression;
        }

    }
}
