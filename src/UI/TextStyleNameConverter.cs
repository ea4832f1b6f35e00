using System.Collections.Generic;
using System.ComponentModel;
using Telrarex.Styles;

namespace Telrarex.UI
{
    /// <summary>
    /// Имя текстового стиля: стили активного чертежа и шаблона
    /// </summary>
    class TextStyleNameConverter : StringListConverter
    {
        public override List<string> GetStringList(ITypeDescriptorContext context)
        {
            return GetDWGStyleNames(DWGStyleType.TextStyle);
        }
    }
}
