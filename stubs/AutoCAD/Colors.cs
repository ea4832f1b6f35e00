// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors), written from the Telrarex plug-in's calls.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC5, None = 0xC8 }

    public struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; ColorMethod = ColorMethod.ByColor; ColorIndex = 0; }
        public EntityColor(ColorMethod method) { this = default; ColorMethod = method; }
        public EntityColor(short index) { this = default; ColorMethod = ColorMethod.ByAci; ColorIndex = index; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public short ColorIndex { get; }
        public ColorMethod ColorMethod { get; }
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : ColorMethod.ToString();
    }

    [Serializable]
    public sealed class Color
    {
        Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            var rgb = AciToRgb(method == ColorMethod.ByAci ? index : (short)7);
            return new Color(method, index, rgb.R, rgb.G, rgb.B);
        }
        public static Color FromEntityColor(EntityColor c) => c.ColorMethod == ColorMethod.ByColor ? FromRgb(c.Red, c.Green, c.Blue) : FromColorIndex(c.ColorMethod, c.ColorIndex);
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public EntityColor EntityColor => ColorMethod == ColorMethod.ByColor ? new EntityColor(Red, Green, Blue) : ColorMethod == ColorMethod.ByAci ? new EntityColor(ColorIndex) : new EntityColor(ColorMethod);
        public override string ToString() => ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK"
            : ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : $"{Red},{Green},{Blue}";
        public override bool Equals(object obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (Red << 16) ^ (Green << 8) ^ Blue ^ ColorIndex;

        // The first nine colours of AutoCAD's index palette; the others map to grey.
        static System.Drawing.Color AciToRgb(short i)
        {
            switch (i)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 7: return System.Drawing.Color.FromArgb(255, 255, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
                // In AutoCAD, indices 10 to 255 each have their own palette RGB, so Red, Green and
                // Blue read from such a Color here differ from what AutoCAD gives.
                default: return System.Drawing.Color.FromArgb(128, 128, 128);
            }
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>Text form of a colour: BYLAYER, BYBLOCK, an index 1..255, or "r,g,b".</summary>
    public class ColorConverter : System.ComponentModel.TypeConverter
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (!(value is string s)) return base.ConvertFrom(context, culture, value);
            s = s.Trim();
            if (s.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) || s == "256") return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (s.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) || s == "0") return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            var parts = s.Split(',');
            if (parts.Length == 3) return Color.FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]));
            short i = short.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            if (i < 1 || i > 255) throw new ArgumentException(s);
            return Color.FromColorIndex(ColorMethod.ByAci, i);
        }
        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (value is Color c && destinationType == typeof(string)) return c.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
