/*
 * A display-name attribute built from one or more tokens, each translated and joined into the name
 * by Translator when the attribute is created.
 */
using System;
using System.ComponentModel;

namespace DrabeRen.Framework.Globalization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        public LocalizedDisplayNameAttribute(params string[] names)
            : base(Translator.Get(names))
        {
        }
    }
}
