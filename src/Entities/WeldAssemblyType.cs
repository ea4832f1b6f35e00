/*
 * Lists lap, tee, butt and angular weld assemblies by side count, bevel, bolts or plates.
 */
namespace Telrarex.Entities
{
    public enum WeldAssemblyType
    {
        /// <summary>
        /// Zero, so an unset value reads as Wrong.
        /// </summary>
        Wrong = 0,
        Lap1SideBolts,
        Lap2SideBolts,
        LapBoltPlate,
        Lap1SidePlates,
        Lap2SidePlates,
        Tee1SideBevel,
        Tee2SideBevel,
        Tee1SideNobevel,
        Tee2SideNobevel,
        Butt1SideBevel,
        Butt2SideBevel,
        Butt1SideNobevel,
        Butt2SideNobevel,
        AngularNobevel,
        AngularBevel
    }
}
