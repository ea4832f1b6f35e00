using System;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Telrarex.Common;

namespace Telrarex.Entities
{	
	/// <summary>
	/// X-Property item custom attribute
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property,
		AllowMultiple=false, Inherited = true)]
	internal sealed class XPropertyAttribute : System.Attribute
	{			
		#region VARIABLES	   
			/// <summary>
			/// Stored as a short; the DxfCode constructor casts to the same value, so both kinds of
			/// constructor give the same TypeCode.
			/// </summary>
			private short	_typeCode; 
			private object	_defValue;
		#endregion

		#region CONSTRUCTORS

		/// <summary>
		/// Creates new x-property custom attribute
		/// </summary>
		/// <param name="typeCode">Type code</param>
		/// <param name="defValue">Default value</param>
		public XPropertyAttribute(short typeCode, object defValue)
		{
			_typeCode = typeCode;
			_defValue = defValue;
		}

		/// <summary>
		/// Creates new x-property custom attribute
		/// </summary>
		/// <param name="typeCode">Type code</param>

		public XPropertyAttribute(short typeCode)
		{
			_typeCode = typeCode;
			_defValue = null;
		}

		/// <summary>
		/// Creates new x-property custom attribute
		/// </summary>
		/// <param name="typeCode">Type code</param>
		/// <param name="defValue">Default value</param>
		public XPropertyAttribute(DxfCode typeCode, object defValue)
			: this((short)typeCode, defValue)
		{
		}
		#endregion

		#region PROPERTIES
		public short TypeCode
		{
			get { return _typeCode; }
		}

		/// <summary>
		/// A null default counts as no default, so null itself can never be given as a default
		/// value.
		/// </summary>
		public bool HasDefValue
		{
			get { return _defValue != null; }
		}

		public object DefaultValue
		{
			get { return _defValue; }
		}
		#endregion
	}

	/// <summary>
	/// X-property type codes
	/// </summary>
	internal static class XPropTypeCode
	{
		/// <summary>
		/// Must be a valid short, because type codes are stored and compared as short.
		/// </summary>
		public const short Real = 1040;
	}

	/// <summary>
	/// X-property type codes of particular properties
	/// </summary>
	internal enum XPropID : short
	{
		WeldAssemblyType = 1071
	}
}
