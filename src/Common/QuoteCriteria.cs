using System.Globalization;


namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Criteria passed with each of the get Quotes calls
    /// </summary>
    public class QuoteCriteria
    {

        /// <summary>
        /// Creates a new Quote criteria. 
        /// </summary>
        /// <param name="customerId">CustomerId to authenticate with. 0 = null</param>
        /// <param name="culture">The culture to request the quote in</param>
        public static QuoteCriteria Create(uint customerId = 0, CultureInfo culture = null)
        {
            // Culture may stay null, and CustomerId 0 means no customer.
            QuoteCriteria q = new QuoteCriteria();
            q.CustomerId = customerId;
            q.Culture = culture;

            return q;
        }

        /// <summary>
        /// Gets and sets the culture that should be applied when requesting results
        /// </summary>
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// Gets and sets the customer id that should be used for authentication
        /// </summary>
        public uint CustomerId { get; set; }
    }


    public class QuoteQueryCriteria : QuoteCriteria
    {
        /// <summary>
        /// All parameters are optional, so new QuoteQueryCriteria() gives null Fields, null Culture
        /// and CustomerId 0.
        /// </summary>
        public QuoteQueryCriteria(Interop.CAL.CALField[] fields = null, CultureInfo culture = null, uint customerId = 0)
            : base()
        {
            this.Fields = fields;
            this.Culture = culture;
            this.CustomerId = customerId;
        }

        /// <summary>
        /// Gets and sets the specific fields that should be queried against.
        /// </summary>
        public Interop.CAL.CALField[] Fields { get; set; }

        public static QuoteQueryCriteria Create(QuoteCriteria q)
        {
            // An existing QuoteQueryCriteria comes back as the same instance, not a copy, so
            // changes to the result also affect q.
            if (q is QuoteQueryCriteria)
                return q as QuoteQueryCriteria;

            // Otherwise only CustomerId and Culture are copied, and Fields stays null. A null q
            // fails the type test and throws at q.CustomerId.
            QuoteQueryCriteria r = new QuoteQueryCriteria(null, null, 0);
            r.CustomerId = q.CustomerId;
            r.Culture = q.Culture;
            return r;
        }
    }
}
