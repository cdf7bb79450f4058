namespace QuadaRo.MarketData.Common
{
    using System;
    using System.ComponentModel;
    using System.Reflection;

    public static class Extensions
    {
        /// <summary>
        /// Returns the Description attribute of an enum value, or its name if it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // The value must be a defined member. A cast or combined value has no matching field,
            // so field is null and the next call throws.
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            return value.ToString();
        }
    }
}
