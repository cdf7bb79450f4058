/*
 * Holds the results of a scan and decodes them from a binary stream. ScanRecords reads a header of
 * total size and record count, then for each record a size and a one-byte identifier. It hands the
 * reader to CALFundamentalRecordBuilder.Build, which reads the record body and moves the stream to
 * its end. ScanRecord exposes the decoded value as several types, and ScanIdentifier rewrites
 * scan-formula names whose caret-prefixed symbols match ScanItem.FieldId.
 */
using System;
using System.Collections.Generic;

using System.IO;

using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL.Scanner
{
    class ScanResults
    {
        public List<ScanRecords> Records;
        public Dictionary<uint, string> Identifiers;
    }

    class ScanIdentifier
    {
        public uint Identifier;
        public string Name;

        /// <summary>
        /// HACK: convert symbol names in WSDN like ^PE(Cur FY Normalized December Quarterly Consensus Estimate)
        /// in to ^PECurNBD99DBWBBDACBBBD8EB99tAx( Cur FY Normalized December Quarterly Consensus Estimate)
        /// Will need to replace metastock placeholders.
        /// ^AR Current Ratio( December Quarterly)
        ///     CurDDtAxN~
        /// ^AR Current Ratio( as of 12/00/2013)
        ///     CurAsOf8DDN~
        /// This should be doable since we know the first two char !!!
        /// </summary>
        /// <returns></returns>
        public string FormatName()
        {
            var nname = string.Empty;
            // Spaces and parentheses act only as separators and are dropped, so the tokens are
            // joined with nothing between them; "A (B)" becomes "AB".
            string[] tokens = Name.Split(new char[] { ' ', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                if (token[0] == '^')
                {
                    // The symbol runs from after '^' up to the first of these stop characters. For
                    // "^PE~x", index is 3 and nchars is 2, so the symbol is "PE". With no stop
                    // character, index is -1 and the symbol is the whole rest of the token.
                    int index = token.IndexOfAny(new char[] { '[', '~', 'd', 'l', 's', 'p' });
                    int nchars = index - 1;
                    var symbol = nchars > 0 ? token.Substring(1, nchars) : token.Substring(1);

                    ScanItem.FieldId field;
                    // Enum.TryParse also accepts numbers, and IsDefined then requires a named
                    // member. So a numeric symbol whose value is defined is replaced by that
                    // member's name, and a known name is kept as it is; anything else leaves the
                    // token unchanged.
                    if (Enum.TryParse(symbol, out field) && Enum.IsDefined(typeof(ScanItem.FieldId), field))
                    {
                        nname += field.ToString();
                        if (index > 0)
                        {
                            // The text from the stop character onward, such as "~x", is kept after
                            // the replaced symbol.
                            nname += token.Substring(index);
                        }
                        continue;
                    }
                }
                nname += token;
            }
            return nname;
        }
    }

    class ScanInfo
    {
        public uint size;
        public uint records;
        public ScanInfo(uint s, uint r)
        {
            this.size = s;
            this.records = r;
        }
    }

    class ScanRecord
    {
        public uint size;
        public byte identifier;
        public FundamentalRecord data;

        public ScanRecord(uint s, byte id)
        {
            this.size = s;
            this.identifier = id;
        }

        public string StringValue()
        {
            return data.Value.ToString();
        }

        /// <summary>
        /// Value holds a decimal, a string or a DateTime depending on the field's type flags, or
        /// stays null when no flag matches. These conversions throw when the stored value cannot
        /// become the requested type.
        /// </summary>
        public decimal DecimalValue()
        {
            return (decimal)Convert.ChangeType(data.Value, TypeCode.Decimal);
        }

        public double NumericValue()
        {
            return (double)Convert.ChangeType(data.Value, TypeCode.Double);
        }

        public DateTime DateValue()
        {
            return (DateTime)Convert.ChangeType(data.Value, TypeCode.DateTime);
        }
    }

    class ScanRecords : List<ScanRecord>
    {
        public string Symbol;

        public ScanRecords(byte[] stream)
        {
            MemoryStream mstrm = new MemoryStream(stream);
            BinaryReader rdr = new BinaryReader(mstrm);
            // Argument evaluation order is left to right in C#, so size is read before the record
            // count, matching the header layout.
            ScanInfo info = new ScanInfo(rdr.ReadUInt32(), rdr.ReadUInt32());

            for (uint i = 0; i < info.records; i++)
            {
                // The per-record size and identifier come before the fundamental record. The
                // fundamental record then skips to its own recorded end, so the next loop pass
                // starts at the next header.
                ScanRecord r = new ScanRecord(rdr.ReadUInt32(), rdr.ReadByte());
                r.data = Fundamentals.CALFundamentalRecordBuilder.Build(rdr);
                this.Add(r);
            }
        }

        /// <summary>
        /// This is a linear search that returns the first record with a matching identifier.
        /// Because identifier is a byte, a value above 255 never matches and always throws.
        /// </summary>
        public ScanRecord Field(uint identifier)
        {
            foreach (var record in this)
            {
                if (record.identifier == identifier)
                {
                    return record;
                }
            }
            throw new System.ArgumentOutOfRangeException(string.Format("Field {0} not present in scanning results", identifier));
        }
    }


}
