using Telrarex.UI;
using System.ComponentModel;

namespace Telrarex.Entities
{
    /// <summary>
    /// Тип сварного соединения с вариантами
    /// Виды штриховки в сварном соединении (сплошной или набор серий) и
    /// направления "видимой штриховки в сварном соединении" (сварка на заводе или на монтаже)
    /// </summary>
    [TypeConverter(typeof(SibEnum2Converter))]
    public enum WeldJointType
    {
        /// <summary>
        /// Values follow a bit pattern: Butt adds 8, Mounting 4, Discrete 2, Invisible 1. For
        /// example, ButtMountingDiscreteVisible = 8 + 4 + 2 = 14.
        /// </summary>
        AngularFactorySolidVisible = 0,
        AngularFactorySolidInvisible = 1,
        AngularFactoryDiscreteVisible = 2,
        AngularFactoryDiscreteInvisible = 3,
        AngularMountingSolidVisible = 4,
        AngularMountingSolidInvisible = 5,
        AngularMountingDiscreteVisible = 6,
        AngularMountingDiscreteInvisible = 7,
        ButtFactorySolidVisible = 8,
        ButtFactorySolidInvisible = 9,
        ButtFactoryDiscreteVisible = 10,
        ButtFactoryDiscreteInvisible = 11,
        ButtMountingSolidVisible = 12,
        ButtMountingSolidInvisible = 13,
        ButtMountingDiscreteVisible = 14,
        ButtMountingDiscreteInvisible = 15
    }
}
