/*
 * Maps each style's ContentHash to the first style seen with it, so later styles with the same
 * content are swapped for that first instance.
 */
using System.Collections.Generic;
using Telrarex.Styles;

namespace Telrarex.UI
{
    /// <summary>
    /// Сравнивает стили и заменяет одинаковые чтобы не плодить боллее одного доинсолюта
    /// </summary>
    internal class StylesMerger
    {
        public void Clear()
        {
            m_map.Clear();
        }

        public Style Get(Style style)
        {
            Style result;

            // A null style throws here when ContentHash is read.
            string contentHash = style.ContentHash;

            if (m_map.TryGetValue(contentHash, out result))
            {
                return result;
            }
            else
            {
                m_map.Add(contentHash, style);
                return style;
            }
        }

        private Dictionary<string, Style> m_map = new Dictionary<string, Style>();
    };
}
