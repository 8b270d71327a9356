// Stand-ins that only give two MAUI namespaces a type, so that the app's imports of them resolve: the app
// imports Microsoft.Maui.Devices (BridgeProductInfo) and Microsoft.Maui.Layouts (EnrollerPage) but calls
// nothing in them. Each holds one empty type named after a real one there.
namespace Microsoft.Maui.Devices
{
    public static class DeviceInfo;
}

namespace Microsoft.Maui.Layouts
{
    public interface ILayoutManager;
}
