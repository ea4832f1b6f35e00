using System;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using System.Runtime.InteropServices;

namespace Telrarex.Helpers
{
    public class BackgroundHelper
    {
        /// <summary>
        /// Returns the current model or layout background color. It falls back to white when
        /// plotting, when wd is null, or when the native call fails.
        /// </summary>
        public static EntityColor GetBgColor(CommonDraw wd)
        {
            var defaultColor = new EntityColor(255, 255, 255);

            if (wd == null || wd.Context.IsPlotGeneration) return defaultColor;

            AcColorSettings CS;
            // The native call fills the whole struct, so a false return means none of it can be
            // read.
            if (!acedGetCurrentColors(out CS)) return defaultColor;

            var tilemode_model = true;
            // With no database the model background is used.
            if (wd.Context.Database != null)
            {
                tilemode_model = wd.Context.Database.TileMode;
                // The unboxing cast only works if the system variable is returned as a boxed
                // short.
                var maximised = (short)Application.GetSystemVariable("VPMAXIMIZEDSTATE");
                // A maximized viewport shows model space, so the model background applies even on
                // a layout.
                if (maximised == 1) tilemode_model = true;
            }

            UInt32 bgcolor = (tilemode_model) ? CS.dwGfxModelBkColor : CS.dwGfxLayoutBkColor;
            // The low byte is red, the next is green, the third is blue; the top byte is ignored.
            // For example, 0x00204080 gives red 0x80, green 0x40 and blue 0x20.
            return new EntityColor(
                (byte)(bgcolor & 0x000000FF),
                (byte)((bgcolor & 0x0000ff00) >> 8),
                (byte)((bgcolor & 0x00ff0000) >> 16)
            );
        }

        /// <summary>
        /// The native function writes the whole struct through the out pointer. The fields, their
        /// order and their sizes must match the native layout exactly, even though only the first
        /// two are read. Removing or reordering any field would shift the offsets or shrink the
        /// buffer the native code writes into.
        /// </summary>
        private struct AcColorSettings
        {
            public UInt32 dwGfxModelBkColor;//current model space background color 
            public UInt32 dwGfxLayoutBkColor;//current layout background color 
            UInt32 dwParallelBkColor;//current parallel projection background color 
            UInt32 dwBEditBkColor;//current block editor background color 
            UInt32 dwCmdLineBkColor;//command line background color [2D model space] 
            UInt32 dwPlotPrevBkColor;//plot preview background color 
            UInt32 dwSkyGradientZenithColor;//sky gradient zenith color 
            UInt32 dwSkyGradientHorizonColor;//sky gradient horizon color 
            UInt32 dwGroundGradientOriginColor;//ground gradient origin color 
            UInt32 dwGroundGradientHorizonColor;//ground gradient horizon color 
            UInt32 dwEarthGradientAzimuthColor;//earth gradient azimuth color 
            UInt32 dwEarthGradientHorizonColor;//earth gradient horizon color 
            UInt32 dwModelCrossHairColor;//crosshair color [2D geometry] 
            UInt32 dwLayoutCrossHairColor;
            UInt32 dwParallelCrossHairColor;//crosshair color [parallel projection (UCS)] 
            UInt32 dwPerspectiveCrossHairColor;//crosshair color [perspective projection (WCS)] 
            UInt32 dwBEditCrossHairColor;
            UInt32 dwParallelGridMajorLines;//major lines (perpendicular to x-axis) 
            UInt32 dwPerspectiveGridMajorLines;//major lines (perpendicular to x-axis) 
            UInt32 dwParallelGridMinorLines;//minor lines (perpendicular to x-axis) 
            UInt32 dwPerspectiveGridMinorLines;//minor lines (perpendicular to x-axis) 
            UInt32 dwParallelGridAxisLines;//xy-axis lines 
            UInt32 dwPerspectiveGridAxisLines;//xy-axis lines 
            UInt32 dwTextForeColor;//command line, text window, and tables text color 
            UInt32 dwTextBkColor;//command line, text window, and tables background color 
            UInt32 dwCmdLineForeColor;//command line text color [2D model space] 
            UInt32 dwAutoTrackingVecColor;//auto-tracking color [2D geometry] 
            UInt32 dwLayoutATrackVecColor;
            UInt32 dwParallelATrackVecColor;//auto-tracking color [parallel projection (UCS)] 
            UInt32 dwPerspectiveATrackVecColor;//auto-tracking color [perspective projection (WCS)] 
            UInt32 dwBEditATrackVecColor;
            UInt32 dwModelASnapMarkerColor;//snap marker color [2D geometry] 
            UInt32 dwLayoutASnapMarkerColor;
            UInt32 dwParallelASnapMarkerColor;//snap marker color[parallel projection (UCS)] 
            UInt32 dwPerspectiveASnapMarkerColor;//snap marker color [perspective projection (WCS)] 
            UInt32 dwBEditASnapMarkerColor;
            UInt32 dwModelDftingTooltipColor;//tooltip dimension color [2D geometry]] 
            UInt32 dwLayoutDftingTooltipColor;
            UInt32 dwParallelDftingTooltipColor;//tooltip dimension color [parallel projection (UCS)] 
            UInt32 dwPerspectiveDftingTooltipColor;//tooltip dimension color [perspective projection (WCS)] 
            UInt32 dwBEditDftingTooltipColor;
            UInt32 dwModelDftingTooltipBkColor;//tooltip background color [2D geometry] 
            UInt32 dwLayoutDftingTooltipBkColor;
            UInt32 dwParallelDftingTooltipBkColor;//tooltip background color [parallel projection (UCS)] 
            UInt32 dwPerspectiveDftingTooltipBkColor;//tooltip background color [perspective projection (WCS)] 
            UInt32 dwBEditDftingTooltipBkColor;
            UInt32 dwModelLightGlyphs;//light glyph color [2D geometry] 
            UInt32 dwLayoutLightGlyphs;
            UInt32 dwParallelLightGlyphs;//light glyph color [parallel projection (UCS)] 
            UInt32 dwPerspectiveLightGlyphs;//light glyph color [perspective projection (WCS)] 
            UInt32 dwBEditLightGlyphs;
            UInt32 dwModelLightHotspot;//Hotspot color of spotlight or directional light [2D geometry] 
            UInt32 dwLayoutLightHotspot;
            UInt32 dwParallelLightHotspot;//Hotspot color of spotlight or directional light [parallel projection (UCS)] 
            UInt32 dwPerspectiveLightHotspot;//Hotspot color of spotlight or directional light [perspective projection (WCS)] 
            UInt32 dwBEditLightHotspot;
            UInt32 dwModelLightFalloff;//Falloff color of spotlight or directional light [2D geometry] 
            UInt32 dwLayoutLightFalloff;
            UInt32 dwParallelLightFalloff;//Falloff color of spotlight or directional light [parallel projection (UCS)] 
            UInt32 dwPerspectiveLightFalloff;//Falloff color of spotlight or directional light [perspective projection (WCS)] 
            UInt32 dwBEditLightFalloff;
            UInt32 dwModelLightStartLimit;//Start limit indicator color applied to point lights and distant lights [2D geometry] 
            UInt32 dwLayoutLightStartLimit;
            UInt32 dwParallelLightStartLimit;//Start limit indicator color applied to point lights and distant lights [parallel projection (UCS)] 
            UInt32 dwPerspectiveLightStartLimit;//Start limit indicator color applied to point lights and distant lights [perspective projection (WCS)] 
            UInt32 dwBEditLightStartLimit;
            UInt32 dwModelLightEndLimit;//End limit indicator color applied to point lights and distant lights [2D geometry] 
            UInt32 dwLayoutLightEndLimit;
            UInt32 dwParallelLightEndLimit;//End limit indicator color applied to point lights and distant lights [parallel projection (UCS)] 
            UInt32 dwPerspectiveLightEndLimit;//End limit indicator color applied to point lights and distant lights [perspective projection (WCS)] 
            UInt32 dwBEditLightEndLimit;
            UInt32 dwModelCameraGlyphs;//camera glyph color [2D geometry] 
            UInt32 dwLayoutCameraGlyphs;
            UInt32 dwParallelCameraGlyphs;//camera glyph color [parallel projection (UCS)] 
            UInt32 dwPerspectiveCameraGlyphs;//camera glyph color [perspective projection (WCS)] 
            UInt32 dwModelCameraFrustrum;//camera frustum glyph color [2D geometry] 
            UInt32 dwLayoutCameraFrustrum;
            UInt32 dwParallelCameraFrustrum;//camera frustum glyph color [parallel projection (UCS)] 
            UInt32 dwPerspectiveCameraFrustrum;//camera frustum glyph color [perspective projection (WCS)] 
            UInt32 dwModelCameraClipping;//camera clipping plane glyph color [2D geometry] 
            UInt32 dwLayoutCameraClipping;
            UInt32 dwParallelCameraClipping;//camera clipping plane glyph color [parallel projection (UCS)] 
            UInt32 dwPerspectiveCameraClipping;//camera clipping plane glyph color [perspective projection (WCS)] 
            /// <summary>
            /// These toggles are 4-byte ints, the same size as the color fields above them, so the
            /// layout stays packed without gaps.
            /// </summary>
            int nModelCrosshairUseTintXYZ;//TrueFalse value of crosshair 'color link' toggle [2D geometry, on/off]] 
            int nLayoutCrosshairUseTintXYZ;
            int nParallelCrosshairUseTintXYZ;//TrueFalse value of crosshair 'color link' toggle [parallel projection (UCS), on/off] 
            int nPerspectiveCrosshairUseTintXYZ;//TrueFalse value of crosshair 'color link' toggle [perspective projection (WCS), on/off] 
            int nBEditCrossHairUseTintXYZ;
            int nModelATrackVecUseTintXYZ;//TrueFalse value of auto-tracking 'color link' toggle [2D geometry, on/off] 
            int nLayoutATrackVecUseTintXYZ;
            int nParallelATrackVecUseTintXYZ;//TrueFalse value of auto-tracking 'color link' toggle [parallel projection (UCS), on/off] 
            int nPerspectiveATrackVecUseTintXYZ;//TrueFalse value of auto-tracking 'color link' toggle [perspective projection (WCS), on/off] 
            int nBEditATrackVecUseTintXYZ;
            int nModelDftingTooltipBkUseTintXYZ;//TrueFalse value of tooltip background 'color link' toggle [2D geometry, on/off] 
            int nLayoutDftingTooltipBkUseTintXYZ;
            int nParallelDftingTooltipBkUseTintXYZ;//TrueFalse value of tooltip background 'color link' toggle [parallel projection (UCS), on/off] 
            int nPerspectiveDftingTooltipBkUseTintXYZ;//TrueFalse value of tooltip background 'color link' toggle [perspective projection (WCS), on/off] 
            int nBEditDftingTooltipBkUseTintXYZ;
            int nParallelGridMajorLineTintXYZ;//TrueFalse value of major grid lines [parallel projection (UCS), on/off] 
            int nPerspectiveGridMajorLineTintXYZ;//TrueFalse value of major grid lines [perspective projection (WCS), on/off] 
            int nParallelGridMinorLineTintXYZ;//TrueFalse value of minor grid lines [parallel projection (UCS), on/off] 
            int nPerspectiveGridMinorLineTintXYZ;//TrueFalse value of minor grid lines [perspective projection (WCS), on/off] 
            int nParallelGridAxisLineTintXYZ;//TrueFalse value of X & Y axis lines [parallel projection (UCS), on/off] 
            int nPerspectiveGridAxisLineTintXYZ;//TrueFalse value of X & Y axis lines [perspective projection (WCS), on/off] 
        }

        /// <summary>
        /// The entry point is a decorated native export name, so it must match the exported symbol
        /// exactly. The bool return is marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("acad.exe", CallingConvention = CallingConvention.StdCall, EntryPoint = "?acedGetCurrentColors@@YAHPEAUAcColorSettings@@@Z")]
        static extern bool acedGetCurrentColors(out AcColorSettings CS);
    }
}
