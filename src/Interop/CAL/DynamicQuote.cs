/*
 * Holds quote attributes for one instrument, with each property tagged by a CALField attribute
 * that names the feed field it carries. Most members are plain auto-properties. ExRight is the
 * exception: its setter passes every incoming character through
 * BaseQuote.AdjustExRightsTseForSometaro before storing it.
 */
using QuadaRo.MarketData.Common;
namespace QuadaRo.MarketData.Interop.CAL
{
    internal class DynamicQuote
    {
        public DynamicQuote()
        {
        }

        [CALField(CALField.BaseCode)]
        public uint BaseCode { get; set; }

        [CALField(CALField.BidExchange)]
        public int BidExchange { get; set; }

        [CALField(CALField.AskExchange)]
        public int AskExchange { get; set; }

        [CALField(CALField.Beta)]
        public decimal Beta { get; set; }

        [CALField(CALField.DeliveryDate)]
        public uint DeliveryDate { get; set; }

        /// <summary>
        /// Settlement, Margin, VWAP and ImpliedVolatility are decimal, matching the decimal that
        /// BlockExtensions.Value returns for price, double and float cells when no target type is
        /// given.
        /// </summary>
        [CALField(CALField.Settlement)]
        public decimal Settlement { get; set; }

        [CALField(CALField.MinutesDelayed)]
        public int MinutesDelayed { get; set; }

        [CALField(CALField.CUSIP)]
        public string CUSIP { get; set; }

        [CALField(CALField.ExpirationStyle)]
        public int ExpirationStyle { get; set; }

        [CALField(CALField.ExpirationType)]
        public int ExpirationType { get; set; }

        [CALField(CALField.OptionType)]
        public int OptionType { get; set; }

        [CALField(CALField.Margin)]
        public decimal Margin { get; set; }

        [CALField(CALField.UnderlyingName)]
        public string UnderlyingName { get; set; }

        [CALField(CALField.ExchangeTimeZoneMinutesFromGMT)]
        public int ExchangeTimeZoneMinutesFromGMT { get; set; }

        [CALField(CALField.LocalTimeZoneMinutesFromGMT)]
        public int LocalTimeZoneMinutesFromGMT { get; set; }

        [CALField(CALField.VWAP)]
        public decimal VWAP { get; set; }

        [CALField(CALField.PutOpenInterest)]
        public int PutOpenInterest { get; set; }

        [CALField(CALField.CallOpenInterest)]
        public int CallOpenInterest { get; set; }

        [CALField(CALField.ImpliedVolatility)]
        public decimal ImpliedVolatility { get; set; }

        [CALField(CALField.Deliverable)]
        public string Deliverable { get; set; }

        [CALField(CALField.IndustryCode)]
        public string IndustryCode { get; set; }

        [CALField(CALField.SectorName)]
        public string SectorName { get; set; }

        [CALField(CALField.IndustryName)]
        public string IndustryName { get; set; }

        [CALField(CALField.SectionClassCode)]
        public string SectionClassCode { get; set; }

        [CALField(CALField.SectionClassName)]
        public string SectionClassName { get; set; }

        [CALField(CALField.ClientLocaleId)]
        public uint ClientLocaleId { get; set; }

        /// <summary>
        /// The getter returns the stored result, so reading ExRight can give a different character
        /// from the one last assigned.
        /// </summary>
        [CALField(CALField.ExRight)]
        public char ExRight
        {
            get
            {
                return this._exRight;
            }
            set
            {
                // Every assignment goes through this call, including one made by reflection on the
                // property. The stored value is the call's result, not the raw input.
                this._exRight = BaseQuote.AdjustExRightsTseForSometaro(value);
            }
        }

        /// <summary>
        /// Backing field for ExRight. It is written only by the setter, so it always holds an
        /// adjusted value or the default character.
        /// </summary>
        private char _exRight;
    }
}
