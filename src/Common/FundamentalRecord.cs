using System;
using System.Linq;

namespace QuadaRo.MarketData.Common
{
	/// <summary>
	/// Represents a single fundamental record and it's associated key attributes
	/// </summary>
	public class FundamentalRecord
	{
		/// <summary>
		/// This class holds the commonly found attributes defining a fundamental record.
		/// Any specialized record types should derive from this class and include their own custom metadata
		/// </summary>
		public class KeyAttributes
		{
			/// <summary>
			/// This kind is shared by every key-attribute subclass. The lowercase name is part of
			/// the shape matched by Version.
			/// </summary>
			public FundamentalField.AttributesType type { get; set; }
		}
		/// <summary>
		/// A record exposes these attributes through the base KeyAttributes type, so callers cast
		/// to reach them.
		/// </summary>
		public class Results : KeyAttributes
		{
			public byte FiscalMonths { get; set; }
			public SettlementType FiscalPeriod { get; set; }
			public AccountingStandard Accounting { get; set; }
			public bool Consolidated { get; set; }
		}
		/// <summary>
		/// These are rights attributes. Callers likewise reach them by casting Attributes.
		/// </summary>
		public class CapitalTransfer : KeyAttributes
		{

			public OrderOfRights Order { get; set; }
			public TieInClassification Classification { get; set; }
		}

		/// <summary>
		/// Undefined is zero, so an unset FiscalPeriod reads as Undefined.
		/// </summary>
		public enum SettlementType
		{
			Undefined,
			FullYear,
			MidTerm,
			Quarterly
		}

		/// <summary>
		/// Undefined is zero, so an unset Accounting reads as Undefined.
		/// </summary>
		public enum AccountingStandard
		{
			Undefined,
			Japanese,
			SEC,
			IFRS
		}

		/// <summary>
		/// This enum is byte-backed, as is OrderOfRights. Default is zero in both.
		/// </summary>
		public enum TieInClassification : byte
		{
			Default,
			Tie
		}

		public enum OrderOfRights : byte
		{
			Default,
			H
		}

		/// <summary>
		/// The current version of this class, it mirrors the version on the server to ensure
		/// compatibility between different services during the transition of Fundamental Data
		///
		/// This value should have a history of the current value with comments on
		/// any modifications that have occurred.
		/// Current History:
		///        1 : Initial Version
		///        2 : Modified ItemAttributes to fundamentalRecord.attributes as the server object
		///            'type' is now a 'fundamentalField.Attributes' for the generic interface
		///        3 : Changed ID to Object, moved kind of dataToFundamentalField class
		///
		/// </summary>
		public const uint Version = 3;


		/// <summary>
		///Gets or sets the fundamental field that this record holds information for
		/// </summary>
		public FundamentalField Field { get; set; }

		/// <summary>
		/// Gets or sets the Date that the RecordDate was valid for. This
		/// will be less than or equal to the value specified by /a RecordDate
		/// </summary>
		public Nullable<DateTime> ReportingPeriodDate { get; set; }

		/// <summary>
		/// Gets or sets the Date that the information was publicly announced
		/// </summary>
		public Nullable<DateTime> AnnouncementDate { get; set; }

		/// <summary>
		/// Gets or sets the date that the data record was valid from onwards
		/// </summary>
		public Nullable<DateTime> RecordDate { get; set; }

		/// <summary>
		/// Gets or sets the collection of attributes that identify this data element
		/// </summary>
		public KeyAttributes Attributes { get; set; }

		/// <summary>
		/// Gets or sets the underlying field value for the field. The type for the value can vary based
		/// on the fundamental field kind as described in /a Field
		/// </summary>
		public object Value { get; set; }

	}
}
