/*
 * Runs licence checks and key activations off the UI thread and hands each result to the notice
 * service. When the result allows use, it also configures feature gating, formats an expiry and
 * raises the activation event. TrySilentAsync registers itself as the notice service's retry
 * handler, so a retry repeats the silent check. Busy is reset in finally blocks even when a check
 * throws. A result that is not allowed only sets ErrorMessage.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>The licence-key gate shown before the app.</summary>
public sealed partial class ActivationViewModel : ViewModelBase
{
    [ObservableProperty] private string _key = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _activated;
    [ObservableProperty] private string? _expiryText;

    /// <summary>Raised once a licence check / activation has been allowed.</summary>
    public event Action? ActivatedEvent;

    /// <summary>Try the saved/cached licence without any UI (startup).</summary>
    public async Task TrySilentAsync()
    {
        GalsatixVaultService.Wire();
        // The handler is re-registered on every silent attempt.
        LicenceNoticeService.Instance.RetryHandler = () => TrySilentAsync();
        Busy = true;
        try
        {
            // Task.Run keeps the blocking check off the UI thread.
            var r = await Task.Run(LicenseClient.Check);
            Apply(r);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A blank or whitespace key never reaches the activation call.
        if (string.IsNullOrWhiteSpace(Key)) { ErrorMessage = "Enter a license key."; return; }
        Busy = true; ErrorMessage = null;
        try
        {
            var r = await Task.Run(() => LicenseClient.Activate(Key));
            Apply(r);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Shared by both paths, so a silent check and a typed key update state in the same way.
    /// </summary>
    private void Apply(LicenseResult r)
    {
        // Drive the in-app banner and recheck from this result.
        LicenceNoticeService.Instance.Show(r);
        LicenceNoticeService.Instance.Watch(r);

        if (r.Allowed)
        {
            ErrorMessage = null;
            // Passes true as the third argument only when Tier is exactly "dev", with case
            // counting.
            FeatureGate.Configure(r.Features, r.Brands, r.Tier == "dev");
            try
            {
                // Only show when the licence actually carries an expiry (a real date
                // well past the epoch).
                ExpiryText = r.ExpiryUtc > new DateTime(2000, 1, 1)
                    ? "valid to " + r.ExpiryUtc.ToLocalTime().ToShortDateString()
                    : null;
            }
            catch { ExpiryText = null; }
            // Activated is set before the event fires, so handlers already see the new state.
            Activated = true;
            ActivatedEvent?.Invoke();
        }
        else
        {
            // A result without a message still gets a fallback text.
            ErrorMessage = r.Message ?? "Activation failed.";
        }
    }
}
