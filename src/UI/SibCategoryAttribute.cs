/*
 * Gives property-grid category names from the project's resources by using the category string as
 * a resource key, and falls back to the base class's lookup when the resources have no entry under
 * that key.
 */
using System.Text;
using System.ComponentModel;

namespace Telrarex.UI
{
    class SibCategoryAttribute : CategoryAttribute
    {
        public SibCategoryAttribute(string category)
            : base(category)
        {
        }

        protected override string GetLocalizedString(string value)
        {
            string res = Telrarex.Properties.Resources.ResourceManager.GetString(value);
            if (res == null)
            {
                return base.GetLocalizedString(value);
            }
            return res;
        }
    }
}
