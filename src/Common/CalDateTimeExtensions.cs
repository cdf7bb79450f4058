/*
 * Extension methods that turn CAL's unsigned date counts into DateTime values under a chosen
 * format. They can add a seconds-of-day value to the result and fall back to DateTime.MinValue
 * when the count is rejected.
 */
using System;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    public static class CalDateTimeExtensions
    {
        /// <summary>
        /// Base for every format except UnixTime. Its Kind is Unspecified, as is the UnixTime base,
        /// so no result carries a time zone.
        /// </summary>
        private static readonly DateTime _epoch = new DateTime(1900, 1, 1);

        public static DateTime? AsCALDateTime(this uint value, CALDateTimeFormat format)
        {
            DateTime? result = null;

            //seconds/ticks prior to this value are not valid.
            if (value < 2)
                return result;
            // Examples for value 5: OmegaDateTime and Unknown give 1900-01-04, and UnixTime gives
            // 1970-01-01 00:00:05. WowLegacyDate subtracts 3000000 from the count before adding it
            // as seconds. A format not listed in the switch leaves result null.
            switch (format)
            {
                case CALDateTimeFormat.WowLegacyDate:
                    result = _epoch.AddSeconds(value - 3000000);
                    break;
                case CALDateTimeFormat.OmegaDateTime:
                    result = _epoch.AddDays(value - 2);
                    break;
                case CALDateTimeFormat.UnixTime:
                    result = new DateTime(1970, 1, 1).AddSeconds(value);
                    break;
                case CALDateTimeFormat.Unknown:
                    result = _epoch.AddDays(value - 2);
                    break;
            }
            return result;
        }

        public static DateTime? AsCALDateTime(this uint days, uint seconds, CALDateTimeFormat format)
        {
            DateTime? result = AsCALDateTime(days, format);
            // A null day result stays null instead of gaining seconds, so a rejected day count
            // can't turn into a time of day.
            result = result != null ? result.Value.AddSeconds(seconds) : (DateTime?)null;
            return result;
        }

        public static DateTime AsCALDateTimeOrMinValue(this uint days, uint seconds, CALDateTimeFormat format)
        {
            DateTime? result = AsCALDateTime(days, seconds, format);
            // Lets callers that need a non-nullable value, such as FullQuote.DailyDateTime, test
            // for DateTime.MinValue instead of null.
            return result == null ? DateTime.MinValue : result.GetValueOrDefault();
        }
    }
}
