/*
 * Holds the options for a symbol lookup request and the list of CALField values to return. The
 * constructor covers ordinary symbol lookups. CreateOptionChain builds an option-chain lookup and
 * is the only way to set the chain limits, whose setters are private. Both fall back to a shared
 * default field list when no fields are given.
 */
using System;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Information object sent as an argument when requesting symbol lookups
    /// </summary>
    public class SymbolLookupCriteria
    {
        public SymbolLookupType Type { get; set; }
        public SymbolCategory Category { get; set; }
        public LookupField Field { get; set; }
        public bool ExactMatch { get; set; }
        public bool IncludeNoLongerTrading { get; set; }
        public bool OptionableOnly { get; set; }
        public LookupFilter Filter { get; set; }      

        /// <summary>
        /// Chain-only settings, set only by CreateOptionChain; null means the caller gave no value
        /// for that limit.
        /// </summary>
        public OptionChainMask? Mask { get; private set; }
        public DateTime? ExpirationDateBelow { get; private set; }
        public DateTime? ExpirationDateAbove { get; private set; }
        public int? Expirations { get; private set; }
        public int? Strikes { get; private set; }
        public int? StrikesBelow { get; private set; }
        public int? StrikesAbove { get; private set; }
        public OptionType? oType { get; private set; }

        #region Defaults

        /// <summary>
        /// One array instance is shared by every criteria object built without its own fields.
        /// Writing into the elements of such an object's Fields therefore changes them for all of
        /// those objects.
        /// </summary>
        private static CALField[] defaultFieldList =
        {
                 CALField.SymbolName,
                 CALField.ClientLocaleId,
                 CALField.DescriptionEx,
                 CALField.Description,
                 CALField.ExchangeListed,
                 CALField.UMDSEntitleExchange,
                 CALField.Category,
                 CALField.CountryCode,
                 CALField.SymbolRoot,
                 CALField.OptionType,
                 CALField.FutureType,
                 CALField.ExpirationDate,
                 CALField.Strike,
                 CALField.CurrencyCode,
                 CALField.PointValue,
                 CALField.MinMove,
                 CALField.BaseCode,
                 CALField.MinutesDelayed,
                 CALField.Sessions,
                 CALField.DailyLimit,
                 CALField.ExchangeTimeZoneMinutesFromGMT,
                 CALField.LocalTimeZoneMinutesFromGMT,
                 CALField.LocaleId,
                 CALField.Deliverable,
                 CALField.LastTradingDate,
                 CALField.ExpirationStyle,
                 CALField.ExpirationType,
                 CALField.UnderlyingName,
                 CALField.UMDSBitFlags,
                 CALField.UMDSDisplayType,
                 CALField.IndustryCode,
                 CALField.SectorName,
                 CALField.IndustryName,
                 CALField.SectionClassCode,
                 CALField.SectionClassName,
                 CALField.ExRight,
                 CALField.Abbreviation,
                 CALField.Alias,
                 CALField.ShortDescription
        }; 

        #endregion

        /// <summary>
        /// With no arguments this describes a non-exact stock lookup on the symbol field that
        /// excludes symbols no longer trading and applies no filter. Only a null fields argument
        /// selects the default list; an empty array is kept as given.
        /// </summary>
        public SymbolLookupCriteria( 
            SymbolLookupType type = SymbolLookupType.Symbols,
            SymbolCategory category = SymbolCategory.STOCK,
            LookupField field = LookupField.Symbol,
            bool exact = false,
            bool noLongerTrading = false,
            bool optionableOnly = false,
            LookupFilter filter = LookupFilter.None,
            CALField[] fields = null)
        {
            Type = type;
            Category = category;
            Field = field;
            ExactMatch = exact;                        
            IncludeNoLongerTrading = noLongerTrading;
            OptionableOnly = optionableOnly;
            Filter = filter;
            
            if (fields != null)
            {
                Fields = fields;
            } 
            else
            {
                Fields = defaultFieldList;
            }     
        }

        /// <summary>
        /// Uses the parameterless constructor, which first sets Fields to the default list, and
        /// then the initializer overwrites every setting. Type, Category, Field, ExactMatch and
        /// Filter are fixed to option-chain values, so callers cannot change them here. For
        /// example, CreateOptionChain(strikes: 10) yields Mask Composites, oType Both, Strikes 10
        /// and no expiration or date limits.
        /// </summary>
        public static SymbolLookupCriteria CreateOptionChain(
            OptionChainMask mask = OptionChainMask.Composites,
            OptionType type = OptionType.Both,
            int? expirations = null,
            DateTime? expDateBelow = null,
            DateTime? expDateAbove = null,
            int? strikes = null,
            int? strikesBelow = null,
            int? strikesAbove = null,
            bool noLongerTrading = false,
            bool optionableOnly = false,
            CALField[] fields = null)
        {
            var criteria = new SymbolLookupCriteria()
            {
                Type = SymbolLookupType.OptionChains,
                Category = SymbolCategory.STOCKOPTION,
                Field = LookupField.Symbol,
                ExactMatch = false,
                IncludeNoLongerTrading = noLongerTrading,
                OptionableOnly = optionableOnly,
                Filter = LookupFilter.None,
                Mask = mask,
                oType = type,
                Expirations = expirations,
                Strikes = strikes,
                ExpirationDateBelow = expDateBelow,
                ExpirationDateAbove = expDateAbove,
                StrikesBelow = strikesBelow,
                StrikesAbove = strikesAbove,
                Fields = (fields != null) ? fields : defaultFieldList
            };

            return criteria;
        }

        /// <summary>
        /// This is settable after construction, so any array or null can still replace it.
        /// </summary>
        public CALField[] Fields { get; set; }
    }
}
