/*
 * Shows and parses booleans in a PropertyGrid as the localized Yes and No resource strings, and
 * hands everything else to BooleanConverter, which works with True and False.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Telrarex.UI
{
    /// <summary>
    /// Логическое значение в виде "Да"/"Нет";
    /// в инвариантной культуре остаётся True/False
    /// </summary>
    class YesNoConverter : BooleanConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string str = value as string;
            // Text converted with the invariant culture skips the resources and stays True/False.
            // A match needs the trimmed text to equal the resource exactly, so text that differs
            // only in case falls through to the base parser.
            if (str != null && culture != CultureInfo.InvariantCulture)
            {
                str = str.Trim();
                if (str == Properties.Resources.Yes)
                {
                    return true;
                }
                if (str == Properties.Resources.No)
                {
                    return false;
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is bool
                && destinationType == typeof(string)
                && culture != CultureInfo.InvariantCulture)
            {
                string str = (bool)value ? Properties.Resources.Yes : Properties.Resources.No;
                // An empty resource string falls back to the base True/False text.
                if (!string.IsNullOrEmpty(str))
                {
                    return str;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
