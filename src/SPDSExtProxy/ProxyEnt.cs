using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace SpdsExtProxy
{
	/// <summary>
	/// Прокси-объект: стоит в чертеже на месте SPDS-объекта и рисует его графику
	/// (сам объект хранится в анонимном блоке, MasterId), чтобы чертёж
	/// выглядел так же и без расширения.
	/// </summary>
	public class ProxyEnt : Entity
	{
		/// <summary>Объект, графику которого показывает прокси.</summary>
		public ObjectId MasterId { get; set; }
		/// <summary>Блок, в котором хранится объект.</summary>
		public ObjectId MasterBlockId { get; set; }

		/// <summary>
		/// Вызывается, когда расширение готово принимать события прокси.
		/// События, пришедшие до загрузки расширения, здесь не копятся, поэтому сбрасывать нечего.
		/// </summary>
		public static void FlushProxyEvents()
		{
		}

		/// <summary>
		/// Draws the master object's graphics in place of this proxy. A null or erased master draws
		/// nothing and reports success.
		/// </summary>
		protected override bool SubWorldDraw(WorldDraw wd)
		{
			if (MasterId.IsNull || MasterId.IsErased)
				return true;
			// An open-close transaction reads the master without starting a regular transaction on
			// its database.
			using (var tr = MasterId.Database.TransactionManager.StartOpenCloseTransaction())
			{
				return tr.GetObject(MasterId, OpenMode.ForRead).WorldDraw(wd);
			}
		}
	}
}
