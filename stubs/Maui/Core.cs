// Stand-in for MAUI Core's value types, enums and the application/window contracts (Microsoft.Maui): the
// MAUI workload is not available here.
namespace Microsoft.Maui;

public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
{
    public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
    public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
}

public readonly record struct CornerRadius(double TopLeft, double TopRight, double BottomLeft, double BottomRight)
{
    public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
}

public enum GridUnitType { Absolute, Star, Auto }

public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
{
    public static readonly GridLength Auto = new(1, GridUnitType.Auto);
    public static readonly GridLength Star = new(1, GridUnitType.Star);
}

/// <summary>
/// Holds only two of MAUI's line break modes: character wrap and the truncation modes are absent.
/// </summary>
public enum LineBreakMode { NoWrap, WordWrap }

public enum TextAlignment { Start, Center, End }

public enum ClearButtonVisibility { Never, WhileEditing }

public enum Aspect { AspectFit, AspectFill, Fill }

public interface IActivationState;

public interface IApplication
{
    IWindow CreateWindow(IActivationState? activationState);
}

// The platform's calls into a window.
public interface IWindow
{
    void Resumed();
    void Destroying();
}
