using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;

namespace DrabeRen.Framework.ParameterSpace
{
    /// <summary>
    /// Lets a property grid expand a ParameterCollection in place: the collection describes its
    /// parameters and bound objects itself (ICustomTypeDescriptor). It shows as its caption, and
    /// text typed for it is handed on as the new caption string (see ParameterDescriptor.SetValue).
    /// </summary>
    public class ParameterCollectionConverter : ExpandableObjectConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string ? value : base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>
    /// Replaces the collection editor dialog the grid gives every ICollection: a parameter
    /// collection is edited by expanding it, so it offers no dialog or drop-down.
    /// </summary>
    public class CustomUITypeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.None;
        }
    }
}
