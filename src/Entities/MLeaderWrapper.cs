/*
 * Wraps an MLeader entity so that its text height, text style, background mask and two-part text
 * can be read and written in unscaled drawing units. Text height is stored on the entity
 * multiplied by the wrapper's overall scale, so the getters divide by it, the setters multiply by
 * it and scale changes rescale it. Style names are resolved through short-lived open/close
 * transactions against whichever database can be found. Transforms that scale the entity are
 * undone for text height and arrow size after the base transform runs.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Telrarex.Helpers;
using Telrarex.Styles;

namespace Telrarex.Entities
{
	public class MLeaderWrapper : ExactWrapper<MLeader>
	{
		private bool _maskBackground = true;
		protected internal MLeaderWrapper(Entity acadEnt)
			: base(acadEnt)
		{
		}
		protected internal MLeaderWrapper(Entity acadEnt, Overrule overrule)
			: base(acadEnt, overrule)
		{
		}
		
		/// <summary>
		/// Keeps the stored height proportional to the overall scale, e.g. old 1, new 2 turns a
		/// stored height of 2.5 into 5; skipped when the old scale is zero so there is no division
		/// by zero.
		/// </summary>
		protected internal override void SubOverallScaleChanged(double dOld, double dNew)
		{
			if (dOld > double.Epsilon)
			{
				BaseEntity.TextHeight = BaseEntity.TextHeight * dNew / dOld;
			}
		}

		public virtual double TextHeight
		{
			get
			{
				OnProperty();
				// The entity holds the scaled height, so with an overall scale of 100 a stored 250
				// reads back as 2.5.
				return BaseEntity.TextHeight / _overallScale;
			}
			set
			{
				OnProperty();
				// Zero and negative heights are rejected before anything is written to the entity.
				if (value <= double.Epsilon)
				{
					throw new global::Autodesk.AutoCAD.Runtime.Exception((ErrorStatus)151);
				}
				BaseEntity.TextHeight = value * _overallScale;
			}
		}
		
		/// <summary>
		/// Raw entity height including the overall scale, unlike TextHeight.
		/// </summary>
		protected internal double ScaledTextHeight
		{
			get
			{
				return BaseEntity.TextHeight;
			}
		}

		public ObjectId TextStyle
		{
			get
			{
				OnProperty();
				return BaseEntity.TextStyleId;
			}
			set
			{
				OnProperty();
				BaseEntity.TextStyleId = value;
			}
		}
		
		public string TextStyleName
		{
			get
			{
				return GetTextStyleName(TextStyle);
			}
			set
			{
				ObjectId textStyle = TextStyle;
				// The current id is passed by reference and comes back unchanged when the name is
				// not found, so assigning it back is then a no-op.
				SetTextStyleName(value, ref textStyle, _acadEnt);
				TextStyle = textStyle;
			}
		}

		internal static string GetTextStyleName(ObjectId textStyleId)
		{
			// Stays empty when the id is null or does not open as a text style record.
			string result = "";
			if (!textStyleId.IsNull)
			{
				using (OpenCloseTransaction openCloseTransaction = new OpenCloseTransaction())
				{
					TextStyleTableRecord val = openCloseTransaction.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord;
					// Every TextStyleTableRecord is a DisposableWrapper, so this acts as a null
					// check on the result of the "as" cast.
					if (val is DisposableWrapper)
					{
						result = val.Name;
					}
					openCloseTransaction.Commit();
				}
			}
			return result;
		}

		internal static void SetTextStyleName(string name, ref ObjectId textStyleId, Entity entity)
		{
			// Database lookup falls back from the entity to the style id's database and finally to
			// the active document, which lets entities not yet added to a database still resolve
			// names.
			Database database = entity.Database;
			if (database == null)
			{
				if (!textStyleId.IsNull)
				{
					database = textStyleId.Database;
				}
			}
			if (database == null)
			{
				var activeDocument = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
				database = activeDocument.Database;
			}
			using (OpenCloseTransaction openCloseTransaction = new OpenCloseTransaction())
			{
				try
				{
					TextStyleTable val = openCloseTransaction.GetObject(database.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
					if (!(val is DisposableWrapper))
					{
						return;
					}
					if (val.Has(name))
					{
						textStyleId = val[name];
					}
				}
				finally
				{
					// Committing in finally also covers the early return when the table cannot be
					// opened.
					openCloseTransaction.Commit();
				}
			}
		}

		/// <summary>
		/// Value lives in the wrapper field, defaulting to true, rather than on the MLeader itself.
		/// </summary>
		[XProperty(1071, true)]
		public bool MaskBackground
		{
			get
			{
				OnProperty();
				return _maskBackground;
			}
			set
			{
				OnProperty();
				_maskBackground = value;
			}
		}

		protected internal static CultureInfo GetCultureInfo(string decimalSeparator)
		{
			// Null or empty separators default to a comma; only the decimal separator of the fixed
			// culture is replaced.
			if (string.IsNullOrEmpty(decimalSeparator))
			{
				decimalSeparator = ",";
			}
			return new CultureInfo("ru-RU")
			{
				NumberFormat = 
				{ 
				    NumberDecimalSeparator = decimalSeparator 
				}
			};
		}

		protected internal string[] Get2TextParts()
		{
			// The MText taken from the entity is disposed once its text has been split.
			using (MText mText = BaseEntity.MText)
			{
				return TextHelper.Parse2TextLines(mText.Text);
			}
		}

		protected internal void Set2TextParts(string mainText, string secondaryText)
		{
			string contents = TextHelper.ComposeTextContents(new string[]
			{
				mainText,
				secondaryText
			});
			MText mText = BaseEntity.MText;
			try
			{
				mText.Contents = contents;
				// The edited MText has to be assigned back to the entity for the new contents to
				// take effect, and the local instance is disposed afterward.
				BaseEntity.MText = mText;
			}
			finally
			{
				if (mText != null)
				{
					mText.Dispose();
				}
			}
		}

		internal static bool FixPlaneScale(Entity acadEnt)
		{
			// Length of the plane's X axis as a 3D vector; a value other than 1 within 1E-07 means
			// the plane carries a scale.
			double scale = new global::Autodesk.AutoCAD.Geometry.Vector3d(
			    acadEnt.GetPlane(), 
			    global::Autodesk.AutoCAD.Geometry.Vector2d.XAxis).Length;
			if (Math.Abs(scale - 1d) < 1E-07)
			{
				return false;
			}
			// Half-turn about Z, negating X and Y; applying it twice composes to the identity, so
			// the entity's geometry ends where it started.
			Matrix3d matrix3d = new Matrix3d(new double[]
			{
			    -1d, 0d, 0d, 0d, 
			    0d, -1d, 0d, 0d, 
			    0d, 0d, 1d, 0d, 
			    0d, 0d, 0d, 1d
			});
			acadEnt.TransformBy(matrix3d);
			acadEnt.TransformBy(matrix3d);
			return true;
		}

		public override void TransformBy(Matrix3d transform)
		{
			base.TransformBy(transform);
			double epsilon = 1E-07;
			var scale = transform.GetScale();
			// Pure rotations and moves leave text height and arrow size alone.
			if (Math.Abs(scale - 1d) < epsilon)
			{
				return;
			}
			// Divides out the transform scale, so with a factor of 2 a text height of 5 after the
			// base transform becomes 2.5.
			BaseEntity.TextHeight /= scale;
			BaseEntity.ArrowSize /= scale;
			FixPlaneScale(BaseEntity);
		}
	}
}
