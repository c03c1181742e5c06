/*
 * Lists display strings inside a static constructor through NGettext's Noop, which hands each
 * string back untranslated, so gettext string extraction still picks them up as translatable text.
 */
using CommonLib.HelperCode;
using MapLib;

namespace WelveRix.Helpers
{
    class EnumDescriptionsTranslatorPrimer
    {
        /// <summary>
        /// A static constructor runs at most once, before the class is first used; each Noop result
        /// is discarded, so the calls change no state.
        /// </summary>
        static EnumDescriptionsTranslatorPrimer()
        {
            NGettext.Wpf.Translation.Noop("None");
            NGettext.Wpf.Translation.Noop("Surfaces");
            NGettext.Wpf.Translation.Noop("Markers");
            NGettext.Wpf.Translation.Noop("Points");
            NGettext.Wpf.Translation.Noop("Lines");

            NGettext.Wpf.Translation.Noop("Elevation Only");
            NGettext.Wpf.Translation.Noop("Dual 1S");
            NGettext.Wpf.Translation.Noop("Dual 1HS");
            NGettext.Wpf.Translation.Noop("Dual 21S");
            NGettext.Wpf.Translation.Noop("Dual 421S");
            NGettext.Wpf.Translation.Noop("Geonics EM38-MK2");
            NGettext.Wpf.Translation.Noop("Depth Sounder");
        }
    }
}
