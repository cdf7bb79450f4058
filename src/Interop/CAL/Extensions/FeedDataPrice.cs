/*
 * Converts a raw integer price from the feed into a decimal by scaling it with a factor picked by
 * its price type code. The type is clamped when the object is built, and the lookup and
 * multiplication happen on each call to as_decimal.
 */
using System;
using System.Collections.Generic;

namespace QuadaRo.MarketData.Interop.CAL.Extensions
{
    public class FeedDataPrice
    {
        /// <summary>
        /// Price type code; after construction it is either a value below maximum_value or
        /// decimals_2.
        /// </summary>
        private readonly UInt32 _type;
        /// <summary>
        /// Unscaled price as received; its meaning depends entirely on _type.
        /// </summary>
        private readonly long _price;

        /// <summary>
        /// Maps each type code to the factor that turns the raw integer into a price: decimal codes
        /// give powers of ten and fraction codes give 1/N.
        /// </summary>
        private Dictionary<uint, decimal> price_factor = new Dictionary<uint, decimal>{
				{(uint)price_type.decimals_0, 1m},
				{(uint)price_type.decimals_1, 0.1m},
				{(uint)price_type.decimals_2, 0.01m},
				{(uint)price_type.decimals_3, 0.001m},
				{(uint)price_type.decimals_4, 0.0001m},
				{(uint)price_type.decimals_5, 0.00001m},
				{(uint)price_type.decimals_6, 0.000001m},
				{(uint)price_type.decimals_7, 0.0000001m},
				{(uint)price_type.decimals_8, 0.00000001m},
				{(uint)price_type.decimals_9, 0.000000001m},
				{(uint)price_type.decimals_10, 0.0000000001m},
				{(uint)price_type.decimals_11, 0.00000000001m},
				{(uint)price_type.decimals_12, 0.000000000001m},
				{(uint)price_type.fract_1, 1m},
				{(uint)price_type.fract_2, 0.5m},
				{(uint)price_type.fract_4, 0.25m},
				{(uint)price_type.fract_8, 0.125m},
				{(uint)price_type.fract_16, 0.0625m},
				{(uint)price_type.fract_32, 0.03125m},
				{(uint)price_type.fract_64, 0.015625m},
				{(uint)price_type.fract_128, 0.0078125m},
				{(uint)price_type.fract_256, 0.00390625m},
				{(uint)price_type.fract_512, 0.001953125m},
				{(uint)price_type.fract_40, 0.025m},
				{(uint)price_type.fract_320, 0.003125m},
				{(uint)price_type.fract_640, 0.0015625m},
			};

        public FeedDataPrice(long value, uint type)
        {
            _price = value;
            // Any code at or above maximum_value (29) falls back to two decimal places, so 35 is
            // treated like 2.
            _type =  type >= (uint)price_type.maximum_value ? (uint)price_type.decimals_2 : type;
        }

        public decimal as_decimal()
        {
            // Example: value 12345 with decimals_2 gives 123.45, while value 5 with fract_32 gives
            // 5 × 0.03125 = 0.15625.
            return _price * price_factor[_type];
        }
        #region Constants
        /// <summary>
        /// Decimal codes run 0 to 12, and fraction codes run 16 to 28; the factor for fract_N in
        /// price_factor is 1/N.
        /// </summary>
        public enum price_type
        {
            decimals_0 = 0,
            decimals_1 = 1,
            decimals_2 = 2,
            decimals_3 = 3,
            decimals_4 = 4,
            decimals_5 = 5,
            decimals_6 = 6,
            decimals_7 = 7,
            decimals_8 = 8,
            decimals_9 = 9,
            decimals_10 = 10,
            decimals_11 = 11,
            decimals_12 = 12,
            fract_1 = 16,
            fract_2 = 17,
            fract_4 = 18,
            fract_8 = 19,
            fract_16 = 20,
            fract_32 = 21,
            fract_64 = 22,
            fract_128 = 23,
            fract_256 = 24,
            fract_512 = 25,
            fract_40 = 26,
            fract_320 = 27,
            fract_640 = 28,
            maximum_value = 29,
        };  
        #endregion

    }

}
