/*
 * A description attribute whose text is the key's translation, worked out in the constructor when
 * the attribute is created.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace DrabeRen.Framework.Globalization
{
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string key)
            : base(Translator.Get(key))
        {
        }
    }
}
