/*
 * Backs the main page of a local bridge app. It turns the running state of the local print and
 * session servers, plus the pairing store counts, into bindable status text and flags, and it
 * drives a three-step device enrollment form. The constructor fills the network adapter list and
 * the pairing summary. _startupCompleted stays false until MarkStartupComplete runs, so
 * RefreshStatus reports the starting state until then. Choosing an adapter runs IP detection
 * through the property setter. EnrollDeviceAsync validates the form, calls the enrollment service,
 * writes the pairing store, then refreshes status. Every property change goes through SetProperty,
 * which raises PropertyChanged only when the value actually differs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using QuameVia.Helpers;
using QuameVia.Models;
using QuameVia.Services;
using QuameVia.Services.Printing;

namespace QuameVia.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged by hand, so dependent read-only properties such as
    /// IsNotBusy must be notified explicitly from the setters they depend on.
    /// </summary>
    public sealed class MainPageViewModel : INotifyPropertyChanged
    {
        private readonly DevicePairingStore _pairingStore;
        private readonly DeviceEnrollmentService _deviceEnrollmentService;
        private readonly DeviceIdentityService _deviceIdentityService;
        private readonly BridgeActivityService _bridgeActivityService;
        private readonly LocalBridgeServer _printBridge;
        private readonly DeviceSessionLocalServer _sessionBridge;
        private readonly ITextPrinter _textPrinter;
        private readonly ILogger<MainPageViewModel> _logger;

        /// <summary>
        /// Set only by MarkStartupComplete and never reset, so once startup is marked, IsStarting
        /// stays false on every later refresh.
        /// </summary>
        private bool _startupCompleted;
        private bool _isBridgeReady;
        private bool _hasServiceIssue;
        private bool _isPrintServiceReady;
        private bool _isSessionServiceReady;
        private bool _isBusy;
        /// <summary>
        /// Changing this through the public property reruns DetectIpAddress, which overwrites any
        /// IP address typed in.
        /// </summary>
        private NetworkAdapterOption? _enrollmentSelectedNetworkAdapter;
        private double _enrollmentProgress;
        private bool _enrollmentInProgress;
        private bool _enrollmentSucceeded;
        private bool _enrollmentHasError;
        private bool _isAdvancedSettingsVisible;
        private string _statusHeadline = "Starting services";
        private string _status = "Preparing secure local connections. This usually takes a moment.";
        private string _printBridgeStatus = "Starting";
        private string _sessionBridgeStatus = "Starting";
        private string _printingStatus = "Checking local capabilities.";
        private string _pairingHeadline = "Checking";
        private string _pairingSummary = "Checking device setup.";
        private bool _isStarting = true;
        /// <summary>
        /// Default API base sent with enrollment; the form can overwrite it through
        /// EnrollmentApiBase.
        /// </summary>
        private string _enrollmentApiBase = "https://erp.northwind.example";
        private string _enrollmentCompanyDomain = "";
        private string _enrollmentBranchId = "";
        private string _enrollmentTerminalNo = "";
        private string _enrollmentIpAddress = "";
        private string _ipDetectionStatus = "Detecting the local IP address.";
        /// <summary>
        /// Holds the pasted administrator token only for the duration of an enrollment attempt;
        /// EnrollDeviceAsync clears it in its finally block.
        /// </summary>
        private string _enrollmentAdminJwt = "";
        private string _enrollmentStatus = "";
        private string _enrollmentProgressStep = "";
        private string _enrollmentProgressTitle = "";
        private string _enrollmentProgressDetail = "";

        /// <summary>
        /// Getter-only, so bindings keep one instance; LoadNetworkAdapters clears and refills it
        /// rather than replacing it.
        /// </summary>
        public ObservableCollection<NetworkAdapterOption> AvailableNetworkAdapters { get; } = [];

        public MainPageViewModel(
            DevicePairingStore pairingStore,
            DeviceEnrollmentService deviceEnrollmentService,
            DeviceIdentityService deviceIdentityService,
            BridgeActivityService bridgeActivityService,
            LocalBridgeServer printBridge,
            DeviceSessionLocalServer sessionBridge,
            ITextPrinter textPrinter,
            ILogger<MainPageViewModel> logger)
        {
            _pairingStore = pairingStore;
            _deviceEnrollmentService = deviceEnrollmentService;
            _deviceIdentityService = deviceIdentityService;
            _bridgeActivityService = bridgeActivityService;
            _printBridge = printBridge;
            _sessionBridge = sessionBridge;
            _textPrinter = textPrinter;
            _logger = logger;
            // Runs after every field is assigned because both calls use the injected services.
            // Loading adapters also selects the first one, which runs DetectIpAddress through the
            // setter, so the IP fields are filled on construction.
            LoadNetworkAdapters();
            RefreshPairingSummary();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string VersionText => $"Version {BridgeProductInfo.Version} · Build {BridgeProductInfo.Build}";

        public string StatusHeadline
        {
            get => _statusHeadline;
            private set => SetProperty(ref _statusHeadline, value);
        }

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public string PrintBridgeStatus
        {
            get => _printBridgeStatus;
            private set => SetProperty(ref _printBridgeStatus, value);
        }

        public string SessionBridgeStatus
        {
            get => _sessionBridgeStatus;
            private set => SetProperty(ref _sessionBridgeStatus, value);
        }

        public string PrintingStatus
        {
            get => _printingStatus;
            private set => SetProperty(ref _printingStatus, value);
        }

        public string PairingSummary
        {
            get => _pairingSummary;
            private set => SetProperty(ref _pairingSummary, value);
        }

        public string PairingHeadline
        {
            get => _pairingHeadline;
            private set => SetProperty(ref _pairingHeadline, value);
        }

        public bool IsBridgeReady
        {
            get => _isBridgeReady;
            private set => SetProperty(ref _isBridgeReady, value);
        }

        public bool HasServiceIssue
        {
            get => _hasServiceIssue;
            private set => SetProperty(ref _hasServiceIssue, value);
        }

        public bool IsStarting
        {
            get => _isStarting;
            private set => SetProperty(ref _isStarting, value);
        }

        public bool IsPrintServiceReady
        {
            get => _isPrintServiceReady;
            private set => SetProperty(ref _isPrintServiceReady, value);
        }

        public bool IsSessionServiceReady
        {
            get => _isSessionServiceReady;
            private set => SetProperty(ref _isSessionServiceReady, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // IsNotBusy is computed, so it only refreshes in bindings when IsBusy actually
                // changed.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsNotBusy));
                }
            }
        }

        public bool IsNotBusy => !IsBusy;

        public string EnrollmentApiBase
        {
            get => _enrollmentApiBase;
            set => SetProperty(ref _enrollmentApiBase, value);
        }

        public string EnrollmentCompanyDomain
        {
            get => _enrollmentCompanyDomain;
            set => SetProperty(ref _enrollmentCompanyDomain, value);
        }

        public NetworkAdapterOption? EnrollmentSelectedNetworkAdapter
        {
            get => _enrollmentSelectedNetworkAdapter;
            set
            {
                // Re-selecting the same adapter returns early, so IP detection does not run again
                // and a manually entered IP address survives.
                if (!SetProperty(ref _enrollmentSelectedNetworkAdapter, value))
                {
                    return;
                }

                DetectIpAddress();
            }
        }

        public string EnrollmentBranchId
        {
            get => _enrollmentBranchId;
            set => SetProperty(ref _enrollmentBranchId, value);
        }

        public string EnrollmentTerminalNo
        {
            get => _enrollmentTerminalNo;
            set => SetProperty(ref _enrollmentTerminalNo, value);
        }

        public string EnrollmentIpAddress
        {
            get => _enrollmentIpAddress;
            set
            {
                // Keeps the computed display text in step with the raw value, which shows "Not
                // detected" when empty or whitespace.
                if (SetProperty(ref _enrollmentIpAddress, value))
                {
                    OnPropertyChanged(nameof(EnrollmentIpAddressDisplay));
                }
            }
        }

        public string EnrollmentIpAddressDisplay => string.IsNullOrWhiteSpace(EnrollmentIpAddress)
            ? "Not detected"
            : EnrollmentIpAddress;

        public string IpDetectionStatus
        {
            get => _ipDetectionStatus;
            private set => SetProperty(ref _ipDetectionStatus, value);
        }

        public string EnrollmentAdminJwt
        {
            get => _enrollmentAdminJwt;
            set => SetProperty(ref _enrollmentAdminJwt, value);
        }

        public string EnrollmentStatus
        {
            get => _enrollmentStatus;
            private set => SetProperty(ref _enrollmentStatus, value);
        }

        public string EnrollmentProgressStep
        {
            get => _enrollmentProgressStep;
            private set => SetProperty(ref _enrollmentProgressStep, value);
        }

        public string EnrollmentProgressTitle
        {
            get => _enrollmentProgressTitle;
            private set => SetProperty(ref _enrollmentProgressTitle, value);
        }

        public string EnrollmentProgressDetail
        {
            get => _enrollmentProgressDetail;
            private set => SetProperty(ref _enrollmentProgressDetail, value);
        }

        public double EnrollmentProgress
        {
            get => _enrollmentProgress;
            private set => SetProperty(ref _enrollmentProgress, value);
        }

        public bool EnrollmentInProgress
        {
            get => _enrollmentInProgress;
            private set => SetProperty(ref _enrollmentInProgress, value);
        }

        public bool EnrollmentSucceeded
        {
            get => _enrollmentSucceeded;
            private set => SetProperty(ref _enrollmentSucceeded, value);
        }

        public bool EnrollmentHasError
        {
            get => _enrollmentHasError;
            private set => SetProperty(ref _enrollmentHasError, value);
        }

        public bool IsAdvancedSettingsVisible
        {
            get => _isAdvancedSettingsVisible;
            private set
            {
                // The button caption is derived from this flag and needs its own notification.
                if (SetProperty(ref _isAdvancedSettingsVisible, value))
                {
                    OnPropertyChanged(nameof(AdvancedSettingsButtonText));
                }
            }
        }

        public string AdvancedSettingsButtonText => IsAdvancedSettingsVisible
            ? "Hide advanced settings"
            : "Show advanced settings";

        /// <summary>
        /// Returns the service's own collection, so entries added or cleared through the service
        /// appear in bound views without further notification here.
        /// </summary>
        public ObservableCollection<BridgeActivityItem> BridgeActivityItems => _bridgeActivityService.RecentItems;

        /// <summary>
        /// Must run after the bridges have been started for RefreshStatus to stop showing the
        /// starting state.
        /// </summary>
        public void MarkStartupComplete()
        {
            _startupCompleted = true;
            RefreshStatus();
        }

        /// <summary>
        /// Recomputes every status property from the two servers' IsRunning values and the
        /// platform. On non-Windows systems only the session server is required for readiness. Any
        /// exception falls back to a "needs attention" state rather than propagating.
        /// </summary>
        public void RefreshStatus()
        {
            try
            {
                var printBridgeRunning = _printBridge.IsRunning;
                var sessionBridgeRunning = _sessionBridge.IsRunning;

                // Set first because the status strings below read IsStarting to choose between
                // "Starting" and "Unavailable".
                IsStarting = !_startupCompleted;
                var isWindows = OperatingSystem.IsWindows();
                // Example: on Linux with the session server running, isWindows is false, so the
                // print server is ignored and IsBridgeReady is true once startup is complete.
                IsBridgeReady = _startupCompleted && sessionBridgeRunning && (!isWindows || printBridgeRunning);
                // Must follow IsBridgeReady because it reads the value just assigned. Before
                // startup completes, neither flag is set, so a not-yet-running server is not
                // reported as a fault.
                HasServiceIssue = _startupCompleted && !IsBridgeReady;
                IsPrintServiceReady = isWindows && printBridgeRunning;
                IsSessionServiceReady = sessionBridgeRunning;
                PrintBridgeStatus = !isWindows ? "Windows only" : printBridgeRunning ? "Ready" : IsStarting ? "Starting" : "Unavailable";
                SessionBridgeStatus = sessionBridgeRunning ? "Ready" : IsStarting ? "Starting" : "Unavailable";
                // On Windows with the print server running, the wording still depends on the
                // printer's IsSupported, so payment can be reported as available without local
                // printing.
                PrintingStatus = !isWindows
                    ? "Printing is intentionally disabled on this platform."
                    : !printBridgeRunning
                        ? IsStarting ? "Preparing printing and payment services." : "Restart the app or contact support."
                        : _textPrinter.IsSupported
                            ? "Receipts, documents, and payment terminals are available."
                            : "Payment terminals are available; local printing requires Windows.";
                // Re-reads the pairing store on each refresh, so the counts reflect pairings
                // written since construction, including the one saved by enrollment.
                RefreshPairingSummary();
                // Chooses the first matching case in order: starting; Windows with both servers
                // up; non-Windows with the session server up; session server down; otherwise
                // Windows with only the print server down.
                var (headline, status) = IsStarting
                    ? ("Starting services", "Preparing secure local connections. This usually takes a moment.")
                    : isWindows && printBridgeRunning && sessionBridgeRunning
                        ? ("Bridge is ready", "Dalmetec ERP can securely use this device for local operations.")
                        : !isWindows && sessionBridgeRunning
                            ? ("Device access is ready", "This device can register and provide secure Dalmetec ERP login sessions.")
                            : !sessionBridgeRunning
                                ? ("Bridge needs attention", "Secure device sessions are unavailable. Restart the app or contact support.")
                                : ("Bridge needs attention", "Printing and payment requests are unavailable. Restart the app or contact support.");
                StatusHeadline = headline;
                Status = status;
            }
            catch (Exception ex)
            {
                // The fallback clears every readiness flag and sets HasServiceIssue, so the page
                // never shows ready after a failed check.
                _logger.LogError(ex, "Unable to refresh the local bridge status.");
                StatusHeadline = "Status unavailable";
                Status = "The app could not confirm its local service status. Restart it or contact support.";
                IsStarting = false;
                IsBridgeReady = false;
                HasServiceIssue = true;
                IsPrintServiceReady = false;
                IsSessionServiceReady = false;
            }
        }

        public void ClearActivity() => _bridgeActivityService.Clear();

        /// <summary>
        /// Flips the flag; the setter also notifies the button caption.
        /// </summary>
        public void ToggleAdvancedSettings() => IsAdvancedSettingsVisible = !IsAdvancedSettingsVisible;

        /// <summary>
        /// Fills EnrollmentIpAddress for the selected adapter. For a generated identity it takes
        /// the first usable IPv4 across all interfaces. Otherwise it looks up the live interface
        /// whose formatted MAC matches the option, case-insensitively. If that interface is gone,
        /// it falls back to the IP captured when the list was loaded. Failures leave the field
        /// empty with a hint to enter the address manually.
        /// </summary>
        public void DetectIpAddress()
        {
            var selected = EnrollmentSelectedNetworkAdapter;
            // A null selection clears any previous IP so a stale address is not sent with
            // enrollment.
            if (selected is null)
            {
                EnrollmentIpAddress = "";
                IpDetectionStatus = "Select a network adapter to detect its IP address.";
                return;
            }

            try
            {
                // A generated identity's MAC comes from the identity service rather than hardware,
                // so matching it against interfaces is skipped.
                var detectedInterface = selected.IsGeneratedIdentity
                    ? null
                    : NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(item => string.Equals(
                            FormatMacAddress(item.GetPhysicalAddress()),
                            selected.MacAddress,
                            StringComparison.OrdinalIgnoreCase));

                var detected = selected.IsGeneratedIdentity
                    ? FindPreferredIpv4()
                    : detectedInterface is null ? selected.IpAddress : FindPreferredIpv4(detectedInterface);
                // Also covers an interface that exists but currently has no non-loopback,
                // non-link-local IPv4 address.
                if (string.IsNullOrWhiteSpace(detected))
                {
                    EnrollmentIpAddress = "";
                    IpDetectionStatus = "No IPv4 address was detected. It can be entered in optional settings.";
                    return;
                }

                EnrollmentIpAddress = detected;
                IpDetectionStatus = $"Detected automatically from {selected.Name}.";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to auto-detect the local IP address.");
                EnrollmentIpAddress = "";
                IpDetectionStatus = "IP detection was unavailable. It can be entered in optional settings.";
            }
        }

        /// <summary>
        /// Validates the form in a fixed order and stops at the first failure, showing one error at
        /// a time. It then calls the enrollment service and persists the returned pairing. Every
        /// exit, including validation failures and exceptions, passes through the finally block,
        /// which clears the token, ends progress and busy state, and refreshes status.
        /// </summary>
        public async Task EnrollDeviceAsync()
        {
            // Guards against overlapping runs, for example a double-clicked button; a second call
            // while one is in flight does nothing.
            if (IsBusy)
            {
                return;
            }

            try
            {
                // Set inside the try so that an early validation return still reaches the finally
                // block that resets it.
                IsBusy = true;
                ShowEnrollmentProgress(1, "Checking details", "Confirming the company, branch, terminal, and device information.");
                if (string.IsNullOrWhiteSpace(EnrollmentCompanyDomain))
                {
                    ShowEnrollmentError("Enter the company domain.");
                    return;
                }

                if (EnrollmentSelectedNetworkAdapter is null)
                {
                    ShowEnrollmentError("Select a network adapter for this device.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(EnrollmentAdminJwt))
                {
                    ShowEnrollmentError("Paste a valid administrator token.");
                    return;
                }

                // Branch ID parses as long, while the terminal number below parses as int. For
                // example, "3000000000" passes here but would fail as a terminal number.
                if (!TryParseRequiredPositiveLong(EnrollmentBranchId, "Branch ID", out var branchId, out var branchError))
                {
                    ShowEnrollmentError(branchError);
                    return;
                }

                if (!TryParseRequiredPositiveInt(EnrollmentTerminalNo, "Terminal number", out var terminalNo, out var terminalError))
                {
                    ShowEnrollmentError(terminalError);
                    return;
                }

                // Reads EnrollmentSelectedNetworkAdapter again after the null check. The check and
                // this use run without an intervening await, so they see the same value.
                ShowEnrollmentProgress(2, "Contacting Dalmetec ERP", "Securely registering this Back Office device with the company.");
                var result = await _deviceEnrollmentService.EnrollAsync(new DeviceEnrollmentRequest
                {
                    ApiBase = EnrollmentApiBase,
                    CompanyDomain = EnrollmentCompanyDomain,
                    App = "backoffice",
                    MacAddress = EnrollmentSelectedNetworkAdapter.MacAddress,
                    BranchId = branchId,
                    TerminalNo = terminalNo,
                    IpAddress = EnrollmentIpAddress,
                    AdminJwt = EnrollmentAdminJwt
                });

                // A failed result leaves the pairing store untouched and records the failure in
                // the activity log.
                if (!result.Ok)
                {
                    ShowEnrollmentError(result.Message);
                    // A non-positive status code means no HTTP status was returned, so 502 is
                    // logged in its place. For example, StatusCode 0 is logged as 502, while 403
                    // is logged as 403.
                    _bridgeActivityService.Add("Enrollment", "POST", "/api/admin/devices/register", result.StatusCode <= 0 ? 502 : result.StatusCode, "Device enrollment failed");
                    return;
                }

                ShowEnrollmentProgress(3, "Saving secure pairing", "Finishing the local Back Office connection on this device.");
                // Yields once so control returns to the caller's context, giving the step-3
                // progress values a chance to be observed before the pairing write begins.
                await Task.Yield();
                // The pairing is built from the service result rather than the form fields, so
                // server-normalized values such as ApiBase and CompanyDomain are what get stored.
                await _pairingStore.WriteAsync(new DevicePairingFile
                {
                    ApiBase = result.ApiBase,
                    CompanyId = result.CompanyId,
                    CompanyDomain = result.CompanyDomain,
                    App = result.App,
                    TerminalGuid = result.TerminalGuid,
                    PairingProof = result.PairingProof,
                    PairedUtc = result.PairedUtc
                });

                ShowEnrollmentSuccess($"{result.CompanyDomain} is now connected for {DisplayApp(result.App)}.");
                _bridgeActivityService.Add("Enrollment", "POST", "/api/admin/devices/register", result.StatusCode, $"{DisplayApp(result.App)} device enrolled");
            }
            catch (Exception ex)
            {
                // Errors from the pairing write also land here, so a successful server
                // registration can still be reported as a local error.
                _logger.LogError(ex, "Unexpected device enrollment failure.");
                ShowEnrollmentError("An unexpected local error occurred. Try again or contact support.");
                _bridgeActivityService.Add("Enrollment", "POST", "/api/admin/devices/register", 500, "Unexpected local enrollment error");
            }
            finally
            {
                // Cleared on every outcome so the administrator token does not stay in the form
                // after an attempt.
                EnrollmentAdminJwt = "";
                EnrollmentInProgress = false;
                IsBusy = false;
                // Refreshes status last so the pairing counts include a pairing just written.
                RefreshStatus();
            }
        }

        /// <summary>
        /// Builds the adapter list from interfaces that are up, are not loopback and have a usable
        /// six-byte MAC. Duplicates by MAC, compared case-insensitively, are collapsed to the first
        /// seen. The list is ordered: IPv4 default gateway first, then those with an IPv4 address,
        /// then by name. If nothing qualifies, it substitutes one generated identity, so the list
        /// is non-empty whenever enumeration itself succeeds.
        /// </summary>
        private void LoadNetworkAdapters()
        {
            AvailableNetworkAdapters.Clear();

            try
            {
                // Mobile platforms skip enumeration entirely and always end up with the generated
                // identity below.
                var adapters = OperatingSystem.IsIOS() || OperatingSystem.IsAndroid()
                    ? []
                    : NetworkInterface.GetAllNetworkInterfaces()
                    .Where(networkInterface =>
                        networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        networkInterface.OperationalStatus == OperationalStatus.Up &&
                        IsUsablePhysicalAddress(networkInterface.GetPhysicalAddress()))
                    .Select(CreateNetworkAdapterOption)
                    .OfType<NetworkAdapterOption>()
                    .GroupBy(option => option.MacAddress, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderByDescending(option => option.HasDefaultGateway)
                    .ThenByDescending(option => !string.IsNullOrWhiteSpace(option.IpAddress))
                    .ThenBy(option => option.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (adapters.Length == 0)
                {
                    adapters =
                    [
                        new NetworkAdapterOption
                        {
                            // The generated identity is marked HasDefaultGateway so it behaves
                            // like a preferred adapter. IsGeneratedIdentity tells DetectIpAddress
                            // to search all interfaces rather than match by MAC.
                            Name = OperatingSystem.IsIOS() || OperatingSystem.IsAndroid() ? "This mobile device" : "This device",
                            MacAddress = _deviceIdentityService.GetOrCreateMacAddress(),
                            IpAddress = FindPreferredIpv4(),
                            HasDefaultGateway = true,
                            IsGeneratedIdentity = true
                        }
                    ];
                }

                foreach (var adapter in adapters)
                {
                    AvailableNetworkAdapters.Add(adapter);
                }

                // Assigning through the property runs DetectIpAddress for the chosen adapter.
                EnrollmentSelectedNetworkAdapter = AvailableNetworkAdapters.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to enumerate local network adapters.");
                // On failure the list stays empty and no adapter is selected, so enrollment will
                // stop at its adapter check.
                ShowEnrollmentError("Network information could not be read on this device.");
            }
        }

        /// <summary>
        /// Returns null instead of throwing so the LINQ pipeline can filter out adapters whose
        /// properties cannot be read.
        /// </summary>
        private static NetworkAdapterOption? CreateNetworkAdapterOption(NetworkInterface networkInterface)
        {
            try
            {
                var properties = networkInterface.GetIPProperties();
                return new NetworkAdapterOption
                {
                    Name = string.IsNullOrWhiteSpace(networkInterface.Name)
                        ? string.IsNullOrWhiteSpace(networkInterface.Description)
                            ? "Network adapter"
                            : networkInterface.Description
                        : networkInterface.Name,
                    MacAddress = FormatMacAddress(networkInterface.GetPhysicalAddress()),
                    IpAddress = FindPreferredIpv4(networkInterface),
                    HasDefaultGateway = HasDefaultGateway(properties)
                };
            }
            catch
            {
                return null;
            }
        }

        private static bool HasDefaultGateway(IPInterfaceProperties properties)
        {
            return properties.GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                !gateway.Address.Equals(IPAddress.Any) &&
                !gateway.Address.Equals(IPAddress.None));
        }

        /// <summary>
        /// Requires exactly six bytes, rejects an all-zero address, and rejects one further fixed
        /// six-byte sequence. Interfaces without a MAC, whose byte array is empty, fail the length
        /// test.
        /// </summary>
        private static bool IsUsablePhysicalAddress(PhysicalAddress address)
        {
            var bytes = address.GetAddressBytes();
            return bytes.Length == 6 &&
                   bytes.Any(value => value != 0) &&
                   !bytes.SequenceEqual(new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x00 });
        }

        /// <summary>
        /// Scans every up, non-loopback interface in enumeration order and returns the first usable
        /// IPv4, or an empty string when none exists or enumeration throws.
        /// </summary>
        private static string FindPreferredIpv4()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && networkInterface.OperationalStatus == OperationalStatus.Up)
                    .Select(FindPreferredIpv4)
                    .FirstOrDefault(address => !string.IsNullOrWhiteSpace(address)) ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string FindPreferredIpv4(NetworkInterface networkInterface)
        {
            try
            {
                return networkInterface.GetIPProperties().UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                    .Select(address => address.Address.ToString())
                    .Where(address => !address.StartsWith("169.254.", StringComparison.Ordinal))
                    .FirstOrDefault() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Renders each byte as two uppercase hex digits joined by colons, for example bytes 0A 1B
        /// 2C 3D 4E 5F become "0A:1B:2C:3D:4E:5F". An empty address becomes an empty string.
        /// </summary>
        private static string FormatMacAddress(PhysicalAddress address) =>
            string.Join(":", address.GetAddressBytes().Select(value => value.ToString("X2")));

        /// <summary>
        /// Only "pos" and "backoffice" pairings are counted. Example: 2 POS and 1 Back Office give
        /// the headline "3 pairings" and the summary "2 POS • 1 Back Office"; with 0 POS the POS
        /// part is omitted entirely.
        /// </summary>
        private void RefreshPairingSummary()
        {
            var posCount = _pairingStore.ReadAllForApp("pos").Count;
            var backOfficeCount = _pairingStore.ReadAllForApp("backoffice").Count;
            var totalPairings = posCount + backOfficeCount;

            PairingHeadline = totalPairings == 0 ? "Not configured" : FormatCount(totalPairings, "pairing");

            if (totalPairings == 0)
            {
                PairingSummary = "Set up this device to enable secure sessions.";
                return;
            }

            var details = new List<string>(2);
            if (posCount > 0) details.Add($"{posCount} POS");
            if (backOfficeCount > 0) details.Add($"{backOfficeCount} Back Office");

            PairingSummary = string.Join(" • ", details);
        }

        /// <summary>
        /// Shared by the three enrollment stages. Step 2 gives a progress of 2/3 ≈ 0.667. The clamp
        /// keeps out-of-range step numbers within 0 to 1. It also clears any earlier success or
        /// error flags so only the progress state shows.
        /// </summary>
        private void ShowEnrollmentProgress(int step, string title, string detail)
        {
            EnrollmentStatus = detail;
            EnrollmentProgressStep = $"Step {step} of 3";
            EnrollmentProgressTitle = title;
            EnrollmentProgressDetail = detail;
            EnrollmentProgress = Math.Clamp(step / 3d, 0d, 1d);
            EnrollmentInProgress = true;
            EnrollmentSucceeded = false;
            EnrollmentHasError = false;
        }

        /// <summary>
        /// Success and error both end the in-progress state and set exactly one of the two outcome
        /// flags, so views can switch on them.
        /// </summary>
        private void ShowEnrollmentSuccess(string message)
        {
            EnrollmentStatus = message;
            EnrollmentInProgress = false;
            EnrollmentSucceeded = true;
            EnrollmentHasError = false;
        }

        private void ShowEnrollmentError(string message)
        {
            EnrollmentStatus = message;
            EnrollmentInProgress = false;
            EnrollmentSucceeded = false;
            EnrollmentHasError = true;
        }

        /// <summary>
        /// Returns false with a message naming the field. Whitespace-only input is "required",
        /// while "0", "-5" or "abc" are "must be a positive whole number". Surrounding spaces are
        /// accepted, so " 12 " parses to 12.
        /// </summary>
        private static bool TryParseRequiredPositiveLong(string? value, string label, out long parsedValue, out string error)
        {
            parsedValue = 0;
            error = "";
            if (string.IsNullOrWhiteSpace(value)) { error = $"{label} is required."; return false; }
            if (!long.TryParse(value, out var parsed) || parsed <= 0) { error = $"{label} must be a positive whole number."; return false; }
            parsedValue = parsed;
            return true;
        }

        /// <summary>
        /// Same rules as the long version, but values beyond int.MaxValue fail TryParse and get the
        /// "positive whole number" message.
        /// </summary>
        private static bool TryParseRequiredPositiveInt(string? value, string label, out int parsedValue, out string error)
        {
            parsedValue = 0;
            error = "";
            if (string.IsNullOrWhiteSpace(value)) { error = $"{label} is required."; return false; }
            if (!int.TryParse(value, out var parsed) || parsed <= 0) { error = $"{label} must be a positive whole number."; return false; }
            parsedValue = parsed;
            return true;
        }

        /// <summary>
        /// Pluralizes by appending "s" unless the count is exactly 1, so 0 gives "0 pairings" and 1
        /// gives "1 pairing".
        /// </summary>
        private static string FormatCount(int count, string singular) => $"{count} {singular}{(count == 1 ? "" : "s")}";

        /// <summary>
        /// Any value other than "pos" (case-insensitive), including null, is displayed as Back
        /// Office.
        /// </summary>
        private static string DisplayApp(string? app) =>
            string.Equals(app, "pos", StringComparison.OrdinalIgnoreCase) ? "POS" : "Back Office";

        /// <summary>
        /// Returns true only when the value differed and was stored. Callers use that result to
        /// raise notifications for derived properties. CallerMemberName supplies the property name,
        /// so it must be called from the property setter itself.
        /// </summary>
        private bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return false;
            }

            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
