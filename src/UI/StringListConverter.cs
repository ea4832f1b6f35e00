/*
 * Gives a PropertyGrid string property a drop-down of suggestions that still accepts typed text.
 * GetStandardValues wraps whatever GetStringList returns, and a subclass such as
 * TextStyleNameConverter overrides GetStringList. GetDWGStyleNames supplies the names of one style
 * type from the active drawing and the template, merged without duplicates and sorted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Styles;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Telrarex.UI
{
    /// <summary>
    /// Строковое свойство со списком предлагаемых значений
    /// (можно ввести и своё значение)
    /// </summary>
    class StringListConverter : StringConverter
    {
        public virtual List<string> GetStringList(ITypeDescriptorContext context)
        {
            return new List<string>();
        }

        public override TypeConverter.StandardValuesCollection
            GetStandardValues(ITypeDescriptorContext context)
        {
            List<string> list = GetStringList(context);
            // An override may return null, and it then becomes an empty list, so the drop-down is
            // simply empty.
            if (list == null)
            {
                list = new List<string>();
            }
            return new TypeConverter.StandardValuesCollection(list);
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Имена стилей заданного типа: из активного чертежа и из шаблона
        /// </summary>
        protected static List<string> GetDWGStyleNames(DWGStyleType styleType)
        {
            List<string> list = new List<string>();
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // With no active document, the drawing is skipped and only the template styles are
                // listed.
                ObjectId tableId = (doc == null) ? ObjectId.Null
                    : DWGTemplateManager.Instance.GetContainerId(doc.Database, styleType);
                if (!tableId.IsNull)
                {
                    using (OpenCloseTransaction tr = new OpenCloseTransaction())
                    {
                        try
                        {
                            SymbolTable table = tr.GetObject(tableId, OpenMode.ForRead) as SymbolTable;
                            if (table != null)
                            {
                                foreach (ObjectId id in table)
                                {
                                    SymbolTableRecord record = tr.GetObject(id, OpenMode.ForRead) as SymbolTableRecord;
                                    if (record != null && !record.Name.Contains("$"))
                                    {
                                        list.Add(record.Name);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Commit is in finally, so the read-only transaction is committed even
                            // when reading a record throws. The exception still reaches the outer
                            // catch, which keeps the names read so far.
                            tr.Commit();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // This runs even if the drawing step failed, and a failure here keeps whatever names
            // were already gathered.
            try
            {
                foreach (string name in DWGTemplateManager.Instance.GetTemplateStyles(styleType))
                {
                    // The check ignores case: if the drawing has "STANDARD", a template "Standard"
                    // is not added again, and the drawing's spelling is the one shown.
                    if (!list.Exists(s => string.Equals(s, name, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        list.Add(name);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Sorting without regard to case mixes drawing and template names into one
            // alphabetical list.
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }
    }
}
