/*
 * Holds the settings of an orthogonal grid plan style and keeps a link from this style to the
 * separate axis style it uses. Both the separate-axis setter and the SetId override report that
 * link to StyleManager.Default.RefTable, so the table sees a change at either end: a new axis
 * style id goes through Update with the old and new values, and a new own Id goes through Add. The
 * remaining properties are unchecked get/set pairs.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    [SibClassName("OrthogonalGridPlan")]
    internal class OrthogonalGridPlanStyle : Style, IOrthogonalGridPlanStyle
    {
        private double cog = 5.0;
        private double dimensionOffset = 20.0;
        private double dimStep = 7.0;
        private double fractureOffset = 5.0;
        private double minAxesStep = 3.0;
        /// <summary>
        /// The default GUID is the same value that PredefinedSeparateAxisStyle declares in its
        /// PredefinedStyle attribute, so a new grid plan style starts out pointing at the
        /// predefined separate axis style.
        /// </summary>
        private System.Guid separateAxisStyleId = new System.Guid("C1A5CAEE-22A2-4470-A6C3-C0FFF5772CDC");
        private string _dimStyleName = "SPDS_units-mm";

        /// <summary>
        /// Cog of the break axis
        /// </summary>
        [SibCategory("Overridable")]
        [SibDisplayName("Cog")]
        public double Cog
        {
            get { return cog; }
            set { cog = value; }
        }

        /// <summary>
        /// Offset of the dimension line from the separate axes
        /// </summary>
        [SibDisplayName("DimensionOffset")]
        [SibCategory("Global")]
        public double DimensionOffset
        {
            get { return dimensionOffset; }
            set { dimensionOffset = value; }
        }

        /// <summary>
        /// Step between the dimension lines
        /// </summary>
        [SibDisplayName("DimensionStep")]
        [SibCategory("Global")]
        public double DimensionStep
        {
            get { return dimStep; }
            set { dimStep = value; }
        }

        /// <summary>
        /// Offset of the fracture from the linking point
        /// </summary>
        [SibDisplayName("FractureOffset")]
        [SibCategory("Overridable")]
        public double FractureOffset
        {
            get { return fractureOffset; }
            set { fractureOffset = value; }
        }

        /// <summary>
        /// Minimal step of the axis
        /// </summary>
        [SibDisplayName("MinAxesStep")]
        [SibCategory("Global")]
        public double MinAxesStep
        {
            get { return minAxesStep; }
            set { minAxesStep = value; }
        }

        /// <summary>
        /// Identifier of the separate axis style
        /// </summary>
        [ReferencedStyle]
        [SibDisplayName("SeparateAxisStyleName")]
        [SibCategory("Global")]
        [System.ComponentModel.TypeConverter(typeof(StyleNameConverter))]
        public System.Guid SeparateAxisStyleId
        {
            get { return separateAxisStyleId; }
            set
            {
                // Assigning the current id does nothing, so RefTable is not touched for a no-op
                // edit.
                if (separateAxisStyleId != value)
                {
                    // Update must run before the field is overwritten, because it is given the old
                    // id as its second argument; swapping the two lines would pass the new id
                    // twice.
                    StyleManager.Default.RefTable.Update(Id, separateAxisStyleId, value);
                    separateAxisStyleId = value;
                }
            }
        }
        
        ///<summary>Dimension STYLE name.</summary>
        [SibDisplayName("DimensionsStyleName")]
        [SibCategory("Overridable")]
        [System.ComponentModel.TypeConverter(typeof(DimStyleNameConverter))]
        public string DimensionsStyleName
        {
            get { return _dimStyleName; }
            set { _dimStyleName = value; }
        }


        protected override void SetId(System.Guid id)
        {
            // Reapplying the current Id returns early, so neither the base call nor RefTable.Add
            // runs again for the same pair.
            if (id == Id)
                return;
            base.SetId(id);
            // Runs after base.SetId so that Id already holds the new value when it is passed to
            // Add together with the current axis style id.
            StyleManager.Default.RefTable.Add(Id, separateAxisStyleId);
        }
    }


    [System.Serializable]
    [PredefinedStyle("D70309AC-0F40-435a-8708-B7C7FF684328")]
    [System.ComponentModel.ReadOnly(true)]
    internal class PredefinedOrthogonalGridPlanStyle : OrthogonalGridPlanStyle {}
}
