using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.Overrules;

namespace Telrarex.UI
{
    /// <summary>
    /// Связь объектов чертежа с палитрой стилей (EntityStyleCtrl).
    /// </summary>
    internal static class StyleSelector
    {
        /// <summary>
        /// Вызывается, когда объекты Telrarex записаны (EntityWrapper.SaveXProp) и палитра стилей
        /// должна перечитать подразумеваемый набор. Палитра подписывается, пока открыта, и отписывается при закрытии.
        /// Вызов синхронный, из SaveXProp (в том числе внутри транзакций и при применении стилей самой палитрой).
        /// </summary>
        internal static event EventHandler SelectionSetUpdated;

        /// <summary>
        /// Изменение подразумеваемого набора любого документа (Document.ImpliedSelectionChanged) тоже передается палитре.
        /// </summary>
        static StyleSelector()
        {
            DocumentCollection docs = Application.DocumentManager;
            foreach (Document doc in docs)
                doc.ImpliedSelectionChanged += (s, e) => UpdateSelectionSet();
            docs.DocumentCreated += (s, e) => e.Document.ImpliedSelectionChanged += (s2, e2) => UpdateSelectionSet();
        }

        /// <summary>
        /// Сообщает палитре стилей об изменении объектов. Ничего не делает, если палитра не открыта; не бросает исключений.
        /// </summary>
        public static void UpdateSelectionSet()
        {
            EventHandler handlers = SelectionSetUpdated;
            if (handlers == null)
                return;

            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("StyleSelector.UpdateSelectionSet: " + e);
                }
            }
        }

        /// <summary>
        /// Открывает объект в транзакции и возвращает его обертку Telrarex;
        /// null, если объект не Telrarex или не может быть открыт (стерт, на блокированном слое).
        /// Чужие объекты не открываются на запись.
        /// </summary>
        public static EntityWrapper Open(TransactionManager tm, ObjectId id, OpenMode mode)
        {
            try
            {
                DBObject obj = tm.GetObject(id, OpenMode.ForRead);
                EntityWrapper wrapper = OverrulesHelper.GetWrapper(obj, null);
                if (wrapper != null && mode == OpenMode.ForWrite && !obj.IsWriteEnabled)
                    obj.UpgradeOpen();
                return wrapper;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Trace.WriteLine("StyleSelector.Open: " + e.Message);
                return null;
            }
        }
    }
}
