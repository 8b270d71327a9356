/*
 * Builds the device-enrollment page in code: InitializeComponent sets the title and wraps the tree
 * from BuildEnrollmentContent in a ScrollView. Each control binds by path name to a
 * MainPageViewModel property, so values resolve against whatever BindingContext the page has when
 * they are evaluated. Most inputs and buttons are enabled through IsNotBusy, and the three buttons
 * route clicks to the page's OnToggleAdvancedClicked, OnDetectIpClicked and OnEnrollClicked
 * handlers. Three sections and the outer containers are kept in fields so other page code can
 * rearrange them after construction.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using QuameVia.Models;
using QuameVia.ViewModels;

namespace QuameVia;

public partial class EnrollerPage : ContentPage
{
    /// <summary>
    /// Set once by BuildEnrollmentContent. The company section stays a local and is reachable only
    /// as a child of SetupForm.
    /// </summary>
    private VerticalStackLayout SetupLayout;
    private Grid SetupForm;
    private VerticalStackLayout DeviceSection;
    private VerticalStackLayout AuthoriseSection;

    /// <summary>
    /// MemberNotNull tells nullable analysis that these four fields are non-null after this
    /// returns, so callers need not treat them as possibly null.
    /// </summary>
    [MemberNotNull(nameof(SetupLayout), nameof(SetupForm), nameof(DeviceSection), nameof(AuthoriseSection))]
    private void InitializeComponent()
    {
        Title = "Device setup";
        Content = new ScrollView { Content = BuildEnrollmentContent() };
    }

    // Enrollment progress card, result messages and the enrollment form, bound to MainPageViewModel.
    [MemberNotNull(nameof(SetupLayout), nameof(SetupForm), nameof(DeviceSection), nameof(AuthoriseSection))]
    private View BuildEnrollmentContent()
    {
        var progressIndicator = new ActivityIndicator();
        // Bindings use nameof, so renaming the view model property through a refactor also updates
        // the path string.
        progressIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(MainPageViewModel.EnrollmentInProgress));

        var progressStepLabel = new Label();
        progressStepLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.EnrollmentProgressStep));

        var progressTitleLabel = new Label();
        progressTitleLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.EnrollmentProgressTitle));

        var progressDetailLabel = new Label();
        progressDetailLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.EnrollmentProgressDetail));

        var progressBar = new ProgressBar();
        progressBar.SetBinding(ProgressBar.ProgressProperty, nameof(MainPageViewModel.EnrollmentProgress));

        var progressCard = new Border
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    progressIndicator,
                    progressStepLabel,
                    progressTitleLabel,
                    progressDetailLabel,
                    progressBar
                }
            }
        };
        // The same EnrollmentInProgress flag drives both the spinner and this card's visibility,
        // so the spinner only runs while the card is shown.
        progressCard.SetBinding(VisualElement.IsVisibleProperty, nameof(MainPageViewModel.EnrollmentInProgress));

        var successLabel = new Label();
        // The success and error labels both show EnrollmentStatus. Which card appears depends only
        // on EnrollmentSucceeded and EnrollmentHasError, and if both are true both cards show the
        // same text.
        successLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.EnrollmentStatus));

        var successCard = new Border { Content = successLabel };
        successCard.SetBinding(VisualElement.IsVisibleProperty, nameof(MainPageViewModel.EnrollmentSucceeded));

        var errorLabel = new Label();
        errorLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.EnrollmentStatus));

        var errorCard = new Border { Content = errorLabel };
        errorCard.SetBinding(VisualElement.IsVisibleProperty, nameof(MainPageViewModel.EnrollmentHasError));

        var companyDomainEntry = new Entry();
        // Entry.Text binds two-way by default, so typing writes straight back to the view model
        // property.
        companyDomainEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentCompanyDomain));
        companyDomainEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        var apiBaseEntry = new Entry();
        apiBaseEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentApiBase));
        apiBaseEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        var networkAdapterPicker = new Picker
        {
            ItemDisplayBinding = new Binding(nameof(NetworkAdapterOption.DisplayName))
        };
        networkAdapterPicker.SetBinding(Picker.ItemsSourceProperty, nameof(MainPageViewModel.AvailableNetworkAdapters));
        // Picker.SelectedItem also binds two-way by default, so choosing an adapter sets
        // EnrollmentSelectedNetworkAdapter.
        networkAdapterPicker.SetBinding(Picker.SelectedItemProperty, nameof(MainPageViewModel.EnrollmentSelectedNetworkAdapter));

        var branchIdEntry = new Entry();
        branchIdEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentBranchId));
        branchIdEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        var terminalNoEntry = new Entry();
        terminalNoEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentTerminalNo));
        terminalNoEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        var ipAddressDisplayLabel = new Label();
        ipAddressDisplayLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.EnrollmentIpAddressDisplay));

        var ipDetectionStatusLabel = new Label();
        ipDetectionStatusLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.IpDetectionStatus));

        var advancedSettingsButton = new Button();
        advancedSettingsButton.SetBinding(Button.TextProperty, nameof(MainPageViewModel.AdvancedSettingsButtonText));
        advancedSettingsButton.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));
        // The button caption comes from AdvancedSettingsButtonText, so the view model can change
        // the label as the section opens and closes.
        advancedSettingsButton.Clicked += OnToggleAdvancedClicked;

        var ipAddressEntry = new Entry();
        ipAddressEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentIpAddress));
        ipAddressEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        // This button and secondaryButton share the caption and the OnDetectIpClicked handler.
        // This one sits in the collapsible advanced section, and the other is always shown in the
        // device section.
        var advancedActionButton = new Button { Text = "Detect IP address" };
        advancedActionButton.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));
        advancedActionButton.Clicked += OnDetectIpClicked;

        var advancedApiBaseEntry = new Entry();
        // Binds the same EnrollmentApiBase as apiBaseEntry, so an edit in either entry appears in
        // the other.
        advancedApiBaseEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentApiBase));
        advancedApiBaseEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        var adminJwtEntry = new Entry();
        adminJwtEntry.SetBinding(Entry.TextProperty, nameof(MainPageViewModel.EnrollmentAdminJwt));
        adminJwtEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));

        var advancedSettingsSection = new VerticalStackLayout
        {
            Children =
            {
                ipAddressEntry,
                advancedActionButton,
                advancedApiBaseEntry,
                adminJwtEntry
            }
        };
        // Hides the IP entry, the detect button, the second API base entry and the JWT entry
        // together unless IsAdvancedSettingsVisible is true.
        advancedSettingsSection.SetBinding(VisualElement.IsVisibleProperty, nameof(MainPageViewModel.IsAdvancedSettingsVisible));

        var enrollButton = new Button { Text = "Enroll device" };
        enrollButton.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));
        enrollButton.Clicked += OnEnrollClicked;

        var secondaryButton = new Button { Text = "Detect IP address" };
        secondaryButton.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageViewModel.IsNotBusy));
        secondaryButton.Clicked += OnDetectIpClicked;

        // OnSizeAllocated places the sections: side by side, or stacked on a narrow window.
        var companySection = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                companyDomainEntry,
                apiBaseEntry
            }
        };

        DeviceSection = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                networkAdapterPicker,
                branchIdEntry,
                terminalNoEntry,
                ipAddressDisplayLabel,
                ipDetectionStatusLabel,
                secondaryButton
            }
        };

        AuthoriseSection = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                advancedSettingsButton,
                advancedSettingsSection,
                enrollButton
            }
        };

        // No row or column is set on the children here, so all three default to cell (0,0) and
        // overlap until they are assigned positions.
        SetupForm = new Grid
        {
            ColumnSpacing = 24,
            RowSpacing = 20,
            Children =
            {
                companySection,
                DeviceSection,
                AuthoriseSection
            }
        };

        // The child order fixes the vertical order: progress card, success card, error card, then
        // the form.
        SetupLayout = new VerticalStackLayout
        {
            Spacing = 20,
            Children =
            {
                progressCard,
                successCard,
                errorCard,
                SetupForm
            }
        };
        // Returns SetupLayout, which InitializeComponent places inside the ScrollView.
        return SetupLayout;
    }
}
