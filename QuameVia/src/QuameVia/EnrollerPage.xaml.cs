/*
 * Hosts the enrolment setup screen: the button handlers pass their actions to the shared view
 * model, and the form switches between a one-column and a two-column grid as the page width
 * crosses 820.
 */
using Microsoft.Maui.Layouts;
using QuameVia.ViewModels;
using System;

namespace QuameVia;

public partial class EnrollerPage : ContentPage
{
    private readonly MainPageViewModel _vm;
    private const double NarrowLayoutWidth = 820;
    /// <summary>
    /// Stays null until the first size allocation, so the first call always applies a layout.
    /// </summary>
    private bool? _compactLayout;

    public EnrollerPage(MainPageViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        var compact = width < NarrowLayoutWidth;
        // Later calls rebuild only when the width crosses the threshold.
        if (_compactLayout == compact)
            return;

        _compactLayout = compact;
        SetupLayout.Padding = compact
            ? new Thickness(20, 24)
            : new Thickness(32, 28);

        // Clearing first stops definitions piling up on each switch.
        SetupForm.ColumnDefinitions.Clear();
        SetupForm.RowDefinitions.Clear();
        SetupForm.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        if (!compact)
        {
            SetupForm.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        var rowCount = compact ? 3 : 2;
        for (var i = 0; i < rowCount; i++)
        {
            SetupForm.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        // At width 600, compact gives three auto rows with the device and authorise sections
        // stacked in column 0; wide places the device section in column 1 spanning both rows.
        Grid.SetColumn(DeviceSection, compact ? 0 : 1);
        Grid.SetRow(DeviceSection, compact ? 1 : 0);
        Grid.SetRowSpan(DeviceSection, compact ? 1 : 2);
        Grid.SetRow(AuthoriseSection, compact ? 2 : 1);
    }

    private async void OnEnrollClicked(object? sender, EventArgs e)
    {
        await _vm.EnrollDeviceAsync();
    }

    private void OnToggleAdvancedClicked(object? sender, EventArgs e)
    {
        _vm.ToggleAdvancedSettings();
    }

    private void OnDetectIpClicked(object? sender, EventArgs e)
    {
        _vm.DetectIpAddress();
    }
}
