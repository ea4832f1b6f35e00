/*
 * Two small helpers: a TypeConverter that lets a property grid expand a nested object into its own
 * properties, and a serializable text filter whose IsMatched tests for a case-sensitive substring
 * of the trimmed match text.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using AcWinForms = System.Windows.Forms;

namespace Telrarex.UI
{
    #region common classes

    /// <summary>
    /// 只支持二级属性的属性表格
    /// </summary>
    internal class PropertiesSubgroupConverter : TypeConverter
    {
        public override bool GetPropertiesSupported(ITypeDescriptorContext? context)
        {
            return true;
        }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext? context, object? value,
            Attribute[]? attributes)
        {
            if (value == null)
            {
                return base.GetProperties(context, value, attributes);
            }
            // Uses the value's runtime type, so a derived object shows its own properties.
            return TypeDescriptor.GetProperties(value.GetType(), attributes);
        }
    }

    /// <summary>
    /// 样式过滤器
    /// </summary>
    [Serializable]
    internal class StyleFilter
    {
        //综合过滤条件
        public string? MatchText
        {
            get { return m_matchText; }
            set
            {
                if (value != null)
                {
                    // Trimming means "  abc " matches "xabcx".
                    m_matchText = value.Trim();
                }
                else
                {
                    m_matchText = null;
                }
            }
        }
        #region 方法

        //按文字过滤
        public bool IsMatched(string? text)
        {
            // A null or empty filter accepts every text, null included.
            if (string.IsNullOrEmpty(m_matchText))
            {
                return true;
            }
            if (text == null)
            {
                return false;
            }
            // string.Contains is ordinal and case-sensitive, so filter "Abc" does not match "abc".
            if (text.Contains(m_matchText))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region 变量

        private string? m_matchText;

        #endregion
    }
    #endregion
}
