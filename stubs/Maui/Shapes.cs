// Stand-in for MAUI Controls' shapes (Microsoft.Maui.Controls.Shapes): the package is not served here.
// Shapes keep their values; nothing is drawn.
namespace Microsoft.Maui.Controls.Shapes;

public abstract class Shape : View
{
    /// <summary>
    /// Only Fill's key is declared here; MAUI's Shape also has Stroke, StrokeThickness and a Fill
    /// property.
    /// </summary>
    public static readonly BindableProperty FillProperty = BindableProperty.Create("Fill");
}

public sealed class Ellipse : Shape;

public sealed class RoundRectangle : Shape
{
    public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), new CornerRadius());

    public CornerRadius CornerRadius { get => Get<CornerRadius>(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
}
