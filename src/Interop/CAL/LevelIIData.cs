/*
 * Represents one market maker or ECN entry of a level II book. Its CALField-tagged properties are
 * filled by Level2DataExtensions.ApplyRow. DateTime combines the Date and Time fields. CQLQuery
 * builds the ADVISE request for NASDAQ_LEVELII from query criteria, and CombineECNCodes packs the
 * selected ECN books into that request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL.Extensions;
namespace QuadaRo.MarketData.Interop.CAL
{
    public class LevelIIData
    {
        public LevelIIData()
        {
        }

        [CALField(CALField.MarketMakerId)]
        public uint ID { get; set; }

        [CALField(CALField.MarketMakerName)]
        public string Name { get; set; }

        [CALField(CALField.MarketMakerType)]
        public int Type { get; set; }

        [CALField(CALField.MarketMakerSize)]
        public uint Size { get; set; }

        [CALField(CALField.MarketMakerTime)]
        public uint Time { get; set; }

        [CALField(CALField.MarketMakerDate)]
        public uint Date { get; set; }

        [CALField(CALField.MarketMakerPrice)]
        public decimal Price { get; set; }

        [CALField(CALField.MarketMakerExchange)]
        public uint Exchange { get; set; }

        [CALField(CALField.MarketMakerStatus)]
        public uint Status { get; set; }

        [CALField(CALField.ECNCode)]
        public int ECNCode { get; set; }

        [CALField(CALField.ECNReferenceNumber)]
        public string ECNReferenceNumber { get; set; }

        [CALField(CALField.ECNAggregateDepth)]
        public int ECNAggregateDepth { get; set; }

        /// <summary>
        /// Date counts days from 1899-12-30 and Time adds seconds. Date 2 with Time 90 gives two
        /// days after that base plus one minute thirty seconds. Date 0 is treated as no value and
        /// gives DateTime.MinValue.
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                if (this.Date == 0U)
                {
                    return DateTime.MinValue;
                }
                return new DateTime(1899, 12, 30).AddDays(this.Date).AddSeconds(this.Time);
            }
        }

        /// <summary>
        /// After the field list, the query filters on the symbol, the level II and aggregate flags
        /// as 1 or 0, a fixed order level count of 20, the ECN code list and an empty time zone.
        /// The ECN list uses criteria.ECNBook, or books when that array is empty. A customer id
        /// clause is added only when CustomerId is not null. The symbol is placed inside quotes as
        /// given.
        /// </summary>
        public static string CQLQuery(Level2DataQueryCriteria criteria, IList<ECNBook> books)
        {
            List<int> fieldIDs = CALFieldBuilder.GetFieldIDs(typeof(LevelIIData));
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("ADVISE ");
            stringBuilder.Append(string.Join(", ", (from f in fieldIDs
                                                    select f.ToString()).ToArray<string>()));
            stringBuilder.Append(" FROM NASDAQ_LEVELII WHERE ");
            stringBuilder.Append(string.Format("{0} = \"{1}\"", (int)CALField.Symbol, criteria.Symbol));
            stringBuilder.Append(string.Format(" AND {0}=\"{1}\" AND {2}=\"{3}\" AND {4}=\"20\" AND {5}=\"{6}\" AND {7}=\"\"", new object[]
            {
                (int)CALField.ECNLevelIIData,
                criteria.LevelIIDataIncluded ? 1 : 0,
                (int)CALField.ECNAggregate,
                criteria.AggregateEnabled ? 1 : 0,
                (int)CALField.ECNOrderLevels,
                (int)CALField.ECNCode,
                LevelIIData.CombineECNCodes((criteria.ECNBook.Length == 0) ? books : criteria.ECNBook.ToList<ECNBook>()),
                (int)CALField.TimeZone
            }));
            if (criteria.CustomerId != null)
            {
                stringBuilder.AppendFormat(" AND {0}=\"{1}\"", (int)CALField.CustomerID, criteria.CustomerId);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Each ECNCode is treated as a Unicode code point and turned into its character, joined by
        /// commas. Codes 65 and 66 give "A,B", and an empty sequence gives an empty string.
        /// ConvertFromUtf32 throws for values that are not valid code points.
        /// </summary>
        private static string CombineECNCodes(IEnumerable<ECNBook> books)
        {
            return books.Aggregate(string.Empty, (string x, ECNBook y) => x + ((x == string.Empty) ? string.Empty : ",") + char.ConvertFromUtf32(y.ECNCode));
        }
    }
}
