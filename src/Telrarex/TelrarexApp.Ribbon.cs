namespace Telrarex
{
   public partial class TelrarexApp
   {
      /// <summary>
      /// Устанавливает наличие SPDS вкладок RIBBON-а (пути подсказок вкладок).
      /// Лента принадлежит AutoCAD-у; у расширения своих вкладок в ней нет,
      /// поэтому исправлять здесь нечего.
      /// </summary>
      private static void FixTooltipsPaths()
      {
      }
   }
}
