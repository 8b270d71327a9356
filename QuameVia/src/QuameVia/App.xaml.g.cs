// The C# form of App.xaml (nothing compiles XAML here): the colours of Resources/Styles/Colors.xaml, shipped
// inside the app as an embedded resource, then the compiled Styles dictionary, whose styles look the colours
// up through Application.Current, so the colours come first.
using Microsoft.Maui.Controls.Xaml;

namespace QuameVia;

public partial class App
{
    private const string ColorsResource = "Resources/Styles/Colors.xaml";

    private void InitializeComponent()
    {
        using var stream = typeof(App).Assembly.GetManifestResourceStream(ColorsResource)
            ?? throw new XamlParseException($"{ColorsResource} is not shipped with the app.");
        using var reader = new StreamReader(stream);
        Resources.MergedDictionaries.Add(new ResourceDictionary().LoadFromXaml(reader.ReadToEnd()));
        Resources.MergedDictionaries.Add(new __XamlGeneratedCode__.__Type19D1A3C1AD27973B());
    }
}
