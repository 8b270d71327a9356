// Stand-in for MAUI Controls' XAML service plumbing (Microsoft.Maui.Controls.Xaml.Internals), which compiled
// XAML hands to markup extensions: the package is not served here.
namespace Microsoft.Maui.Controls.Xaml.Internals;

public class XamlServiceProvider : IServiceProvider
{
    private readonly Dictionary<Type, object> _services = [];

    public void Add(Type type, object service) => _services[type] = service;

    public object? GetService(Type serviceType) => _services.GetValueOrDefault(serviceType);
}

public class ValueTargetProvider(object targetObject, object targetProperty) : IProvideValueTarget
{
    public object TargetObject { get; } = targetObject;
    public object TargetProperty { get; } = targetProperty;
}
