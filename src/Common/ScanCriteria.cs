/*
 * Models a scan request: a universe, included and excluded symbol lists, a region and a list of
 * comparison criteria. Criteria render themselves as parenthesised text. ScanCriteriaGroup joins
 * two criteria into one raw-text criterion, so groups can nest.
 */
using System.Collections.Generic;
using System.Globalization;

namespace QuadaRo.MarketData.Common
{
    public class ScanDefinition
    {
        public string Universe { get; set; }
        public List<string> Included { get; set; }
        public List<string> Excluded { get; set; }
        public List<ScanCriteria> Criteria { get; set; }
        public RegionInfo Region { get; set; }

        /// <summary>
        /// Unless useDefaultCriteria is false, two criteria are preset that compare the DESCRIPTION
        /// and LASTTRADE fields for equality with the literal item "DISPLAY".
        /// </summary>
        public ScanDefinition(string universe = "0", bool useDefaultCriteria = true, RegionInfo region = null)
        {
            Universe = universe;
            Region = region;

            Included = new List<string>();
            Excluded = new List<string>();

            Criteria = new List<ScanCriteria>();
            if (useDefaultCriteria)
            {
                Criteria.Add(new ScanCriteria(new ScanItem(ScanItem.FieldId.DESCRIPTION, ScanItem.FieldAttribute.None), ScanOperator.CmpOp.Equal, new ScanItem("DISPLAY")));
                Criteria.Add(new ScanCriteria(new ScanItem(ScanItem.FieldId.LASTTRADE, ScanItem.FieldAttribute.None), ScanOperator.CmpOp.Equal, new ScanItem("DISPLAY")));
            }
        }
    }

    public class ScanCriteria
    {
        public ScanItem LeftSide { get; set; }
        public ScanItem RightSide { get; set; }
        public ScanOperator.CmpOp Operator { get; set; }
        public ScanOperator.LinkOp Link { get; set; }

        /// <summary>
        /// Raw text set only by the string constructor; when it is present, ToString returns it
        /// verbatim and ignores the sides and the operator.
        /// </summary>
        private readonly string criteria;

        public ScanCriteria(ScanItem lhs, ScanOperator.CmpOp op, ScanItem rhs, ScanOperator.LinkOp link = ScanOperator.LinkOp.AND)
        {
            LeftSide = lhs;
            RightSide = rhs;
            Operator = op;
            Link = link;
        }

        public ScanCriteria(string value, ScanOperator.LinkOp link = ScanOperator.LinkOp.AND)
        {
            criteria = value;
            Link = link;
        }

        public override string ToString()
        {
            // Without raw text, LeftSide and RightSide must be set or this throws
            // NullReferenceException. The output is "(" + left value + operator text + right value
            // + ")", and Link never appears in it.
            return criteria ?? string.Format("({0}{1}{2})", LeftSide.Value, ScanOperator.ToString(Operator), RightSide.Value);
        }
    }

    public class ScanCriteriaGroup
    {
        public ScanCriteria LeftSide { get; set; }
        public ScanCriteria RightSide { get; set; }
        public ScanOperator.LinkOp Operator { get; set; }

        public ScanCriteriaGroup(ScanCriteria lhs, ScanOperator.LinkOp op, ScanCriteria rhs)
        {
            LeftSide = lhs;
            RightSide = rhs;
            Operator = op;
        }

        /// <summary>
        /// Flattens the group into a raw-text criterion: both sides' ToString results are joined by
        /// the operator's description and wrapped in parentheses, and link is stored for use one
        /// level up.
        /// </summary>
        public ScanCriteria Item(ScanOperator.LinkOp link = ScanOperator.LinkOp.AND)
        {
            return new ScanCriteria(string.Format("({0}{1}{2})", LeftSide.ToString(), Operator.GetDescription(), RightSide.ToString()), link);
        }
    }
}
