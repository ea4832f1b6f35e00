/*
 * Holds the text, flag and enum fields of a welding symbol and packs them into two storable forms:
 * one string of ten text fields joined by an upper-cased MText line break, and one integer with
 * the two flags and three enums in its low eight bits. JoinTextFields pairs with InitTextFields,
 * and JoinNonTextFields pairs with InitNonTextFields. Each pair must keep the same field order or
 * bit layout. The properties are plain pass-throughs, and the pack and unpack methods read and
 * write the backing fields directly.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SpdsExtProxy;

namespace Telrarex.Entities
{
  #region Transform
  /// <summary>
  /// Encapsulates translation, scaling and rotation.
  /// </summary>
  internal class Transform
  {
    public Matrix3d Direct;
    public Matrix3d Inverse;
  }
  #endregion

  #region WeldingSymbolFields
  /// <summary>
  /// Holds all complex object fields.
  /// </summary>
  internal class WeldingSymbolFields
  {

    /// <summary>
    /// The separator is upper-cased once and shared by joining and splitting, so both sides agree
    /// on it. Split compares ordinally, so a lower-case form of the break inside the data is not
    /// treated as a separator.
    /// </summary>
    private static readonly string lineBreak = MText.LineBreak.ToUpper();
    private static readonly string[] lineBreaks = new[] { lineBreak };

    private string m_totalNumber;

    internal string TotalNumber
    {
      get { return m_totalNumber; }
      set { m_totalNumber = value; }
    }

    private string m_index;

    internal string Index
    {
      get { return m_index; }
      set { m_index = value; }
    }

    private string m_controlCategory;

    internal string ControlCategory
    {
      get { return m_controlCategory; }
      set { m_controlCategory = value; }
    }

    private bool m_allAround = false;

    internal bool AllAround
    {
      get { return m_allAround; }
      set { m_allAround = value; }
    }

    private bool m_fieldWeld = false;

    internal bool FieldWeld
    {
      get { return m_fieldWeld; }
      set { m_fieldWeld = value; }
    }

    private string m_standard;

    internal string Standard
    {
      get { return m_standard; }
      set { m_standard = value; }
    }

    private string m_designation;

    internal string Designation
    {
      get { return m_designation; }
      set { m_designation = value; }
    }

    private string m_type;

    internal string Type
    {
      get { return m_type; }
      set { m_type = value; }
    }

    private string m_leg;

    internal string Leg
    {
      get { return m_leg; }
      set { m_leg = value; }
    }

    private string m_size1;

    internal string Size1
    {
      get { return m_size1; }
      set { m_size1 = value; }
    }

    private WeldSizeSymbol m_sizeSymbol;

    internal WeldSizeSymbol SizeSymbol
    {
      get { return m_sizeSymbol; }
      set { m_sizeSymbol = value; }
    }

    private string m_size2;

    internal string Size2
    {
      get { return m_size2; }
      set { m_size2 = value; }
    }

    private string m_technicalRequirements;

    internal string TechnicalRequirements
    {
      get { return m_technicalRequirements; }
      set { m_technicalRequirements = value; }
    }

    /// <summary>
    /// Both secondary symbols start as None, so an object that is never initialized still packs to
    /// zero in bits 0 to 3.
    /// </summary>
    private WeldSecondarySymbol m_secondarySymbol = WeldSecondarySymbol.None;

    internal WeldSecondarySymbol SecondarySymbol
    {
      get { return m_secondarySymbol; }
      set { m_secondarySymbol = value; }
    }

    private WeldSecondarySymbol m_secondarySymbol2 = WeldSecondarySymbol.None;

    internal WeldSecondarySymbol SecondarySymbol2
    {
      get { return m_secondarySymbol2; }
      set { m_secondarySymbol2 = value; }
    }

    /// <summary>
    /// Joins the single text fields into a single string,
    /// separated by line breaks.
    /// </summary>
    internal string JoinTextFields()
    {
      // Appends ten fields with nine separators in a fixed order that InitTextFields relies on. A
      // null field appends nothing, so it comes back as an empty string rather than null. A field
      // that itself contains the separator shifts every later field on the way back.
      string lb = lineBreak;
      System.Text.StringBuilder join = new System.Text.StringBuilder();
      join.Append(m_totalNumber);
      join.Append(lb);
      join.Append(m_index);
      join.Append(lb);
      join.Append(m_controlCategory);
      join.Append(lb);
      join.Append(m_standard);
      join.Append(lb);
      join.Append(m_designation);
      join.Append(lb);
      join.Append(m_type);
      join.Append(lb);
      join.Append(m_leg);
      join.Append(lb);
      join.Append(m_size1);
      join.Append(lb);
      join.Append(m_size2);
      join.Append(lb);
      join.Append(m_technicalRequirements);
      return join.ToString();
    }

    /// <summary>
    /// Splits the input string into the single text fields
    /// and stores them to the corresponded properties.
    /// </summary>
    internal void InitTextFields(string joinedFields)
    {
      // The input needs at least ten parts, or the indexing throws IndexOutOfRangeException. Any
      // parts after the tenth are ignored.
      string[] separateFields = joinedFields.Split(lineBreaks, StringSplitOptions.None);
      m_totalNumber = separateFields[0];
      m_index = separateFields[1];
      m_controlCategory = separateFields[2];
      m_standard = separateFields[3];
      m_designation = separateFields[4];
      m_type = separateFields[5];
      m_leg = separateFields[6];
      m_size1 = separateFields[7];
      m_size2 = separateFields[8];
      m_technicalRequirements = separateFields[9];
    }

    /// <summary>
    /// Collects the complex object boolean and enum fields into a single number.
    /// </summary>
    internal int JoinNonTextFields()
    {
      // Builds the layout from the high bits down: bit 7 is all-around, bit 6 is field weld, bits
      // 5–4 are the size symbol, bits 3–2 are the secondary symbol and bits 1–0 are the second
      // secondary symbol. Each enum is masked to two bits, so higher values lose their upper bits.
      // Each shift leaves the low bits zero, so the XOR below it acts as an OR.
      int fieldsCode = 0;

      // 1 bit
      if (m_allAround)
        fieldsCode |= 1; // 0001

      fieldsCode <<= 1;

      // 1 bit
      if (m_fieldWeld)
        fieldsCode |=  1; // 0001

      fieldsCode <<= 2;

      // 2 bits
      fieldsCode ^= (int)m_sizeSymbol & 3; // 0011

      fieldsCode <<= 2;

      // 2 bits
      fieldsCode ^= (int)m_secondarySymbol & 3; // 0011

      fieldsCode <<= 2;

      // 2 bits
      fieldsCode ^= (int)m_secondarySymbol2 & 3; // 0011

      // Example: all-around true, field weld false, size 2, secondary 1 and secondary2 3. The
      // value goes 1, 2, 8, 10, 40, 41, 164, then 167 (binary 10100111).
      return fieldsCode;
    }

    /// <summary>
    /// Splits the number, obtained by calling JoinNonTextFields() above,
    /// into 5 fields.
    /// </summary>
    internal void InitNonTextFields(int fieldsCode)
    {
      // Reads the fields back in the reverse of the packing order, starting from the lowest two
      // bits. For 167: 167&3 gives 3, then 41&3 gives 1, then 10&3 gives 2. Next 2&1 gives 0, so
      // field weld is false, and 1&1 gives 1, so all-around is true. Bits above bit 7 are ignored.
      m_secondarySymbol2 = (WeldSecondarySymbol)(fieldsCode & 3); // 0011
      fieldsCode >>= 2;

      m_secondarySymbol = (WeldSecondarySymbol)(fieldsCode & 3); // 0011
      fieldsCode >>= 2;

      m_sizeSymbol = (WeldSizeSymbol)(fieldsCode & 3); // 0011
      fieldsCode >>= 2;

      m_fieldWeld = !((fieldsCode & 1) == 0); // 0001
      fieldsCode >>= 1;

      m_allAround =!((fieldsCode & 1) == 0); // 0001
    }

    #region Test methods

    /// <summary>
    /// Sets all fifteen fields, including all five non-text fields, to fixed sample values so both
    /// pack and unpack pairs can be exercised.
    /// </summary>
    internal void TestFieldsInit()
    {
      m_totalNumber = "100";
      m_index = "22";
      m_controlCategory = "controlCategory";
      m_allAround = true;
      m_fieldWeld = true;
      m_standard = "ГОСТ-0000";
      m_designation = "designation";
      m_type = "type";
      m_leg = "leg";
      m_size1 = "size1";
      m_sizeSymbol = WeldSizeSymbol.Zigzag;
      m_size2 = "size2";
      m_technicalRequirements = "tech req";
      m_secondarySymbol = WeldSecondarySymbol.SmoothTransition;
      m_secondarySymbol2 = WeldSecondarySymbol.CutEnforcement;
    }

    #endregion
  } 
  #endregion
}
