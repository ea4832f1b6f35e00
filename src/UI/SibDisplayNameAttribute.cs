/*
 * Treats the name passed to the constructor as a resource key, returning the resource string when
 * one exists and the key itself when there is none, so properties show a localized name in the
 * grid.
 */
using System.Text;
using System.ComponentModel;

namespace Telrarex.UI
{
    class SibDisplayNameAttribute : DisplayNameAttribute
    {
        public SibDisplayNameAttribute(string key)
            : base(key)
        {
        }
        public override string DisplayName
        {
            get
            {
                string key = base.DisplayName;
                string localizedName = Telrarex.Properties.Resources.ResourceManager.GetString(key);
                if (localizedName == null)
                {
                    return key;
                }
                return localizedName;
            }
        }
    }
}
