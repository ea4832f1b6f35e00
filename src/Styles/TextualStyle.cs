/*
 * Adds text settings (text style name, height and two offsets) to the base style. The protected
 * fields are serializable, so CopyFrom copies them whenever the destination is a TextualStyle or
 * derives from one.
 */
using Telrarex.UI;
using System;
using System.ComponentModel;

namespace Telrarex.Styles {
    [Serializable]
    public class TextualStyle : Style {

        #region Properties

        [TypeConverter(typeof(TextStyleNameConverter)), 
        SibDisplayName("TextStyleName"), 
        SibCategory("Overridable")]
        public string TextStyleName 
        {
            get 
            {
                return _textStyleName;
            }
            set 
            {
                _textStyleName = value;
            }
        }

        [SibCategory("Overridable"), 
        SibDisplayName("TextHeight")]
        public double TextHeight 
        {
            get 
            {
                return _textHeight;
            }
            set 
            {
                // Zero and negative heights are ignored, so setting 0 or -1 keeps the previous
                // value, initially 3.5.
                if (value > double.Epsilon)
                    _textHeight = value;
            }
        }

        [SibCategory("Global"), 
        SibDisplayName("HorizontalTextOffset")]
        public double HorizontalTextOffset 
        {
            get 
            {
                return _horizontalTextOffset;
            }
            set 
            {
                _horizontalTextOffset = value;
            }
        }

        [SibCategory("Global"), 
        SibDisplayName("VerticalTextOffset")]
        public double VerticalTextOffset 
        {
            get 
            {
                return _verticalTextOffset;
            }
            set 
            {
                _verticalTextOffset = value;
            }
        }
        #endregion

        #region Attributes

        /// <summary>
        /// Field initializers run on every construction, including the copies made by Clone, before
        /// CopyFrom overwrites them.
        /// </summary>
        protected string _textStyleName = "GOST-2.304_Type-B";
        protected double _textHeight = 3.5;
        protected double _horizontalTextOffset = 1.5;
        protected double _verticalTextOffset = 0.9;

        #endregion

        public TextualStyle()
            : base() {
        }
    }
}
