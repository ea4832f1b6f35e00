/*
 * Adjusts AutoCAD's color converter for property editing: a parse that fails yields a ByLayer
 * color instead of throwing. Colors shown as text get resource names for black, ByLayer and
 * ByBlock, and other names get a capital first letter.
 */
using System;

namespace Telrarex.UI
{
	internal class ColorConverter : Autodesk.AutoCAD.Colors.ColorConverter
	{
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
            try
            {
                return base.ConvertFrom(context, culture, value);
            }
            catch (Exception)
            {
                // Any exception from the base parse, whatever the input, ends here.
                return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
            }
        }


        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			if (value is Autodesk.AutoCAD.Colors.Color)
			{
				if (destinationType == typeof(string))
				{
					// Invariant-culture text is the bare color index for ByLayer, ByBlock and ACI
					// colors; other color methods fall through to the base converter.
					if (System.Globalization.CultureInfo.InvariantCulture == culture)
					{
						Autodesk.AutoCAD.Colors.Color color = (Autodesk.AutoCAD.Colors.Color)value;
						switch (color.ColorMethod)
						{
							case Autodesk.AutoCAD.Colors.ColorMethod.ByLayer:
							case Autodesk.AutoCAD.Colors.ColorMethod.ByBlock:
							case Autodesk.AutoCAD.Colors.ColorMethod.ByAci:
								return color.ColorIndex.ToString();
						}
					}
					else
					{
						Autodesk.AutoCAD.Colors.Color color = (Autodesk.AutoCAD.Colors.Color)value;
						switch (color.ColorMethod)
						{
							case Autodesk.AutoCAD.Colors.ColorMethod.ByAci:
								// Index 7 shows the Black resource string; other ACI names come
								// from the base converter with the first letter upper-cased, so
								// "red" becomes "Red".
								if (color.ColorIndex == 7)
								{
									return Telrarex.Properties.Resources.Black;
								}
								else
								{
									string converted = (string)(base.ConvertTo(context, culture, value, destinationType));
									if (!string.IsNullOrEmpty(converted))
									{
										char letter = converted[0];
										if (char.IsLetter(letter))
										{
											return char.ToUpper(letter) + converted.Substring(1);
										}
									}
									return converted;
								}
							case Autodesk.AutoCAD.Colors.ColorMethod.ByLayer:
								return Telrarex.Properties.Resources.ByLayer;
							case Autodesk.AutoCAD.Colors.ColorMethod.ByBlock:
								return Telrarex.Properties.Resources.ByBlock;
						}
					}
				}
			}
			// Non-color values, other target types and color methods not handled above use the
			// base conversion.
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
