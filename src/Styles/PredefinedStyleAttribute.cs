/*
 * Attribute that tags a class with a Guid, given either as a Guid or as its string form. The id
 * can be read back through Id.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable]
	public sealed class PredefinedStyleAttribute : Attribute
	{
		private Guid _id;

		public Guid Id
		{
			get
			{
				return this._id;
			}
		}

		public PredefinedStyleAttribute(Guid id)
		{
			this._id = id;
		}

		public PredefinedStyleAttribute(string guid)
		{
			// The Guid constructor throws on a null or malformed string, so a bad literal fails
			// when the attribute is built.
			this._id = new Guid(guid);
		}
	}
}
