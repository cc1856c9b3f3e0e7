/*
 * A category attribute whose text is passed through Translator when the component model asks for
 * the localized category name.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace DrabeRen.Framework.Globalization
{
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedCategoryAttribute : CategoryAttribute
    {
        /// <summary>
        /// An optional second token; when it is empty, the key is translated on its own.
        /// </summary>
        private string _descriptor = String.Empty;

        public LocalizedCategoryAttribute()
            : base()
        {
        }

        public LocalizedCategoryAttribute(string key)
            : base(key)
        {
        }

        public LocalizedCategoryAttribute(string key, string d)
            : base(key)
        {
            _descriptor = d;
        }

        /// <summary>
        /// With a descriptor, key and descriptor are translated as two tokens and joined according
        /// to the Translate rules.
        /// </summary>
        protected override string GetLocalizedString(string value)
        {
            if (_descriptor != String.Empty)
                return Translator.Get(value, _descriptor);
            else
                return Translator.Get(value);
        }
    }
}
