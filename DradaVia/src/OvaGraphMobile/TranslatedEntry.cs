/*
 * A text entry that moves an ancestor view when it gains or loses focus. On focus it slides the
 * ancestor vertically by translateSize over 250 ms, and on unfocus it slides the ancestor back to
 * zero. The ancestor is found by walking up the Parent chain a set number of levels; if the chain
 * ends first, nothing moves.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class TranslatedEntry : Entry
    {
        private int m_translateLevel;
        private int m_translateSize;

        public TranslatedEntry(int translateLevel, int translateSize)
            : base()
        {
            this.m_translateLevel = translateLevel;
            this.m_translateSize = translateSize;

            this.Focused += (sender, e) =>
            {
                var ve = this.FindParentAtLevel(this.m_translateLevel);
                if (ve != null)
                {
                    ve.TranslateTo(0, this.m_translateSize, 250);
                }
            };

            this.Unfocused += (sender, e) =>
            {
                var ve = this.FindParentAtLevel(this.m_translateLevel);
                if (ve != null)
                {
                    ve.TranslateTo(0, 0, 250);
                }
            };
        }

        /// <summary>
        /// Walks m_translateLevel parents up the chain. A level of 0 returns this entry itself, a
        /// negative level returns null, and reaching a parent that is not a VisualElement also
        /// gives null.
        /// </summary>
        private VisualElement FindParentAtLevel(int level)
        {
            int searchLevel = this.m_translateLevel;
            VisualElement element = this;
            while ((searchLevel > 0) && (element != null))
            {
                element = element.Parent as VisualElement;
                searchLevel--;
            }

            if (searchLevel == 0)
                return element;

            return null;
        }

    }
}
