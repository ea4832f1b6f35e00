/*
 * Converts enum values to and from localized labels taken from one resource string per enum type,
 * named E_ plus the type name, with the labels separated by semicolons. The constructor pairs the
 * labels with Enum.GetValues by position and fills a map in each direction. ConvertFrom and
 * ConvertTo look up those maps and fall back to the standard EnumConverter when no entry matches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Globalization;

namespace Telrarex.UI
{
    class SibEnum2Converter : EnumConverter
    {
        Type m_enumType;
        Dictionary<string, Enum> m_localToGlobal = new Dictionary<string, Enum>();
        Dictionary<Enum, string> m_globalToLocal = new Dictionary<Enum, string>();

        public SibEnum2Converter(Type enumType)
            : base(enumType)
        {
            try
            {
                m_enumType = enumType;
                Array enuTokens = Enum.GetValues(enumType);

                string resourceName = "E_" + enumType.Name;
                string res = Properties.Resources.ResourceManager.GetString(resourceName);
                if (res == null)
                {
                    return;
                }
                string[] strTokens = res.Split(';');
                // A missing resource, or a label count that differs from the number of values,
                // leaves both maps empty, so every conversion goes to the base converter. Example:
                // an enum with three values needs a resource such as "A;B;C".
                if (enuTokens.Length != strTokens.Length)
                {
                    return;
                }
                for (int i = 0; i < enuTokens.Length; ++i)
                {
                    try
                    {
                        Enum value = (Enum)enuTokens.GetValue(i);
                        string str = strTokens[i];
                        // A repeated label or a repeated enum value makes Add throw and that pair
                        // is skipped; with a repeated value, the label is already in the first map
                        // before the second Add throws.
                        m_localToGlobal.Add(str, value);
                        m_globalToLocal.Add(value, str);
                    }
                    catch (Exception)
                    {
                        //ignore any error
                    }
                }
            }
            catch (Exception)
            {
                //ignore any error
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            Enum enumValue;
            if (value is string && m_localToGlobal.TryGetValue((string)value, out enumValue))
            {
                return enumValue;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            string resValue;
            // Only values of exactly this enum type that are converted to string use the map.
            if (value.GetType() == m_enumType && destinationType == typeof(string) && m_globalToLocal.TryGetValue((Enum)value, out resValue))
            {
                return resValue;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
