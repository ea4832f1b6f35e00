using System;
using System.IO;
using System.Reflection;
using Autodesk.Windows;

namespace Telrarex
{
   public partial class TelrarexApp
   {
      /// <summary>
      /// Устанавливает наличие SPDS вкладок RIBBON-а (пути подсказок вкладок).
      /// Подсказки вкладок меню SPDS_EXTENSION называют файлы (справка, расширенные
      /// подсказки, картинки) путями от папки расширения; AutoCAD строит ленту заново,
      /// поэтому после каждой сборки пути делаются полными, если файл там есть.
      /// </summary>
      private static void FixTooltipsPaths()
      {
         RibbonControl ribbon = ComponentManager.Ribbon;
         if (ribbon == null)
            return;
         string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
         foreach (RibbonTab tab in ribbon.Tabs)
         {
            // Only tabs of the SPDS_EXTENSION menu group are changed. Tabs without an Id are
            // skipped, so StartsWith never sees null.
            if (tab.Id == null || !tab.Id.StartsWith("SPDS_EXTENSION."))
               continue;
            foreach (RibbonPanel panel in tab.Panels)
               foreach (RibbonItem item in panel.Source.Items)
               {
                  RibbonToolTip tip = item.ToolTip as RibbonToolTip;
                  if (tip == null)
                     continue;
                  // Only relative help URIs are rewritten. The new Uri stays relative when the
                  // file is not in the extension folder.
                  if (tip.HelpSource != null && !tip.HelpSource.IsAbsoluteUri)
                     tip.HelpSource = new Uri(PluginFile(dir, tip.HelpSource.OriginalString), UriKind.RelativeOrAbsolute);
                  tip.ExpandedContent = PluginFile(dir, tip.ExpandedContent);
                  tip.ExpandedImage = PluginFile(dir, tip.ExpandedImage);
               }
         }
      }

      /// <summary>
      /// Полный путь файла в папке расширения, если он там есть; иначе путь как был.
      /// </summary>
      private static string PluginFile(string dir, string file)
      {
         if (String.IsNullOrEmpty(file) || Path.IsPathRooted(file))
            return file;
         // Example: dir "C:\Ext" and file "Help\a.xaml" give "C:\Ext\Help\a.xaml". A null, empty
         // or rooted path comes back unchanged.
         string full = dir + "\\" + file;
         return File.Exists(full) ? full : file;
      }
   }
}
