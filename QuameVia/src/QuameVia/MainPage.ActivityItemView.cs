/*
 * Builds, in code, one row of the Overview page's activity list as a three-column grid: time and
 * date on the left, operation and detail in the middle, state labels on the right. Every label
 * gets its text or visibility from a binding path on the row's BindingContext. Its style or colour
 * comes from the application resources, through the FindResource and SetResource helpers of the
 * same partial class.
 */
using QuameVia.Models;

namespace QuameVia;

public partial class MainPage
{
    // One row of the activity list (its DataTemplate), bound to a BridgeActivityItem: when it happened, what it
    // was, its detail, and whether it completed, failed or was only received.
    private static View CreateActivityItemView()
    {
        var when = new VerticalStackLayout
        {
            Children =
            {
                BoundLabel(nameof(BridgeActivityItem.DisplayTime), "ServiceStateStyle"),
                BoundLabel(nameof(BridgeActivityItem.DisplayDate), "CaptionStyle"),
            },
        };

        var what = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                BoundLabel(nameof(BridgeActivityItem.Operation), "ServiceStateStyle"),
                BoundLabel(nameof(BridgeActivityItem.DisplayDetail), "BodySecondaryStyle"),
            },
        };
        // Column 1 is the Star column, so the detail takes whatever width the two Auto columns
        // leave.
        Grid.SetColumn(what, 1);

        // All three state labels stay in the tree, and each one's IsVisible follows its own flag,
        // so which labels show depends only on which flags the item sets.
        var state = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                StateLabel("Completed", nameof(BridgeActivityItem.IsCompleted), "Success"),
                StateLabel("Failed", nameof(BridgeActivityItem.IsFailed), "Danger"),
                StateLabel("Received", nameof(BridgeActivityItem.IsReceived), "TextMutedLight"),
            },
        };
        Grid.SetColumn(state, 2);

        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 14,
            Padding = new Thickness(0, 8),
            Children = { when, what, state },
        };
    }

    private static Label BoundLabel(string path, string styleKey)
    {
        var label = new Label { Style = (Style)FindResource(styleKey) };
        // The path resolves against the row's BindingContext, which is the list item this template
        // is rendering.
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    private static Label StateLabel(string text, string path, string colorKey)
    {
        var label = new Label { Text = text, FontSize = 12 };
        // The colour is read once, when the row is built, and FindResource throws if the key is
        // absent.
        SetResource(label, Label.TextColorProperty, colorKey);
        label.SetBinding(VisualElement.IsVisibleProperty, path);
        return label;
    }
}
