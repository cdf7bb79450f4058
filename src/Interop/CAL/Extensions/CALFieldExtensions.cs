/*
 * Uses reflection to pair each property carrying a CALFieldAttribute with that attribute, wrapped
 * in CalFieldInfo and keyed by its CALField. The result is either a hash dictionary or a list
 * sorted by field value. Both builders scan the same properties and skip untagged ones.
 * CalFieldInfo then exposes the attribute's settings next to the PropertyInfo used to reach the
 * value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;


namespace QuadaRo.MarketData.Interop.CAL.Extensions
{
	public static class CALFieldExtensions
	{
		/// <summary>
		/// By default non-public instance properties are scanned as well as public ones.
		/// </summary>
		const BindingFlags DefaultBindingFlags = BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.FlattenHierarchy;

		public static Dictionary<CALField, CalFieldInfo> BuildCalFieldDictionary(this Type T, BindingFlags bindingFlags = DefaultBindingFlags)
		{
			var dictionary = new Dictionary<CALField, CalFieldInfo>();
			var properties = T.GetProperties(bindingFlags);

			foreach (var propertyInfo in properties)
			{
				var attribute = Attribute.GetCustomAttribute(propertyInfo, typeof(CALFieldAttribute)) as CALFieldAttribute;
				if (attribute == null)
					continue;

				// Add throws ArgumentException if two properties carry the same CALField, so each
				// field can be mapped once per type; BuildCalFieldProperties keeps the same rule
				// through SortedList.Add.
				dictionary.Add(attribute.FieldValue, new CalFieldInfo(attribute, propertyInfo));
			}
			return dictionary;
		}

		public static SortedList<CALField, CalFieldInfo> BuildCalFieldProperties(this Type T, BindingFlags bindingFlags = DefaultBindingFlags)
		{
			var fieldProperties = new SortedList<CALField, CalFieldInfo>();
			var properties = T.GetProperties(bindingFlags);

			foreach (var propertyInfo in properties)
			{
				var attr = Attribute.GetCustomAttribute(propertyInfo, typeof(CALFieldAttribute)) as CALFieldAttribute;
				if (attr != null)
				{
					fieldProperties.Add(attr.FieldValue, new CalFieldInfo(attr, propertyInfo));
				}
			}
			return fieldProperties;
		}
	}

	public sealed class CalFieldInfo
	{
		public PropertyInfo PropertyInfo { get; private set; }
		public CALFieldAttribute Attribute { get; private set; }

		public CALField FieldValue { get { return Attribute.FieldValue; } }
		public CALField UnicodeField { get { return Attribute.UnicodeField; } }
		public CALDateTimeFormat DateFormat { get { return Attribute.DateFormat; } }
		public bool ExtendedField { get { return Attribute.ExtendedField; } }

		/// <summary>
		/// Both arguments are required because every forwarding property dereferences Attribute.
		/// </summary>
		public CalFieldInfo(CALFieldAttribute attribute, PropertyInfo propertyInfo)
		{
			if (attribute == null)
				throw new ArgumentNullException("attribute");
			if (propertyInfo == null)
				throw new ArgumentNullException("propertyInfo");

			Attribute = attribute;	
			PropertyInfo = propertyInfo;
		}
	}
}
