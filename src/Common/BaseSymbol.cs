namespace QuadaRo.MarketData.Common
{
	using System.Linq;
	using QuadaRo.MarketData.Interop.CAL;

    /// <summary>
    /// Base class used when getting quotes back from CAL.  If a subclass is used, the 
    /// logic will provide a direct mapping of fields received back from CAL to properties
    /// on the object.
    /// </summary>
    public class BaseSymbol
    {
        /// <summary>
        /// Override to perform additional translations or mappings.
        /// </summary>
        public virtual void SetValue(CALField id, object value)
        {
        }

        #region Properties

        /// <summary>
        /// Tagged with CALField.SymbolName so the field-to-property mapping described above fills
        /// it from the quote.
        /// </summary>
        [CALFieldAttribute(CALField.SymbolName)]
        public string Name { get; set; }

        /// <summary>
        /// If CAL lookup fails, this will contain the error generated.
        /// </summary>
        public string Error { get; set; }

        #endregion
    }
}
