/*
 * Holds the sheet format settings: outer and inner line weights, a designation kept as an int,
 * orientation, multiplicity, a short-side flag and a surname. Designation and Multiplicity depend
 * on each other. Both setters write their value first, then ask Format.IsValidMultiplicity whether
 * the designation and multiplicity pair is allowed, and reset multiplicity to 1 if it is not.
 * Number and IsLandscape give internal read-only access to the same fields.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("FormatStyle")]
	internal class FormatStyle : Style
	{
		private LineWeight m_externalLineWeight = LineWeight.LineWeight015;

		private string m_surname = "";

		private LineWeight m_internalLineWeight = LineWeight.LineWeight025;

		/// <summary>
		/// Backs both Number and Designation; Designation casts it to and from FormatDesignation.
		/// </summary>
		private int m_number;

		private bool m_isLandscape = true;

		/// <summary>
		/// Starts at 1, the same value both setters fall back to when a pair is rejected.
		/// </summary>
		private int m_multiplicity = 1;

		private bool m_byShortSide = true;

		[SibDisplayName("ExternalLineWeight"), Editor(typeof(LineWeightEditor), typeof(UITypeEditor)), TypeConverter(typeof(LineWeightConverter)), SibCategory("Global")]
		public LineWeight ExternalLineWeight
		{
			get
			{
				return this.m_externalLineWeight;
			}
			set
			{
				this.m_externalLineWeight = value;
			}
		}

		[TypeConverter(typeof(LineWeightConverter)), Editor(typeof(LineWeightEditor), typeof(UITypeEditor)), SibDisplayName("InternalLineWeight"), SibCategory("Global")]
		public LineWeight InternalLineWeight
		{
			get
			{
				return this.m_internalLineWeight;
			}
			set
			{
				this.m_internalLineWeight = value;
			}
		}

		internal int Number
		{
			get
			{
				return this.m_number;
			}
		}

		internal bool IsLandscape
		{
			get
			{
				return this.m_isLandscape;
			}
		}

		[SibDisplayName("S_FormatDesignation"), SibCategory("Overridable")]
		public FormatDesignation Designation
		{
			get
			{
				return (FormatDesignation)this.m_number;
			}
			set
			{
				this.m_number = (int)value;
				// A new designation can make the current multiplicity invalid. Any multiplicity
				// above 1 that Format.IsValidMultiplicity rejects for the new number is replaced
				// by 1.
				if (!Format.IsValidMultiplicity(this.m_number, this.m_multiplicity))
				{
					this.m_multiplicity = 1;
				}
			}
		}

		[SibDisplayName("S_FormatOrientation"), SibCategory("Overridable")]
		public FormatOrientation Orientation
		{
			get
			{
				// Only two orientations exist, so a stored false is reported as Portrait.
				if (!this.m_isLandscape)
				{
					return FormatOrientation.Portrait;
				}
				return FormatOrientation.Landscape;
			}
			set
			{
				// Any value other than Landscape is stored as portrait.
				this.m_isLandscape = (value == FormatOrientation.Landscape);
			}
		}

		[TypeConverter(typeof(MultiplicityConverter)), SibDisplayName("S_FormatMultiplicity"), SibCategory("Overridable")]
		public int Multiplicity
		{
			get
			{
				return this.m_multiplicity;
			}
			set
			{
				// The field is written before the check so that the new pair is tested. A rejected
				// value becomes 1 rather than the previous multiplicity.
				this.m_multiplicity = value;
				if (!Format.IsValidMultiplicity(this.m_number, this.m_multiplicity))
				{
					this.m_multiplicity = 1;
				}
			}
		}

		[SibDisplayName("S_FormatByShortSide"), SibCategory("Overridable"), TypeConverter(typeof(YesNoConverter))]
		public bool ByShortSide
		{
			get
			{
				return this.m_byShortSide;
			}
			set
			{
				this.m_byShortSide = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("S_FormatSurname")]
		public string Surname
		{
			get
			{
				return this.m_surname;
			}
			set
			{
				this.m_surname = value;
			}
		}

		public FormatStyle()
		{
		}
	}
}
