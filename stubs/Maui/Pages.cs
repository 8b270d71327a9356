// Stand-in for MAUI Controls' pages, window and application (Microsoft.Maui.Controls): the package is not
// served here. Pages appear and disappear through SendAppearing/SendDisappearing; a tabbed page passes both
// on to its current page and, when the current page changes, the old one disappears and the new one appears.
// A window holds its page and passes its size to it, and raises Resumed and Destroying (its page disappears
// first); an application makes its windows through IApplication, and Quit destroys them and ends the host's
// main loop. Alerts are written to the console.
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls;

public class Page : VisualElement
{
    public string? Title { get; set; }

    internal bool HasAppeared { get; private set; }

    public void SendAppearing()
    {
        if (HasAppeared)
            return;
        HasAppeared = true;
        OnAppearing();
        (this as TabbedPage)?.CurrentPage?.SendAppearing();
    }

    public void SendDisappearing()
    {
        if (!HasAppeared)
            return;
        HasAppeared = false;
        (this as TabbedPage)?.CurrentPage?.SendDisappearing();
        OnDisappearing();
    }

    public Task DisplayAlertAsync(string title, string message, string cancel)
    {
        Console.WriteLine($"Alert: {title}: {message} [{cancel}]");
        return Task.CompletedTask;
    }

    // No one is there to choose: the alert is answered with its cancel button.
    public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        Console.WriteLine($"Alert: {title}: {message} [{accept}] [{cancel}]");
        return Task.FromResult(false);
    }

    protected virtual void OnAppearing()
    {
    }

    protected virtual void OnDisappearing()
    {
    }
}

public class ContentPage : Page
{
    private View? _content;

    public View? Content
    {
        get => _content;
        set => _content = Adopt(_content, value);
    }
}

public class TabbedPage : Page
{
    public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create("BarBackgroundColor");
    public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create("BarTextColor");
    public static readonly BindableProperty SelectedTabColorProperty = BindableProperty.Create("SelectedTabColor");
    public static readonly BindableProperty UnselectedTabColorProperty = BindableProperty.Create("UnselectedTabColor");

    private Page? _currentPage;

    public TabbedPage() => Children = new ElementCollection<Page>(this);

    public IList<Page> Children { get; }

    public Page? CurrentPage
    {
        get => _currentPage is not null && Children.Contains(_currentPage) ? _currentPage : Children.FirstOrDefault();
        set
        {
            var previous = CurrentPage;
            if (ReferenceEquals(previous, value))
                return;
            _currentPage = value;
            if (!HasAppeared)
                return;
            previous?.SendDisappearing();
            value?.SendAppearing();
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        foreach (var page in Children)
            page.SizeAllocated(width, height);
    }
}

public class Window : Element, IWindow
{
    private Page? _page;
    private double _width = -1;
    private double _height = -1;

    public Window()
    {
    }

    public Window(Page page) => Page = page;

    public Page? Page
    {
        get => _page;
        set
        {
            _page = Adopt(_page, value);
            AllocatePage();
        }
    }

    public string? Title { get; set; }
    public double MinimumWidth { get; set; } = -1;
    public double MinimumHeight { get; set; } = -1;

    public double Width
    {
        get => _width;
        set
        {
            _width = value;
            AllocatePage();
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            _height = value;
            AllocatePage();
        }
    }

    public event EventHandler? Resumed;
    public event EventHandler? Destroying;

    void IWindow.Resumed() => Resumed?.Invoke(this, EventArgs.Empty);

    void IWindow.Destroying()
    {
        Page?.SendDisappearing();
        Destroying?.Invoke(this, EventArgs.Empty);
    }

    // The platform gives the window the size asked for, and its page fills it.
    private void AllocatePage()
    {
        if (_width > 0 && _height > 0)
            _page?.SizeAllocated(_width, _height);
    }
}

public class Application : Element, IApplication
{
    private readonly List<Window> _windows = [];

    public Application() => Current = this;

    public static Application? Current { get; set; }

    public ResourceDictionary Resources { get; set; } = new();

    protected virtual Window CreateWindow(IActivationState? activationState) =>
        throw new NotImplementedException("The application must override CreateWindow.");

    IWindow IApplication.CreateWindow(IActivationState? activationState)
    {
        var window = CreateWindow(activationState);
        window.Parent = this;
        _windows.Add(window);
        return window;
    }

    public void Quit()
    {
        foreach (IWindow window in _windows.ToArray())
            window.Destroying();
        _windows.Clear();
        MainLoop.Stop();
    }
}
