namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Descriptor for a field of fundamental data
    /// </summary>
    public class FundamentalField
    {

        /// <summary>
        /// Bit flag values defining the type of data a field holds
        /// </summary> 
        public enum AttributesType : int
        {
            /// <summary>
            /// These are bit values and can be combined; Results | CapitalTransfer gives 3.
            /// </summary>
            None = 0, /*!<The data is unknown or not specified */
            Results = 1<<0, /*!<The data is derived from the company's income statement */
            CapitalTransfer = 1 << 1 /*!<The data is derived from the company's book of capital transfers */
        }

        /// <summary>
        /// The unique ID number of the data field
        /// This value may be used in queries and subscriptions to represent this field.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Short name of the field
        /// </summary>
        /// <example>EPS, TotalAssets</example>
        public string Name { get; set; }

        /// <summary>
        /// Longer name or description of the field
        /// </summary>
        /// <example>Earnings per share, Total Assets</example>
        public string Description { get; set; }

        /// <summary>
        /// The sub group of data the field belongs to (not currently used)
        /// </summary>
        public string Group { get; set; }
        
        /// <summary>
        /// Attrutes describing the the type of data served in this field
        /// </summary>
        public AttributesType Attributes { get; set; }

        /// <summary>
        /// Leaves Id at 0, Attributes at None and the strings null.
        /// </summary>
        public FundamentalField() { }
        /// <summary>
        /// Sets only Name and Attributes. Id stays 0, and Description and Group stay null.
        /// </summary>
        public FundamentalField(string name, AttributesType attributes)
        {
            this.Name = name;
            this.Attributes = attributes;
        }

    }
}
