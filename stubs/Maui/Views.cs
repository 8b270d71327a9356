// Stand-in for MAUI Controls' views and layouts (Microsoft.Maui.Controls): the package is not served here.
// They keep their property values, children and content; nothing is rendered or measured (Width and Height
// stay -1 until a window gives its page a size). Button.SendClicked raises Clicked; a DataTemplate makes its
// content on CreateContent; images stay file names.
using System.Collections;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

public class VisualElement : Element
{
    public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), true);
    public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), true);
    public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor));
    public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), -1d);
    public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), -1d);
    public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create("MinimumHeightRequest", -1d);
    public static readonly BindableProperty MaximumWidthRequestProperty = BindableProperty.Create(nameof(MaximumWidthRequest), double.PositiveInfinity);

    public bool IsVisible { get => Get<bool>(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
    public bool IsEnabled { get => Get<bool>(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
    public Color? BackgroundColor { get => Get<Color?>(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public double WidthRequest { get => Get<double>(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
    public double HeightRequest { get => Get<double>(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
    public double MaximumWidthRequest { get => Get<double>(MaximumWidthRequestProperty); set => SetValue(MaximumWidthRequestProperty, value); }
    public double Width { get; private set; } = -1;
    public double Height { get; private set; } = -1;
    public Style? Style { get; set; }
    public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();

    // What layout would do: give the element its size.
    internal void SizeAllocated(double width, double height)
    {
        // Sets Width and Height and calls OnSizeAllocated. There is no SizeChanged event here,
        // which MAUI raises when an element's size changes.
        Width = width;
        Height = height;
        OnSizeAllocated(width, height);
    }

    protected virtual void OnSizeAllocated(double width, double height)
    {
    }
}

public enum LayoutAlignment { Start, Center, End, Fill }

public readonly record struct LayoutOptions(LayoutAlignment Alignment)
{
    public static readonly LayoutOptions Start = new(LayoutAlignment.Start);
    public static readonly LayoutOptions Center = new(LayoutAlignment.Center);
    public static readonly LayoutOptions End = new(LayoutAlignment.End);
    public static readonly LayoutOptions Fill = new(LayoutAlignment.Fill);
}

public class View : VisualElement
{
    public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), LayoutOptions.Fill);

    public LayoutOptions HorizontalOptions { get => Get<LayoutOptions>(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
    /// <summary>
    /// VerticalOptions and Margin are plain properties here, though MAUI backs both with bindable
    /// properties, so in this stub neither can be bound or set through SetValue.
    /// </summary>
    public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
    public Thickness Margin { get; set; }
}

public abstract class Layout : View
{
    protected Layout() => Children = new ElementCollection<View>(this);

    public IList<View> Children { get; }
    public Thickness Padding { get; set; }
}

public abstract class StackBase : Layout
{
    public double Spacing { get; set; }
}

public class VerticalStackLayout : StackBase;

public class HorizontalStackLayout : StackBase;

public class Grid : Layout
{
    public static readonly BindableProperty RowProperty = BindableProperty.Create("Row", 0);
    public static readonly BindableProperty ColumnProperty = BindableProperty.Create("Column", 0);
    public static readonly BindableProperty RowSpanProperty = BindableProperty.Create("RowSpan", 1);

    public IList<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
    public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }

    public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);

    public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);

    public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
}

public sealed class ColumnDefinition(GridLength width)
{
    public GridLength Width { get; set; } = width;
}

public sealed class RowDefinition(GridLength height)
{
    public GridLength Height { get; set; } = height;
}

public class ScrollView : View
{
    private View? _content;

    public View? Content { get => _content; set => _content = Adopt(_content, value); }
}

public class Border : View
{
    public static readonly BindableProperty StrokeProperty = BindableProperty.Create("Stroke");
    public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create("StrokeThickness", 1d);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), new Thickness());
    public static readonly BindableProperty StrokeShapeProperty = BindableProperty.Create(nameof(StrokeShape));

    private View? _content;

    public View? Content { get => _content; set => _content = Adopt(_content, value); }
    public Thickness Padding { get => Get<Thickness>(PaddingProperty); set => SetValue(PaddingProperty, value); }
    public Shape? StrokeShape { get => Get<Shape?>(StrokeShapeProperty); set => SetValue(StrokeShapeProperty, value); }
}

public class Label : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor));
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily));
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), 14d);
    public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), LineBreakMode.WordWrap);
    public static readonly BindableProperty CharacterSpacingProperty = BindableProperty.Create(nameof(CharacterSpacing), 0d);

    public string? Text { get => Get<string?>(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => Get<Color?>(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public string? FontFamily { get => Get<string?>(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => Get<double>(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public LineBreakMode LineBreakMode { get => Get<LineBreakMode>(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
    public double CharacterSpacing { get => Get<double>(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    public TextAlignment HorizontalTextAlignment { get; set; }
}

public class Button : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor));
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create("FontFamily");
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create("FontSize", 14d);
    public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create("CornerRadius", -1);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create("Padding", new Thickness());
    public static readonly BindableProperty BorderColorProperty = BindableProperty.Create("BorderColor");
    public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create("BorderWidth", -1d);

    public string? Text { get => Get<string?>(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => Get<Color?>(TextColorProperty); set => SetValue(TextColorProperty, value); }

    public event EventHandler? Clicked;

    /// <summary>
    /// Raises Clicked alone: this Button has no Command, which MAUI's SendClicked would also
    /// execute.
    /// </summary>
    public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
}

public class Image : View
{
    public ImageSource? Source { get; set; }
    public Aspect Aspect { get; set; }
}

public abstract class ImageSource
{
    public static ImageSource FromFile(string file) => new FileImageSource { File = file };
}

public sealed class FileImageSource : ImageSource
{
    public string? File { get; set; }
}

public class Entry : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), isTwoWay: true);
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create("TextColor");
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create("FontFamily");
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create("FontSize", 14d);
    public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create("PlaceholderColor");
    public static readonly BindableProperty ClearButtonVisibilityProperty = BindableProperty.Create("ClearButtonVisibility", ClearButtonVisibility.Never);

    public string? Text { get => Get<string?>(TextProperty); set => SetValue(TextProperty, value); }
}

public class Picker : View
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource));
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), isTwoWay: true);
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create("TextColor");
    public static readonly BindableProperty TitleColorProperty = BindableProperty.Create("TitleColor");
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create("FontFamily");
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create("FontSize", 14d);

    public IList? ItemsSource { get => Get<IList?>(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    /// <summary>
    /// Any object is kept, even one missing from ItemsSource. MAUI's Picker also moves
    /// SelectedIndex to the item's position there, and this stub has no such property.
    /// </summary>
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public BindingBase? ItemDisplayBinding { get; set; }
}

public class ActivityIndicator : View
{
    public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), false);
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color));

    public bool IsRunning { get => Get<bool>(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
    public Color? Color { get => Get<Color?>(ColorProperty); set => SetValue(ColorProperty, value); }
}

public class ProgressBar : View
{
    public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), 0d);
    public static readonly BindableProperty ProgressColorProperty = BindableProperty.Create("ProgressColor");

    /// <summary>
    /// Kept as set, whereas MAUI clamps Progress to the range 0 to 1. A value of 1.5 reads back as
    /// 1.5 here but as 1 in MAUI.
    /// </summary>
    public double Progress { get => Get<double>(ProgressProperty); set => SetValue(ProgressProperty, value); }
}

public enum SelectionMode { None, Single, Multiple }

public abstract class ItemsView : View
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource));

    public IEnumerable? ItemsSource { get => Get<IEnumerable?>(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public DataTemplate? ItemTemplate { get; set; }
    public object? EmptyView { get; set; }
}

public class CollectionView : ItemsView
{
    public SelectionMode SelectionMode { get; set; }
}

public class DataTemplate(Func<object> loadTemplate)
{
    public object CreateContent() => loadTemplate();
}

public static class SemanticProperties
{
    public static readonly BindableProperty DescriptionProperty = BindableProperty.Create("Description");

    public static void SetDescription(BindableObject bindable, string? value) => bindable.SetValue(DescriptionProperty, value);
}

public abstract class Brush;

public class SolidColorBrush(Color color) : Brush
{
    /// <summary>
    /// Fixed at construction here, whereas MAUI's Color is a settable bindable property and its
    /// SolidColorBrush also has a parameterless constructor.
    /// </summary>
    public Color Color { get; } = color;
}
