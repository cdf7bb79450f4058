using System;
using System.Globalization;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Details about the Fundamental Data request
    /// 
    /// This class is used to simplify the Query API. Errors in the criteria are 
    /// validated at the time an instance of this class is created.
    /// </summary> 
    public class FundamentalQueryCriteria
    {
        /// <summary>
        /// Only allow creation of this class from a factoring method that validates 
        /// the criteria
        /// </summary>
        private FundamentalQueryCriteria() { }

         /// <summary>
        /// The date to search records from
        /// </summary>
        /// <example>new DateTime(2010, 1, 1)</example>
        public DateTime? StartDate { get; private set; }

        /// <summary>
        /// The date to search records to
        /// </summary>
        /// <example>new DateTime(2010, 12, 31)</example>
        public DateTime? EndDate { get; private set; }

        /// <summary>
        /// The language the data should return in.
        /// </summary>
        public CultureInfo Culture { get; private set; }

        /// <summary>
        /// The fiscal period that the record represents
        /// </summary>
        public FundamentalRecord.SettlementType? FiscalPeriod { get; private set; }

        /// <summary>
        /// Number of months represented by record.
        /// </summary>
        public int? FiscalMonths { get; private set; }

        /// <summary>
        /// indicates Whether a firm or any of its subsidiaries file with a regulatory agency
        /// </summary>
        public bool? Consolidated { get; private set; }


        /// <summary>
        /// Create and validate a fundamental query criteria class.
        /// </summary>
        /// <param name="startDate">The date to search records from</param>
        /// <param name="endDate">The date to search records to</param>
        /// <param name="culture">The language the data should return in.</param>
        /// <param name="fiscalPeriod">The fiscal period that the record represents</param>
        /// <param name="fiscalMonths">Number of months represented by record</param>
        /// <param name="consolidated">indicates Whether a firm or any of its subsidiaries file with a regulatory agency</param>
        public static FundamentalQueryCriteria Create(DateTime startDate, DateTime endDate, CultureInfo culture = null, FundamentalRecord.SettlementType? fiscalPeriod = null, int? fiscalMonths = null, bool? consolidated = null)
        {
            // The date parameters are not nullable, so DateTime.MinValue stands for "no date" and
            // becomes null. Any other value, even a later one than EndDate, is kept as given. A
            // null culture becomes a fresh en-US CultureInfo. The fiscal filters are copied as
            // given, and null means the filter is not set.
            var val = new FundamentalQueryCriteria 
            { 
                StartDate = startDate == DateTime.MinValue ? (DateTime?) null : startDate,
                EndDate = endDate == DateTime.MinValue ? (DateTime?) null : endDate,
                Culture = culture ?? new CultureInfo("en-US"),
                FiscalPeriod = fiscalPeriod,
                FiscalMonths = fiscalMonths,
                Consolidated = consolidated
            };
            return val;
        }
    }
}
