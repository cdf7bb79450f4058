/*
 * Attribute placed on properties to name the CAL field that feeds them, with optional settings for
 * an alternate Unicode field, a date format, an extended flag and a data type override.
 */
using System;

namespace QuadaRo.MarketData.Interop.CAL
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CALFieldAttribute : Attribute
    {
        public CALFieldAttribute(CALField field)
            : base()
        {
            FieldValue = field;
        }

        public CALField FieldValue { get; set; }
        /// <summary>
        /// Only FieldValue is set by the constructor. The others are given as named arguments and
        /// keep their type's default when left out.
        /// </summary>
        public CALField UnicodeField { get; set; }
        public CALDateTimeFormat DateFormat { get; set; }
        public bool ExtendedField { get; set; }
        public CalDataType OverrideType { get; set; }
    }
}
