// Stand-in for the maker's CalreVex.TypeConverters namespace: only the members the library names.
// EnumToStringConverter shows an enum member as its [EnumString] text and reads it back;
// BinaryHexConverter shows a byte array as hex and reads it back.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CalreVex.TypeConverters
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumStringAttribute : Attribute
    {
        public EnumStringAttribute(string value) { Value = value; }
        public string Value { get; }
    }

    public class EnumToStringConverter<T> : EnumConverter where T : struct, Enum
    {
        public EnumToStringConverter() : base(typeof(T)) { }

        public EnumToStringConverter(Type type) : base(type) { }

        private static string Text(FieldInfo field) =>
            field.GetCustomAttribute<EnumStringAttribute>()?.Value ?? field.Name;

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is T)
            {
                FieldInfo field = typeof(T).GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
                return field != null ? Text(field) : value.ToString();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                FieldInfo field = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(f => Text(f) == text || f.Name == text);
                if (field != null)
                    return field.GetValue(null);
            }
            return base.ConvertFrom(context, culture, value);
        }
    }

    public class BinaryHexConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is byte[] bytes)
                return Convert.ToHexString(bytes);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
                return Convert.FromHexString(text.Replace(" ", "").Replace("-", ""));
            return base.ConvertFrom(context, culture, value);
        }
    }
}
