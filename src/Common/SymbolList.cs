/*
 * Describes one symbol list or hot list: CAL-mapped string and format properties, plus two
 * read-only values computed from them.
 */
using System;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
	public class SymbolList
    {
        #region Properties
		[CALFieldAttribute(CALField.SymbolListTypeId)]
		public string ID { get; set; }
		[CALFieldAttribute(CALField.SymbolListRootCategoryName)]
		public string RootCategory { get; set; }
		[CALFieldAttribute(CALField.SymbolListCategoryName)]
		public string Category { get; set; }
		[CALFieldAttribute(CALField.SymbolListSubcategoryName)]
		public string Subcategory { get; set; }
		[CALFieldAttribute(CALField.SymbolListTypeName)]
		public string Name { get; set; }
		[CALFieldAttribute(CALField.HotListCriteriaName)]
		public string CriteriaName { get; set; }
		[CALFieldAttribute(CALField.HotListCriteriaFormat)]
		public HotlistCriteriaFormat CriteriaFormat { get; set; }
		/// <summary>
		/// Enum.GetName gives the member name, or null when CriteriaFormat holds an undefined
		/// value.
		/// </summary>
		public string CriteriaFormatCode
		{
			get { return Enum.GetName(typeof(HotlistCriteriaFormat), CriteriaFormat); }
		}
		/// <summary>
		/// Null parts become empty segments: "Stocks", null, "Movers", "Top" give
		/// "/Stocks//Movers/Top".
		/// </summary>
		public string Path
		{
			get
			{
				return string.Format(
					"/{0}/{1}/{2}/{3}",
					this.RootCategory,
					this.Category,
					this.Subcategory,
					this.Name);
			}
		}
        #endregion
    }
}
