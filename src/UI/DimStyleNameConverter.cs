using System.Collections.Generic;
using System.ComponentModel;
using Telrarex.Styles;

namespace Telrarex.UI
{
    /// <summary>
    /// Имя размерного стиля: стили активного чертежа и шаблона
    /// </summary>
    class DimStyleNameConverter : StringListConverter
    {
        public override List<string> GetStringList(ITypeDescriptorContext context)
        {
            return GetDWGStyleNames(DWGStyleType.DimensionStyle);
        }
    }
}
