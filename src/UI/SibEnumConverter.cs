/*
 * Converts enum values to and from localized names looked up in the resources one value at a time.
 * Each value's key is the enum type name, an underscore and the value name, and the bare value
 * name is tried when that key is missing. The constructor builds a map from localized text back to
 * value names for ConvertFrom, while ConvertTo looks the resource up again on every call and falls
 * back to the plain value name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Globalization;

namespace Telrarex.UI
{
    class SibEnumConverter : EnumConverter
    {
        Type m_enumType;
        string m_typePrefix;
        Dictionary<string, string> m_map = new Dictionary<string, string>();
        
        public SibEnumConverter(Type enumType) : base(enumType)
        {
            m_enumType = enumType;
            string[] names = Enum.GetNames(enumType);

            // Example: for an enum named Side with a value Left, the keys tried are Side_Left and
            // then Left.
            m_typePrefix = m_enumType.Name + '_';

            foreach (string str in names)
            {
                try
                {
                    string resourceName = m_typePrefix + str;
                    string res = Properties.Resources.ResourceManager.GetString(resourceName);
                    if (res == null)
                    {// try without prefix
                        res = Properties.Resources.ResourceManager.GetString(str);
                    }
                    if (res != null)
                    {
                        // If two values share one localized text, Add throws and the later value
                        // is left out of the map, so ConvertFrom returns the earlier one.
                        m_map.Add(res, str);
                    }
                }
                catch (Exception)
                { //imposible but possible
                }
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string enumValue;
            if (value is string && m_map.TryGetValue((string)value, out enumValue))
            {
                return Enum.Parse(m_enumType, enumValue);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value.GetType() == m_enumType && destinationType == typeof(string))
            {
                // ToString gives the value's name, and that same name is the key suffix used when
                // the map was built.
                string enumVal = value.ToString();
                // Fetch string from resource manager
                string resourceName = m_typePrefix + enumVal;
                string str = Properties.Resources.ResourceManager.GetString(resourceName);
                if (str == null)
                {// try without prefix
                    str = Properties.Resources.ResourceManager.GetString(enumVal);
                }
                if (str != null)
                {
                    return str;
                }
                return enumVal;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        } 
    }
}
