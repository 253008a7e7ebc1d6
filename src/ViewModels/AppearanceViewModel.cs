/*
 * Backs the settings screen. Field initializers load the saved theme, density and log folder and
 * build the preset lists; the constructor then picks the stored accent and text size and fills the
 * key display. Each later selection goes through a generated change hook that applies the value
 * and saves it at once. The key section reports progress through the observable KeyBusy and
 * KeyMessage properties while it checks, replaces or removes the stored licence key. After a check
 * or a removal, the feature gates are reconfigured so the result takes effect in the running
 * session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class AppearanceViewModel : ViewModelBase
{
    /// <summary>
    /// Field initializers run before this body, so AccentSchemes and TextSizes already exist here.
    /// Assigning the backing fields instead of the properties skips the change hooks, so opening
    /// the screen does not re-apply or re-save anything.
    /// </summary>
    public AppearanceViewModel()
    {
        RefreshKey();
        var loaded = AccentService.Load();
        // AccentSchemes holds one item for each defined AccentScheme value, so any defined value
        // that Load returns finds its row.
        _selectedAccentSchemeItem = AccentSchemes.First(i => i.Scheme == loaded);
        // Show the stored size as the nearest preset, so an existing custom value still
        // maps onto a row in the dropdown.
        _selectedTextSize = TextSizes.OrderBy(t => Math.Abs(t.Scale - DensityService.TextScale)).First();
    }

    [ObservableProperty] private ThemeMode _selectedThemeMode = ThemeService.Load();
    public ThemeMode[] ThemeModes { get; } =
        [ThemeMode.Light, ThemeMode.Dark, ThemeMode.System];

    [ObservableProperty] private DensityMode _selectedDensityMode = DensityService.Load();
    public DensityMode[] DensityModes { get; } =
        [DensityMode.Comfortable, DensityMode.Compact];

    [ObservableProperty]
    private TextSizeItem _selectedTextSize;
    public TextSizeItem[] TextSizes { get; } =
    [
        new("90%", 0.9),
        new("100%", 1.0),
        new("115%", 1.15),
        new("130%", 1.3),
        new("150%", 1.5),
    ];

    [ObservableProperty]
    private AccentSchemeItem _selectedAccentSchemeItem;

    public AccentSchemeItem[] AccentSchemes { get; } = Enum.GetValues<AccentScheme>()
        .Select(s => new AccentSchemeItem(s, new global::Avalonia.Media.SolidColorBrush(AccentService.PreviewColor(s))))
        .ToArray();

    [ObservableProperty] private string _defaultLogFolder = LogPathService.Load();

    [ObservableProperty] private string _keyMasked = "";
    [ObservableProperty] private string _keyNote = "";

    /// <summary>
    /// Rebuilds the two read-only key lines. It is called on construction, after every key check
    /// and after a removal.
    /// </summary>
    private void RefreshKey()
    {
        string? masked = LicenseClient.StoredKeyMasked();
        KeyMasked = masked ?? "(no key stored)";
        // The bypass note wins over the key-file note when both conditions hold.
        KeyNote = LicenseClient.DevBypassActive
            ? "Dev bypass is active on this machine (dortador.dev beside the app): no licence key is used, so editing or removing one changes nothing."
            : LicenseClient.KeyFileProvided
                ? "A dortador.lic file beside the app also supplies a key; delete it too, or it is read again at the next start."
                : "";
    }

    // ---- Key rotation: edit, check, replace ---------------------------------------

    [ObservableProperty] private bool _isEditingKey;
    [ObservableProperty] private bool _keyBusy;
    [ObservableProperty] private string _keyMessage = "";
    [ObservableProperty] private string _newKey = "";

    [RelayCommand]
    private void BeginEditKey() { NewKey = ""; KeyMessage = ""; IsEditingKey = true; }

    [RelayCommand]
    private void CancelEditKey() { IsEditingKey = false; NewKey = ""; }

    [RelayCommand]
    private async Task ApplyKey()
    {
        // The key is trimmed first, so a blank or whitespace-only entry is rejected without
        // contacting the server.
        string key = (NewKey ?? "").Trim();
        if (key.Length == 0) { KeyMessage = "Type the new key first."; return; }
        KeyBusy = true;
        KeyMessage = "Checking the key with the licence server...";
        try
        {
            // Check the new key BEFORE replacing anything. If the server refuses it,
            // the old key stays exactly as it was; this never strands the user.
            LicenseResult result =
                await Task.Run(() => LicenseClient.ReplaceKey(key));
            if (result.Allowed)
            {
                // Take effect NOW, without waiting for a restart: reconfigure the
                // gates from the freshly accepted key so newly covered equipment opens in
                // this very session.
                FeatureGate.Configure(result.Features, result.Brands, result.Tier == "dev");
                IsEditingKey = false;
                NewKey = "";
                KeyRemoved = false;   // the key is back
                // A default DateTime falls before the cutoff, so in that case no expiry date is
                // added to the message.
                KeyMessage = "Key accepted"
                    + (result.ExpiryUtc > new DateTime(2000, 1, 1)
                        ? ", valid to " + result.ExpiryUtc.ToLocalTime().ToShortDateString()
                        : "")
                    + ". Restart the app if a screen your new key unlocks is not showing yet.";
            }
            else
            {
                // When the server gives no message, a generic refusal is shown instead.
                KeyMessage = (result.Message ?? "That key was not accepted.")
                             + "  Your previous key was kept.";
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown during the check, including a network error, ends up here as
            // text, so the command never faults the UI.
            KeyMessage = "Could not check the key: " + ex.Message;
        }
        finally
        {
            // This runs on every path, so the busy flag always clears and the masked key shows
            // whatever is stored now.
            KeyBusy = false;
            RefreshKey();
        }
    }

    [ObservableProperty] private bool _keyRemoved;
    /// <summary>
    /// The value is true only under the classic desktop lifetime, the one lifetime QuitNow can shut
    /// down.
    /// </summary>
    public bool CanQuit => global::Avalonia.Application.Current?.ApplicationLifetime
                               is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

    [RelayCommand]
    private void QuitNow()
    {
        (global::Avalonia.Application.Current?.ApplicationLifetime
            as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Shutdown(0);
    }

    /// <summary>
    /// This method is not a command and asks for no confirmation itself. It removes the key, then
    /// reconfigures the gates with no features and no brands, which closes them for this session.
    /// </summary>
    public void RemoveKeyConfirmed()
    {
        LicenseClient.RemoveKey();
        // The old entitlement is gone, so close the gates for this session.
        FeatureGate.Configure("", "", false);
        IsEditingKey = false;
        NewKey = "";
        KeyRemoved = true;
        KeyMessage = "Key removed from this machine. The app will ask for a key the next time it starts.";
        RefreshKey();
    }

    partial void OnSelectedThemeModeChanged(ThemeMode value)
    {
        ThemeService.Apply(value);
        ThemeService.Save(value);
    }

    partial void OnSelectedDensityModeChanged(DensityMode value)
    {
        DensityService.Apply(value);
        DensityService.Save(value);
    }

    partial void OnSelectedTextSizeChanged(TextSizeItem value)
    {
        // The guard skips a null selection, which a dropdown can send while it resets.
        if (value == null) return;
        DensityService.ApplyTextScale(value.Scale);
        DensityService.SaveTextScale(value.Scale);
    }

    partial void OnSelectedAccentSchemeItemChanged(AccentSchemeItem value)
    {
        AccentService.Apply(value.Scheme);
        AccentService.Save(value.Scheme);
    }

    /// <summary>
    /// The new folder is only saved here; nothing is applied to the running session.
    /// </summary>
    partial void OnDefaultLogFolderChanged(string value)
    {
        LogPathService.Save(value);
    }
}

/// <summary>Text-size preset shown in the dropdown and stored by the DensityService.</summary>
public sealed record TextSizeItem(string Label, double Scale)
{
    /// <summary>
    /// Returns the label, so a list that shows items through ToString shows the percentage text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One entry in the accent colour list: the <see cref="AccentScheme"/> it stands for plus
/// the brush it shows as a preview swatch in the dropdown.
/// </summary>
public sealed record AccentSchemeItem(AccentScheme Scheme, global::Avalonia.Media.IBrush Swatch);
