/*
 * Converts a culture to an integer locale id.
 */
using System;
using System.Globalization;
using System.Linq;

namespace QuadaRo.MarketData.Common
{
    public class LocaleId
    {

        public static int GetLCID(CultureInfo culture)
        {
            // Ids below 4096 pass through unchanged. Names containing "kana" get a fixed id.
            // Anything else, including null, falls back to EnglishUS.
            if (culture != null)
            {
                if (culture.LCID < 4096)
                {
                    return culture.LCID;
                }

                if (culture.Name.Contains("kana"))
                {
                    return 0x00008011;
                }
            }

            return (int)LocaleIdentifier.EnglishUS;
        }
    }
}
