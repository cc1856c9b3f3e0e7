/*
 * A singleton that registers the zh locale dictionary with the GUI once and turns tokens into one
 * translated string. Each token is replaced by its translation when the GUI has one and kept as it
 * is otherwise. Because a dictionary is registered, the tokens are joined with no space between
 * them.
 */
using System;

namespace DrabeRen.Framework.Globalization
{
    class LocaleResouces
    {
        public static readonly LocaleResouces Instance = new LocaleResouces();

        private LocaleResouces()
        {
            string file = String.Empty;
            string cult = "zh";

            // The path is never empty, so the branch below always runs and spacing is always
            // turned off.
            file = "editor/resources/locales/" + cult + ".locale";
            if (file != String.Empty)
            {
                Gui.get().addDictionary(file, cult);
                _need_space = false;
            }
        }

        public string Translate(params string[] tokens)
        {
            string res = String.Empty;
            Gui gui = Gui.get();
            foreach (string token in tokens)
            {
                if (_need_space && res != String.Empty)
                    res += " ";
                // Example: tokens "Move" and "Tool" with only "Move" in the dictionary give the
                // translation of Move followed directly by "Tool".
                if (gui.hasTranslation(token) == 1)
                    res += gui.translate(token);
                else
                    res += token; //actually not need to call-back english, it's as ui token.
            }
            return res;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the constructor's false is what
        /// stays in effect.
        /// </summary>
        private bool _need_space = true;
    }
}
