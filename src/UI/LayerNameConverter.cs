/*
 * Supplies layer names of the active document for a property-grid drop-down and maps the stored
 * pseudo-name *Current* to and from a localized display name taken from resources.
 * Invariant-culture conversions keep the raw *Current* text, so stored values do not depend on the
 * UI language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Telrarex.Entities;

namespace Telrarex.UI
{
    /// <summary>
    /// Имя слоя: слои активного чертежа; псевдослой "*Current*"
    /// показывается как локализованное имя текущего слоя
    /// </summary>
    class LayerNameConverter : StringListConverter
    {
        const string CurrentLayer = "*Current*";

        public override List<string> GetStringList(ITypeDescriptorContext context)
        {
            try
            {
                // On any exception the list holds only the pseudo-name, so the drop-down is never
                // empty.
                return EntityWrapper.GetActiveDocumentLayers();
            }
            catch (Exception)
            {
                return new List<string>(new string[] { CurrentLayer });
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string name = value as string;
            // Only an exact, case-sensitive match of the localized name is mapped back; any other
            // text goes to the base converter as typed.
            if (name != null && culture != CultureInfo.InvariantCulture
                && name == Properties.Resources.CurrentLayerName)
            {
                return CurrentLayer;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string)
                && culture != CultureInfo.InvariantCulture
                && value as string == CurrentLayer)
            {
                string localized = Properties.Resources.CurrentLayerName;
                // An empty or missing resource string falls through to the base converter, which
                // shows *Current* as is.
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
