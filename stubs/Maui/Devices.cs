// Stand-in for MAUI Essentials' Microsoft.Maui.Devices namespace: the app imports it and calls none of its
// members, so it holds nothing callable.
namespace Microsoft.Maui.Devices;

internal static class DevicesNamespace
{
}
