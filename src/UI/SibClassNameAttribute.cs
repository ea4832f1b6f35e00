using System;
using System.Text;
using System.ComponentModel;

namespace Telrarex.UI
{
    // It's a replacement of standard attribute DisplayName.
    // It should be used as class attribute to specify localized classname
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    class SibClassNameAttribute : System.Attribute
    {
        string m_key;

        public SibClassNameAttribute(string key)
        {
            m_key = key;
        }

        /// <summary>
        /// Looked up on every read, so the current UI culture applies. A key with no resource is
        /// shown as it is.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                string localizedName = Telrarex.Properties.Resources.ResourceManager.GetString(m_key);
                if (localizedName == null)
                {
                    return m_key;
                }
                return localizedName;
            }
        }
    }
}
