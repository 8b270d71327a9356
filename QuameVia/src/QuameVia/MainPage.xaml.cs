/*
 * Drives the main dashboard page, which refreshes service status through the view model when it
 * appears, every five seconds while visible, and on demand. It reflows the three service cards and
 * the update header between a side-by-side layout and a stacked layout whenever the width crosses
 * 720. On Windows and Android it also runs a self-update: it fetches the latest release, downloads
 * the package into the cache directory while showing a progress bar, then hands the package to the
 * installer. Shared fields throttle automatic checks, block overlapping checks and remember which
 * release was already handed over.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Dispatching;
using QuameVia.Helpers;
using QuameVia.Models;
using QuameVia.Services;
using QuameVia.ViewModels;

namespace QuameVia;

public partial class MainPage : ContentPage
{
	private readonly MainPageViewModel _viewModel;
	private IDispatcherTimer? _statusTimer;
	private readonly BridgeUpdateService _updates;
	private readonly IBridgeUpdateInstaller _updateInstaller;
	private readonly ILogger<MainPage> _logger;
	private bool _checkingForUpdates;
	/// <summary>
	/// Earliest time an automatic check may run; its default value lets the first check run at
	/// once, and manual checks ignore it but still move it forward.
	/// </summary>
	private DateTimeOffset _nextUpdateCheck;
	/// <summary>
	/// Release whose install was already started; automatic checks stop short of downloading it
	/// again.
	/// </summary>
	private (string Version, long Build)? _lastStartedRelease;
	/// <summary>
	/// Null until the first size allocation, so the first call always builds the grids.
	/// </summary>
	private bool? _compactLayout;

	public MainPage(
		MainPageViewModel viewModel,
		BridgeUpdateService updates,
		IBridgeUpdateInstaller updateInstaller,
		ILogger<MainPage> logger)
	{
		InitializeComponent();
		BindingContext = _viewModel = viewModel;
		_updates = updates;
		_updateInstaller = updateInstaller;
		_logger = logger;

		// Pushing the next check out makes the check in OnAppearing return early instead of
		// retrying the failed install straight away.
		if (OperatingSystem.IsWindows() && Environment.GetCommandLineArgs().Contains("--update-recovery"))
		{
			_nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(15);
			UpdateStatusLabel.Text = "The update could not install. Bridge has reopened and will retry in 15 minutes. Use Check for updates to retry now.";
		}
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		_viewModel.RefreshStatus();
		// Created once and reused; OnDisappearing only stops it.
		_statusTimer ??= CreateStatusTimer();
		if (!_statusTimer.IsRunning)
		{
			_statusTimer.Start();
		}
		// Not awaited, so the page appears without waiting; the method applies its own throttle.
		_ = CheckForUpdatesAsync();
	}

	protected override void OnDisappearing()
	{
		_statusTimer?.Stop();
		base.OnDisappearing();
	}

	protected override void OnSizeAllocated(double width, double height)
	{
		base.OnSizeAllocated(width, height);
		// For example, a width of 600 gives the stacked layout and 1024 the side-by-side one; the
		// grids are rebuilt only when this mode changes.
		var compact = width < 720;
		if (_compactLayout == compact)
		{
			return;
		}
		_compactLayout = compact;
		PageLayout.Padding = compact ? new Thickness(20, 24) : new Thickness(32, 28);
		HeroEmblem.IsVisible = !compact;
		ServiceCards.ColumnDefinitions.Clear();
		ServiceCards.RowDefinitions.Clear();
		// Stacked: card n gets its own auto-height row n in column 0. Wide: card n gets an equal
		// star column n in row 0.
		foreach (var (view, index) in new[] { PrintCard, SessionCard, PairingCard }.Select((view, index) => (view, index)))
		{
			if (compact)
			{
				ServiceCards.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			}
			else
			{
				ServiceCards.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			}
			Grid.SetRow(view, compact ? index : 0);
			Grid.SetColumn(view, compact ? 0 : index);
		}
		// The stacked layout needs one star column so the cards fill the width.
		if (compact)
		{
			ServiceCards.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		}
		UpdateHeader.RowDefinitions.Clear();
		UpdateHeader.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		if (compact)
		{
			UpdateHeader.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		}
		// Stacked places the button under the title in row 1, left-aligned; wide places it beside
		// the title in column 1.
		Grid.SetColumn(CheckUpdatesButton, compact ? 0 : 1);
		Grid.SetRow(CheckUpdatesButton, compact ? 1 : 0);
		CheckUpdatesButton.HorizontalOptions = compact ? LayoutOptions.Start : LayoutOptions.End;
	}

	private void OnRefreshClicked(object? sender, EventArgs eventArgs)
	{
		_viewModel.RefreshStatus();
	}

	private async void OnCheckForUpdatesClicked(object? sender, EventArgs eventArgs)
	{
		await CheckForUpdatesAsync(manual: true);
	}

	public async Task CheckForUpdatesAsync(bool manual = false)
	{
		// A running check blocks every new one, manual included.
		if (_checkingForUpdates || (!manual && DateTimeOffset.UtcNow < _nextUpdateCheck))
		{
			return;
		}
		if (!OperatingSystem.IsWindows() && !OperatingSystem.IsAndroid())
		{
			return;
		}

		_checkingForUpdates = true;
		CheckUpdatesButton.IsEnabled = false;
		// Set before the network call, so even a slow or failing check limits automatic checks to
		// one per five minutes unless the failure path shortens this.
		_nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(5);
		try
		{
			UpdateStatusLabel.Text = "Checking for updates…";
			var release = await _updates.GetLatestAsync();
			if (!release.IsNewerThan(BridgeProductInfo.Version, BridgeProductInfo.Build))
			{
				UpdateStatusLabel.Text = "Bridge is up to date. Updates install automatically.";
				if (manual)
				{
					await DisplayAlertAsync("Bridge is up to date", $"You have version {BridgeProductInfo.Version} (build {BridgeProductInfo.Build}).", "OK");
				}
				return;
			}

			var releaseId = (release.Version, release.Build);
			// A manual check downloads and installs the same release again.
			if (!manual && _lastStartedRelease == releaseId)
			{
				UpdateStatusLabel.Text = "Update downloaded. Use Check for updates to complete installation.";
				return;
			}

			UpdateStatusLabel.Text = $"Downloading version {release.Version} (build {release.Build})…";
			UpdateProgressBar.Progress = 0;
			UpdateProgressBar.IsVisible = true;
			// Progress<T> created here posts reports back to the captured UI context, so the bar
			// can be set directly.
			var progress = new Progress<double>(value => UpdateProgressBar.Progress = value);
			var platform = OperatingSystem.IsWindows() ? "windows" : "android";
			var packagePath = await _updates.DownloadAsync(
				release,
				platform,
				Path.Combine(FileSystem.Current.CacheDirectory, "bridge-updates"),
				progress);
			UpdateProgressBar.IsVisible = false;
			UpdateStatusLabel.Text = OperatingSystem.IsWindows()
				? "Installing update. Bridge will reopen automatically…"
				: "Installing update. Approve installation if Android requests it.";
			// Set before installing so that a consent exception leaves it in place.
			_lastStartedRelease = releaseId;
			await _updateInstaller.InstallAsync(packagePath);
		}
		catch (Exception ex)
		{
			// Consent refusal keeps the release marked and the five-minute wait; other failures
			// clear the mark and retry after one minute.
			if (ex is BridgeUpdateConsentException)
			{
				UpdateStatusLabel.Text = "Update downloaded. Use Check for updates when you are ready to approve installation.";
			}
			else
			{
				_lastStartedRelease = null;
				_nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(1);
				UpdateStatusLabel.Text = "Update could not finish. Bridge will retry automatically; use Check for updates to retry now.";
			}
			_logger.LogWarning(ex, "Bridge automatic update failed.");
			if (manual)
			{
				await DisplayAlertAsync("Could not update Bridge", "The update could not finish. Check your internet connection and try again. " + ex.Message, "OK");
			}
		}
		finally
		{
			// Also runs after the up-to-date early return.
			_checkingForUpdates = false;
			CheckUpdatesButton.IsEnabled = true;
			UpdateProgressBar.IsVisible = false;
		}
	}

	private void OnClearActivityClicked(object? sender, EventArgs eventArgs)
	{
		_viewModel.ClearActivity();
	}

	private void OnManagePairingClicked(object? sender, EventArgs eventArgs)
	{
		// Nothing happens unless the page sits in a TabbedPage with at least two children.
		if (Parent is TabbedPage tabs && tabs.Children.Count > 1)
		{
			tabs.CurrentPage = tabs.Children[1];
		}
	}

	private IDispatcherTimer CreateStatusTimer()
	{
		var timer = Dispatcher.CreateTimer();
		timer.Interval = TimeSpan.FromSeconds(5);
		timer.Tick += (_, _) => _viewModel.RefreshStatus();
		return timer;
	}

}
