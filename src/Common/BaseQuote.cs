/*
 * Base quote record holding a symbol and an error text. It has a do-nothing SetValue hook that
 * Quote overrides to store raw CAL field values, and static helpers that turn ex-rights indicator
 * characters into small numbers.
 */
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    public class BaseQuote
    {
        [CALField(CALField.SymbolName)]
        public string Symbol { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Left empty, so a subclass that keeps its data in typed properties, like FullQuote,
        /// ignores per-field pushes. Quote overrides it to fill its dictionary.
        /// </summary>
        public virtual void SetValue(CALField id, object value)
        {
        }

        /// <summary>
        /// Converts the ex-rights indicator character codes '1' to '8' into their
        /// numeric values; a blank becomes 0.
        /// </summary>
        public static int AdjustExRightsTse(int value)
        {
            // The int is compared against char literals by code point. 32 (space) gives 0 and 51
            // ('3') gives 3. Anything else, including '0', '9' or an already converted 3, comes
            // back unchanged.
            switch (value)
            {
                case ' ':
                    return 0;
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                    return value - '0';
                default:
                    return value;
            }
        }

        public static char AdjustExRightsTseForSometaro(char value)
        {
            // Same mapping kept as a char, so '3' becomes the control character with code 3 rather
            // than a digit, and a space becomes '\0'.
            switch (value)
            {
                case ' ':
                    return '\0';
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                    return (char)(value - '0');
                default:
                    return value;
            }
        }
    }
}
