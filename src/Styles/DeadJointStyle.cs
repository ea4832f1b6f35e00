/*
 * Holds the editable settings of a weld joint annotation style: arrowhead type and size, a small
 * text height, two weld flags, a group of text fields (number, index, control category, standard,
 * designation, type, leg, sizes, requirements), and a size symbol with two secondary symbols. Each
 * property is a direct wrapper over its own field. Only the two numeric setters check their input,
 * and they drop out-of-range values without raising an error. Text settings shared with other
 * annotations come from TextualStyle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("DeadJointStyle")]
	internal class DeadJointStyle : TextualStyle
	{
		/// <summary>
		/// A new style draws a plain arrow until this is changed.
		/// </summary>
		private ArrowHeadType _arrowheadType = ArrowHeadType.Arrow;

		private double _arrowheadSize = 3;

		private bool m_allAround;

		private bool m_fieldWeld;

		private double _textHeightSmall = 2.5;

		/// <summary>
		/// TotalNumber and ControlCategory start empty and Index starts at "1", so these are never
		/// null unless a caller assigns null.
		/// </summary>
		private string m_totalNumber = "";

		private string m_index = "1";

		private string m_controlCategory = "";

		/// <summary>
		/// The standard and designation fields start with preset text and can be overwritten with
		/// any string, including null.
		/// </summary>
		private string m_standard = "ГОСТ 5264-80";

		private string m_designation = "С";

		/// <summary>
		/// Unlike the fields above, the fields from m_type through m_technicalRequirements have no
		/// initializer. They start as null, so reading Type, Leg, Size1, Size2 or
		/// TechnicalRequirements before they are set returns null, not an empty string.
		/// </summary>
		private string m_type;

		private string m_leg;

		private string m_size1;

		/// <summary>
		/// Enum fields with no initializer, like this one and both secondary symbols, start at the
		/// enum's zero value.
		/// </summary>
		private WeldSizeSymbol m_sizeSymbol;

		private string m_size2;

		private string m_technicalRequirements;

		private WeldSecondarySymbol m_secondarySymbol;

		private WeldSecondarySymbol m_secondarySymbol2;

		[SibDisplayName("ArrowHeadType"), SibCategory("Overridable")]
		public ArrowHeadType ArrowHeadType
		{
			get
			{
				return this._arrowheadType;
			}
			set
			{
				this._arrowheadType = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("ArrowHeadSize")]
		public double ArrowHeadSize
		{
			get
			{
				return this._arrowheadSize;
			}
			set
			{
				// Negative sizes are ignored and the old value stays, while zero is accepted. For
				// example, setting -1 after the default 3 leaves 3, and setting 0 stores 0.
				if (value >= 0)
				{
					this._arrowheadSize = value;
				}
			}
		}

		[SibDisplayName("TextHeightSmall"), SibCategory("Overridable")]
		public double TextHeightSmall
		{
			get
			{
				return this._textHeightSmall;
			}
			set
			{
				// The value must be strictly positive. Zero and negatives are dropped without
				// error, so unlike ArrowHeadSize this height can never become 0. Setting 0 after
				// the default 2.5 leaves 2.5.
				if (value > double.Epsilon)
				{
					this._textHeightSmall = value;
				}
			}
		}

		[SibDisplayName("S_DeadJointTotalNumber"), SibCategory("Overridable")]
		public string TotalNumber
		{
			get
			{
				return this.m_totalNumber;
			}
			set
			{
				this.m_totalNumber = value;
			}
		}

		[SibDisplayName("S_DeadJointIndex"), SibCategory("Overridable")]
		public string Index
		{
			get
			{
				return this.m_index;
			}
			set
			{
				this.m_index = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_DeadJointControlCategory")]
		public string ControlCategory
		{
			get
			{
				return this.m_controlCategory;
			}
			set
			{
				this.m_controlCategory = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_DeadJointAllAround"), TypeConverter(typeof(YesNoConverter))]
		public bool AllAround
		{
			get
			{
				return this.m_allAround;
			}
			set
			{
				this.m_allAround = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_DeadJointFieldWeld"), TypeConverter(typeof(YesNoConverter))]
		public bool FieldWeld
		{
			get
			{
				return this.m_fieldWeld;
			}
			set
			{
				this.m_fieldWeld = value;
			}
		}

		[SibDisplayName("S_DeadJointStandard"), SibCategory("Overridable")]
		public string Standard
		{
			get
			{
				return this.m_standard;
			}
			set
			{
				this.m_standard = value;
			}
		}

		[SibDisplayName("S_DeadJointDesignation"), SibCategory("Overridable")]
		public string Designation
		{
			get
			{
				return this.m_designation;
			}
			set
			{
				this.m_designation = value;
			}
		}

		[SibDisplayName("S_DeadJointType"), SibCategory("Overridable")]
		public string Type
		{
			get
			{
				return this.m_type;
			}
			set
			{
				this.m_type = value;
			}
		}

		[SibDisplayName("S_DeadJointLeg"), SibCategory("Overridable")]
		public string Leg
		{
			get
			{
				return this.m_leg;
			}
			set
			{
				this.m_leg = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_DeadJointSize1")]
		public string Size1
		{
			get
			{
				return this.m_size1;
			}
			set
			{
				this.m_size1 = value;
			}
		}

		[SibDisplayName("S_DeadJointSizeSymbol"), SibCategory("Overridable")]
		public WeldSizeSymbol SizeSymbol
		{
			get
			{
				return this.m_sizeSymbol;
			}
			set
			{
				this.m_sizeSymbol = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_DeadJointSize2")]
		public string Size2
		{
			get
			{
				return this.m_size2;
			}
			set
			{
				this.m_size2 = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_DeadJointTechnicalRequirements")]
		public string TechnicalRequirements
		{
			get
			{
				return this.m_technicalRequirements;
			}
			set
			{
				this.m_technicalRequirements = value;
			}
		}

		[SibDisplayName("S_DeadJointSecondarySymbol"), SibCategory("Overridable")]
		public WeldSecondarySymbol SecondarySymbol
		{
			get
			{
				return this.m_secondarySymbol;
			}
			set
			{
				this.m_secondarySymbol = value;
			}
		}

		[SibDisplayName("S_DeadJointSecondarySymbol2"), SibCategory("Overridable")]
		public WeldSecondarySymbol SecondarySymbol2
		{
			get
			{
				return this.m_secondarySymbol2;
			}
			set
			{
				this.m_secondarySymbol2 = value;
			}
		}

		public DeadJointStyle()
		{
		}
	}
}
