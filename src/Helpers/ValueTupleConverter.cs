using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Globalization;

namespace Schedules.Helpers
{
    /// <summary>
    /// Converts a ValueTuple&lt;T, U&gt; to and from a single string of the form "item1,item2",
    /// where each item is its JSON form. Because a single comma splits the two items, neither
    /// item's JSON may contain a comma.
    /// </summary>
    public class ValueTupleConverter<T, U> : TypeConverter
    {
        // Overrides the CanConvertTo method to return true for string
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return (destinationType == typeof(string))
                || base.CanConvertTo(context, destinationType);
        }

        // Overrides the ConvertTo method to convert the value to a string
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            var pairValue = (ValueTuple<T, U>)value;
            return JsonConvert.SerializeObject(pairValue.Item1) + "," + JsonConvert.SerializeObject(pairValue.Item2);
        }

        // Overrides the CanConvertFrom method to return true for string
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string))
                || base.CanConvertFrom(context, sourceType);
        }

        // Overrides the ConvertFrom method to convert the value from a string
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string stringValue = value as string;
            int firstCommaIndex = stringValue.IndexOf(',');
            // Rejects a string with more than one comma. When there is no comma at all, both
            // indexes are -1, so this check passes and the Substring call below throws instead.
            if (firstCommaIndex != stringValue.LastIndexOf(','))
            {
                throw new ArgumentException("ValueTuple seems not to contain two elements or any element contains commas.");
            }

            string item1 = stringValue.Substring(0, firstCommaIndex);
            string item2 = stringValue.Substring(firstCommaIndex + 1);

            // Each half is parsed as JSON, so a string half must keep its quotes. For example,
            // "3,7" gives (3, 7) for int items.
            return new ValueTuple<T, U>(JsonConvert.DeserializeObject<T>(item1), JsonConvert.DeserializeObject<U>(item2));
        }
    }
}
