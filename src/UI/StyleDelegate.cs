using Telrarex.Styles;

namespace Telrarex.UI
{
    //---------внутренние делегаты добавления и обновления стилей на форме--------
    internal delegate bool StyleDelegate(Style style);
    //for dwg styles
    internal delegate void StylesDelegate(Autodesk.AutoCAD.ApplicationServices.Document doc, StyleManager.TypedStyleTable styles);
}
