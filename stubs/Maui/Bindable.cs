// Stand-in for MAUI Controls' bindable objects, elements, bindings, styles, triggers and resource dictionaries
// (Microsoft.Maui.Controls): the package is not served here. Property values are kept; a Binding reads the
// named property of the BindingContext and follows its PropertyChanged (two-way properties such as Entry.Text
// write back); a BindingContext reaches the child elements that have none of their own. Styles, setters and
// triggers are kept as given and not applied.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Controls;

public sealed class BindableProperty
{
    private BindableProperty(string propertyName, object? defaultValue, bool isTwoWay)
    {
        PropertyName = propertyName;
        DefaultValue = defaultValue;
        IsTwoWay = isTwoWay;
    }

    public string PropertyName { get; }
    public object? DefaultValue { get; }
    internal bool IsTwoWay { get; }

    /// <summary>
    /// Internal and untyped here: MAUI's public Create also takes the return and declaring types, a
    /// default binding mode and callbacks. In this stub a two-way flag stands in for the mode, and
    /// no value is checked against a type.
    /// </summary>
    internal static BindableProperty Create(string propertyName, object? defaultValue = null, bool isTwoWay = false) =>
        new(propertyName, defaultValue, isTwoWay);
}

public abstract class BindableObject
{
    private readonly Dictionary<BindableProperty, object?> _values = [];
    private readonly Dictionary<BindableProperty, Binding> _bindings = [];
    private object? _bindingContext;
    private bool _hasOwnBindingContext;
    private bool _applyingBinding;

    public IDispatcher Dispatcher => MainLoopDispatcher.Instance;

    public object? BindingContext
    {
        get => _bindingContext;
        set
        {
            _hasOwnBindingContext = value is not null;
            ChangeBindingContext(value);
        }
    }

    public object? GetValue(BindableProperty property) =>
        _values.TryGetValue(property, out var value) ? value : property.DefaultValue;

    public void SetValue(BindableProperty property, object? value)
    {
        if (Equals(GetValue(property), value))
            return;
        _values[property] = value;
        if (!_applyingBinding && property.IsTwoWay && _bindingContext is not null && _bindings.TryGetValue(property, out var binding))
            binding.Write(_bindingContext, value);
    }

    public void SetBinding(BindableProperty property, BindingBase binding)
    {
        // Any other BindingBase throws here, while MAUI's SetBinding also accepts MultiBinding and
        // compiled bindings.
        if (binding is not Binding pathBinding)
            throw new NotSupportedException("The stand-in binds through Binding only.");
        _bindings[property] = pathBinding;
        Apply(property, pathBinding);
    }

    public void SetBinding(BindableProperty property, string path) => SetBinding(property, new Binding(path));

    protected virtual void OnBindingContextChanged()
    {
    }

    private protected T Get<T>(BindableProperty property) => GetValue(property) is T value ? value : default!;

    internal void SetInheritedBindingContext(object? context)
    {
        if (!_hasOwnBindingContext)
            ChangeBindingContext(context);
    }

    private void ChangeBindingContext(object? context)
    {
        if (ReferenceEquals(_bindingContext, context))
            return;
        if (_bindingContext is INotifyPropertyChanged previous)
            previous.PropertyChanged -= OnSourcePropertyChanged;
        _bindingContext = context;
        if (context is INotifyPropertyChanged source)
            source.PropertyChanged += OnSourcePropertyChanged;
        foreach (var (property, binding) in _bindings.ToArray())
            Apply(property, binding);
        OnBindingContextChanged();
    }

    private void OnSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        foreach (var (property, binding) in _bindings.ToArray())
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == binding.Path)
                Apply(property, binding);
        }
    }

    private void Apply(BindableProperty property, Binding binding)
    {
        if (_bindingContext is null || !binding.TryRead(_bindingContext, out var value))
            return;
        _applyingBinding = true;
        try
        {
            SetValue(property, value);
        }
        finally
        {
            _applyingBinding = false;
        }
    }
}

public abstract class Element : BindableObject
{
    private readonly List<Element> _logicalChildren = [];
    private Element? _parent;

    public Element? Parent
    {
        get => _parent;
        set
        {
            if (ReferenceEquals(_parent, value))
                return;
            _parent?._logicalChildren.Remove(this);
            _parent = value;
            value?._logicalChildren.Add(this);
            SetInheritedBindingContext(value?.BindingContext);
        }
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        foreach (var child in _logicalChildren.ToArray())
            child.SetInheritedBindingContext(BindingContext);
    }

    // Puts an element into a single slot (content, page): the new one gets this parent, the old one loses it.
    private protected T? Adopt<T>(T? previous, T? next) where T : Element
    {
        if (previous is not null)
            previous.Parent = null;
        if (next is not null)
            next.Parent = this;
        return next;
    }
}

internal sealed class ElementCollection<T>(Element owner) : Collection<T> where T : Element
{
    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        item.Parent = owner;
    }

    protected override void SetItem(int index, T item)
    {
        this[index].Parent = null;
        base.SetItem(index, item);
        item.Parent = owner;
    }

    protected override void RemoveItem(int index)
    {
        this[index].Parent = null;
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
            item.Parent = null;
        base.ClearItems();
    }
}

public abstract class BindingBase;

/// <summary>
/// A path here names one public property of the context, and an empty path or "." gives the context
/// itself. Dotted or indexed paths find no property, so the binding is never applied. There is also
/// no Mode, Converter, Source or StringFormat, all of which MAUI's Binding has.
/// </summary>
public sealed class Binding(string path) : BindingBase
{
    public string Path { get; } = path;

    internal bool TryRead(object source, out object? value)
    {
        if (Path is "" or ".")
        {
            value = source;
            return true;
        }
        var property = source.GetType().GetProperty(Path);
        value = property?.GetValue(source);
        return property is not null;
    }

    internal void Write(object source, object? value) =>
        source.GetType().GetProperty(Path)?.GetSetMethod()?.Invoke(source, [value]);
}

public sealed class Style(Type targetType)
{
    public Type TargetType { get; } = targetType;
    public Style? BasedOn { get; set; }
    public IList<Setter> Setters { get; } = new List<Setter>();
}

public sealed class Setter
{
    public BindableProperty? Property { get; set; }
    public object? Value { get; set; }
}

public abstract class TriggerBase;

public sealed class DataTrigger(Type targetType) : TriggerBase
{
    public Type TargetType { get; } = targetType;
    public BindingBase? Binding { get; set; }
    public object? Value { get; set; }
    public IList<Setter> Setters { get; } = new List<Setter>();
}

public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
{
    private readonly Dictionary<string, object> _values = [];

    public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

    /// <summary>
    /// Read only here, while MAUI's indexer can also set a value.
    /// </summary>
    public object this[string key] =>
        TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");

    public void Add(string key, object value) => _values.Add(key, value);

    // An implicit style, keyed by its target type as MAUI keys it.
    public void Add(Style implicitStyle) => _values.Add(implicitStyle.TargetType.FullName!, implicitStyle);

    // Own entries first, then the merged dictionaries, the last merged first.
    public bool TryGetValue(string key, [MaybeNullWhen(false)] out object value)
    {
        if (_values.TryGetValue(key, out value))
            return true;
        foreach (var merged in MergedDictionaries.Reverse())
        {
            if (merged.TryGetValue(key, out value))
                return true;
        }
        return false;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
