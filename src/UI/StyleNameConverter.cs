/*
 * Shows a style property as the style's name in a property grid and turns a chosen name back into
 * the style's Guid. ConvertTo learns the entity type from the first Style or known Guid it
 * receives and keeps it. ConvertFrom and GetStringList then use that type to find the matching
 * style group in the default StyleManager. Names can therefore be resolved and listed only after
 * ConvertTo has run with a Style, or with a Guid of a style the manager holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Telrarex.Styles;

namespace Telrarex.UI
{
    class StyleNameConverter : StringListConverter
    {
        /// <summary>
        /// Set once by InitEntityType and never reset, so one converter instance stays tied to the
        /// first entity type it meets.
        /// </summary>
        Type m_entityType;
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                string strName = value as string;
                // Without a known entity type, the string goes straight to the base converter.
                if (m_entityType != null)
                {
                    StyleGroup styleGroup = StyleManager.Default.GetStyleGroup(m_entityType);
                    if (styleGroup != null)
                    {
                        Guid styleId = styleGroup.GetStyleIdByName(strName);
                        // A Guid.Empty result is treated as no match, and the code then tries the
                        // next step.
                        if (styleId != Guid.Empty)
                            return styleId;
                    }
                    // at least try to parse string as a guid
                    try
                    {
                        // A string that is not in Guid format throws, and the empty catch lets it
                        // fall through to the base converter.
                        return new Guid(strName);
                    }
                    catch
                    {
                    }
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            InitEntityType(value);
            if (destinationType == typeof(string))
            {
                if (value is Telrarex.Styles.Style)
                {
                    return (value as Telrarex.Styles.Style).Name;
                }
                else if (value is Guid)
                {
                    Guid id = (Guid)value;
                    // A Guid that the manager does not hold, or a value of any other type, is
                    // formatted by the base converter.
                    Telrarex.Styles.Style style = Telrarex.Styles.StyleManager.Default[id];
                    if (style != null)
                    {
                        return style.Name;
                    }
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override List<string> GetStringList(ITypeDescriptorContext context)
        {
            List<string> list = new List<string>();
            if (m_entityType != null)
            {
                StyleGroup styleGroup = StyleManager.Default.GetStyleGroup(m_entityType);
                if (styleGroup != null)
                {
                    foreach (Telrarex.Styles.Style style in styleGroup)
                    {
                        // Only predefined and user-profile styles are offered in the list,
                        // although ConvertTo still shows the names of the other styles in the
                        // group.
                        if (style.IsPredefined || style.FromUserProfile)
                        {
                            list.Add(style.Name);
                        }
                    }
                    return list;
                }
            }
            return list;
        }

        void InitEntityType(object value)
        {
            if (m_entityType != null)
            {
                return;
            }

            if (value is Style)
            {
                Style style = value as Style;
                m_entityType = Telrarex.Styles.StyleManager.GetEntityType(style.GetType());
            }
            else if (value is Guid)
            {
                Guid id = (Guid)value;
                Telrarex.Styles.Style style = Telrarex.Styles.StyleManager.Default[id];
                if (style != null)
                {
                    m_entityType = Telrarex.Styles.StyleManager.GetEntityType(style.GetType());
                }
            }
        }
    }
}
