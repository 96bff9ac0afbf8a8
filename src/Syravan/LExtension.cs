using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Syravan;

/// <summary>
/// XAML {syravan:L Key}; named LExtension because a type Syravan.L would hide GalleZo.L.i for code under "using GalleZo;".
/// </summary>
public class LExtension : MarkupExtension
{
    public LExtension()
    {
    }

    public LExtension(string key)
    {
        this.key = key;
    }

    [ConstructorArgument("key")]
    public string key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (serviceProvider?.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target &&
            target.TargetProperty is PropertyInfo property && property.PropertyType == typeof(PropertyPath))
        {
            return new PropertyPath("(0)[" + key + "]", typeof(global::GalleZo.L).GetProperty("i"));
        }

        return global::GalleZo.L.i[key];
    }
}
