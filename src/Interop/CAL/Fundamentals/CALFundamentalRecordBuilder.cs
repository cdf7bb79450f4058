using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL.Fundamentals
{
    /// <summary>
    /// Parses one binary fundamental record. BinaryReader always reads little-endian.
    /// </summary>
    internal static class CALFundamentalRecordBuilder
    {
        // The old CAL implementation combines all the following 4 flags with an OR operation into one type 
        // that is evaluated as a single flag at the receiving end. And the FLDWCHAR flag is often on which
        // eventually is the one evaluated. This has been a source of error as data is many times treated as
        // wide-chars when in reality it is a regular char array.
        [Flags]
        private enum FieldTypeInfo
        {
            /// <summary>
            /// The value branches below test Numeric, then Char or WChar, then Date. If several
            /// bits are set, the earliest test wins.
            /// </summary>
            Unknown = 0x0000,
            
            Numeric = 0x0001,
            
            Char = 0x0002,
            
            Date = 0x0004,
            
            NotMeaningful = 0x0008,
            
            NotAvailable = 0x0010,
            
            WChar = 0x0200
        }

        /// <summary>
        /// data must hold a whole record. A short buffer makes the reader throw
        /// EndOfStreamException.
        /// </summary>
        public static FundamentalRecord Build(byte[] data)
        {
            // Wrap the byte stream with a binary reader
            MemoryStream mstrm = new MemoryStream(data);
            BinaryReader rdr = new BinaryReader(mstrm);
            // Invoke the generic helper to build the fundamental record
            return Build(rdr);
        }
        /// <summary>
        /// Layout is uint record size, uint record type, then an extended or a legacy header, then
        /// the value. Sizes are counted from the start of the size field.
        /// </summary>
        public static FundamentalRecord Build(BinaryReader rdr)
        {
            // Object to return
            FundamentalRecord rec = new FundamentalRecord();
            rec.Field = new FundamentalField { Id = 0, Name = null, Description = null };
            rec.Value = null;

            // Read fields from the body of the record
            long recStart = rdr.BaseStream.Position;
            uint recSize = rdr.ReadUInt32();
            uint recType = rdr.ReadUInt32();

            FieldTypeInfo fieldType = 0;

            // If we have an extended DD structure then build attributes based on type and record size
            if(recType >= 3 && recType <= 19 ) // currently all types are in this range.
            {
                // The extended header is 36 bytes: size, type, subRecSize, three 4-byte dates, 4
                // attribute bytes, ushort id, ushort type and uint subType.
                uint subRecSize = rdr.ReadUInt32();
                // Read blocks of date information
                rec.ReportingPeriodDate = ReadDate(rdr);
                rec.AnnouncementDate = ReadDate(rdr);
                rec.RecordDate = ReadDate(rdr);
                byte[] attributeBytes = new byte[4];
                
                for(short i = 0; i < 4; i++)
                    attributeBytes[i] = rdr.ReadByte();

                rec.Field.Id = rdr.ReadUInt16();
                fieldType = (FieldTypeInfo)rdr.ReadUInt16();

                uint subType = rdr.ReadUInt32(); // bit-field overloaded according to packet type
                
                // Bit 0x01 is tested before 0x02, so a record with both bits set is read as
                // Results.
                if((subType & 0x01) > 0) // Money Flow
                {
                    rec.Attributes = new FundamentalRecord.Results(){ 
                        type=FundamentalField.AttributesType.Results,
                        FiscalMonths = attributeBytes[0],
                        FiscalPeriod = (FundamentalRecord.SettlementType)attributeBytes[1],
                        Accounting = (FundamentalRecord.AccountingStandard)attributeBytes[2],
                        Consolidated = attributeBytes[3] == 1
                    };
                }
                else if((subType & 0x02) > 0) // Capital Transfers
                {
                    rec.Attributes = new FundamentalRecord.CapitalTransfer(){ 
                        type = FundamentalField.AttributesType.CapitalTransfer,
                        Order = (FundamentalRecord.OrderOfRights)attributeBytes[0],
                        Classification = (FundamentalRecord.TieInClassification)attributeBytes[1]
                    };
                }
                else
                {
                    rec.Attributes = new FundamentalRecord.KeyAttributes(){
                        type = FundamentalField.AttributesType.None
                    };
                }
                // Jumps to recStart + subRecSize. For example subRecSize 40 skips the 4 bytes that
                // follow the 36-byte header.
                rdr.BaseStream.Seek((subRecSize - (rdr.BaseStream.Position - recStart)),SeekOrigin.Current);
            }
            else // just read in the normal pieces, keep this legacy format upgrading down stream.
            {
                // Currently Unsupported is the reporting period end date and consolidated flag, as both are 
                // not used in the backend formulas
                ReadDate(rdr);

                // The legacy header is a 4-byte date, ushort id, ushort type and a uint that is
                // read only to advance the stream.
                rec.Field.Id = rdr.ReadUInt16();
                fieldType = (FieldTypeInfo)rdr.ReadUInt16();
                UInt32 reportingDaysEndDate = rdr.ReadUInt32();
            }
             
            // Parse the value of the field based on its type
            if((fieldType & FieldTypeInfo.Numeric) > 0)
            {
                // An explicit double-to-decimal conversion throws OverflowException for NaN,
                // infinity or values outside the decimal range.
                rec.Value = (decimal)rdr.ReadDouble();
            }
            else if( (fieldType & FieldTypeInfo.Char) > 0 || (fieldType & FieldTypeInfo.WChar) > 0)
            {
                // Char wins when both bits are set. Either way exactly 512 bytes are consumed: up
                // to 512 code-page chars, or 256 UTF-16 chars.
                rec.Value = ((fieldType & FieldTypeInfo.Char) > 0) ? 
                    Encoding.Default.GetString(rdr.ReadBytes(512)) :
                    //getting values from table in regions other than US and UK are only available in the  
                    //comination region specific codepage and WCharsets. It is actually WChar but is 
                    //corrupted during transmitting via TCP sockets.
                     Encoding.Unicode.GetString(rdr.ReadBytes(512));

                // The value is cut at the first NUL. With no NUL the whole 512-byte decode is
                // kept.
                int zIndex = ((string)rec.Value).IndexOf('\0');
           
                if (zIndex >= 0)
                {
                    rec.Value = ((string)rec.Value).Remove(zIndex);
                }
            }
            // NOTE: Do not get confused as this is completely different than Date.Type which is
            //       supposed to return a DateTime structure
            else if((fieldType & FieldTypeInfo.Date) > 0) 
            {
                rec.Value = ReadDateTime(rdr);
            }

            // Skip any past data structure sizes, needed since data structure might grow into future
            rdr.BaseStream.Seek(recSize - (rdr.BaseStream.Position - recStart), SeekOrigin.Current);
           
            return rec;
        }

        /// <summary>
        /// A date is 4 bytes: day byte, month byte, then ushort year. Each part is clamped to its
        /// range, so day 0 becomes 1 and month 13 becomes 12.
        /// </summary>
        private static DateTime ReadDate(BinaryReader rdr)
        {
            byte day = rdr.ReadByte();
            byte month = rdr.ReadByte();
            ushort year = rdr.ReadUInt16();

            day = Math.Max((byte)1, Math.Min((byte)31, day));
            month = Math.Max((byte)1, Math.Min((byte)12, month));
            year = Math.Max((ushort)1, Math.Min((ushort)9999, year));

            try {
                // Clamping cannot rule out combinations like day 31 of month 2. Those make the
                // constructor throw, and the date comes back as DateTime.MinValue.
                return new DateTime(year, month, day);
            } catch { return DateTime.MinValue; }
        }

        private static DateTime ReadDateTime(BinaryReader rdr)
        {
            // Read various pieces of the field
            DateTime date = ReadDate(rdr);

            // Extra clamping, should never occur
            byte hour = rdr.ReadByte();
            hour = Math.Min(hour, (byte)23);
            byte min = rdr.ReadByte();
            min = Math.Min(min, (byte)59);
            byte sec = rdr.ReadByte();
            sec = Math.Min(sec, (byte)59);
            // A byte is at most 255, inside the 0 to 999 millisecond range, so it needs no
            // clamping.
            byte msec = rdr.ReadByte();

            // Store the combined value
            return new DateTime(date.Year, date.Month, date.Day, hour, min, sec, msec);
        }
    }    
}
