// Stand-in for MAUI Controls' XAML support (Microsoft.Maui.Controls.Xaml): the package is not served here and
// nothing compiles XAML. A theme binding keeps its light and dark values; LoadFromXaml reads the
// <Color x:Key="..."> entries of a resource dictionary's XAML, the only XAML the app loads at run time.
using System.Xml.Linq;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml;

public interface IMarkupExtension<out T>
{
    T ProvideValue(IServiceProvider serviceProvider);
}

public interface IProvideValueTarget
{
    object TargetObject { get; }
    object TargetProperty { get; }
}

public sealed class AppThemeBindingExtension : IMarkupExtension<BindingBase>
{
    public object? Light { get; set; }
    public object? Dark { get; set; }

    BindingBase IMarkupExtension<BindingBase>.ProvideValue(IServiceProvider serviceProvider) => new AppThemeBinding(Light, Dark);
}

// Kept as given: the stand-in has no theme to apply it for.
internal sealed class AppThemeBinding(object? light, object? dark) : BindingBase
{
    public object? Light { get; } = light;
    public object? Dark { get; } = dark;
}

public class XamlParseException(string message) : Exception(message);

public static class Extensions
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";

    public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
    {
        var root = XDocument.Parse(xaml).Root!;
        if (view is not ResourceDictionary dictionary || root.Name.LocalName != nameof(ResourceDictionary))
            throw new XamlParseException("The stand-in loads resource dictionaries only.");
        foreach (var entry in root.Elements())
        {
            if (entry.Name.LocalName != nameof(Color) || entry.Attribute(X + "Key")?.Value is not { } key)
                throw new XamlParseException($"The stand-in reads keyed colours only, not <{entry.Name.LocalName}>.");
            dictionary.Add(key, Color.FromArgb(entry.Value.Trim()));
        }
        return view;
    }
}
