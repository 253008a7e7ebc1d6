using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;
using J2534RamLogger.Core;

namespace J2534RamLogger.Tests;

/// <summary>The licence gate, the platform choice and the appearance settings.</summary>
public class StartupTests
{
    [AvaloniaFact]
    public async Task EmptyKeyIsRejectedWithoutCallingTheServer()
    {
        using var server = Env.StartVendor();
        var vm = new ActivationViewModel { Key = "   " };
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("Enter a license key.", vm.ErrorMessage);
        Assert.Empty(server.Requests);
    }

    [AvaloniaFact]
    public async Task TypedKeyIsRefusedByTheVendorAndTheMessageShows()
    {
        using var server = Env.StartVendor();
        var vm = new ActivationViewModel();
        var win = new ActivationWindow { DataContext = vm };
        win.Show();
        var box = win.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "KeyBox");
        box.Focus();
        win.KeyTextInput("ABCD-1234-EFGH");
        win.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await Env.Until(() => vm.ErrorMessage != null && !vm.Busy);

        Assert.False(vm.Activated);
        Assert.Equal("This licence key is not valid.", vm.ErrorMessage);
        Assert.Contains(win.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.ErrorMessage && t.IsEffectivelyVisible);
        Assert.Contains("POST /api/licence/activate", server.Requests);
        Assert.Null(LicenseClient.StoredKeyMasked());
        win.Close();
    }

    [AvaloniaFact]
    public async Task SilentCheckAtStartIsRefusedAndAsksToActivate()
    {
        using var server = Env.StartVendor();
        var vm = new ActivationViewModel();
        await vm.TrySilentAsync();
        Assert.False(vm.Activated);
        // No key is stored, so the window asks for one instead of blocking it with a notice.
        Assert.False(LicenceNoticeService.Instance.IsVisible);
        Assert.Equal("Enter your license key to activate this copy.", vm.ErrorMessage);
        Assert.False(FeatureGate.Has(Feature.BasicLogging));
    }

    [AvaloniaFact]
    public void LicenceNoticeRules()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        LicenceNotice N(LicenseResult r) => LicenceNotice.Compute(r, now);

        Assert.Equal(NoticeLevel.Blocking, N(new() { Status = "expired", Message = "Ended." }).Level);
        Assert.StartsWith("Ended.\n", N(new() { Status = "expired", Message = "Ended." }).Message);
        Assert.Equal("Check the date and time", N(new() { Status = "clock" }).Title);
        Assert.Equal(NoticeLevel.None, N(new() { Status = "other" }).Level);
        // Offline grace within 48 h warns and wins over a near expiry.
        var grace = N(new() { Allowed = true, Offline = true, GraceEndsUtc = now.AddHours(48), ExpiryUtc = now.AddDays(3) });
        Assert.Equal(("Connect to the internet soon", true), (grace.Title, grace.CanRetry));
        Assert.Equal(NoticeLevel.None, N(new() { Allowed = true, Offline = true, GraceEndsUtc = now.AddHours(49) }).Level);
        var expiry = N(new() { Allowed = true, ExpiryUtc = now.AddDays(10).AddHours(5) });
        Assert.Contains("10 days left", expiry.Message);
        Assert.Equal(NoticeLevel.None, N(new() { Allowed = true, Tier = "dev", ExpiryUtc = now.AddDays(1) }).Level);

        // A dismissed warning stays hidden; a blocking one can't be dismissed.
        var svc = LicenceNoticeService.Instance;
        svc.Now = () => now;
        svc.Show(new() { Allowed = true, ExpiryUtc = now.AddDays(2) });
        svc.DismissCommand.Execute(null);
        svc.Show(new() { Allowed = true, ExpiryUtc = now.AddDays(1) });
        Assert.False(svc.IsVisible);
        svc.Show(new() { Status = "grace" });
        Assert.True(svc.IsVisible);
        svc.DismissCommand.Execute(null);
        Assert.True(svc.IsVisible);
    }

    [Fact]
    public void FeatureGateDeniesByDefaultAndFollowsTheLicence()
    {
        FeatureGate.Configure("", "", false);
        Assert.False(FeatureGate.Has(Feature.Flash));
        Assert.False(FeatureGate.HasBrand("vag"));

        FeatureGate.Configure("BasicLogging, faultcodes;EthernetOnly", "vag,BMW", false);
        Assert.True(FeatureGate.Has(Feature.FaultCodes));
        Assert.True(FeatureGate.Has(Feature.BasicLogging));
        Assert.False(FeatureGate.Has(Feature.Flash));
        Assert.True(FeatureGate.HasBrand("bmw"));
        Assert.False(FeatureGate.HasBrand("porsche"));
        Assert.True(FeatureGate.RestrictToEthernetOnly);

        FeatureGate.Configure("", "", true);
        Assert.True(FeatureGate.Has(Feature.Security) && FeatureGate.HasBrand("toyota"));
        Assert.False(FeatureGate.RestrictToEthernetOnly);
        FeatureGate.Configure("", "", false);
    }

    [AvaloniaFact]
    public void PlatformChoicePersistsAndLockedBrandsDoNothing()
    {
        FeatureGate.Configure("", "bmw", false);
        var vm = new PlatformPickerViewModel();
        vm.ChooseVagCommand.Execute(null);
        Assert.Null(vm.ChosenMake);

        vm.ChooseBmwCommand.Execute(null);
        Assert.Equal(Make.Bmw, vm.ChosenMake);
        Assert.True(AppPlatform.IsBmw && AppPlatform.Chosen);
        var next = new PlatformPickerViewModel();
        Assert.True(next.IsLastBmw);
        Assert.Equal("Last used: BMW", next.LastMakeHint);
        FeatureGate.Configure("", "", false);
    }

    [AvaloniaFact]
    public void AppearanceSettingsPersistAndApply()
    {
        var vm = new AppearanceViewModel();
        vm.SelectedThemeMode = ThemeMode.Light;
        vm.SelectedDensityMode = DensityMode.Compact;
        vm.SelectedAccentSchemeItem = vm.AccentSchemes.Single(a => a.Scheme == AccentScheme.Green);
        vm.DefaultLogFolder = "/tmp/mylogs";

        var app = Application.Current!;
        Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
        Assert.True(app.TryGetResource("AppRowFontSize", null, out var size) && (double)size! < 10);
        Assert.Equal(AccentService.PreviewColor(AccentScheme.Green), app.Resources["SystemAccentColor"]);

        var again = new AppearanceViewModel();
        Assert.Equal(ThemeMode.Light, again.SelectedThemeMode);
        Assert.Equal(DensityMode.Compact, again.SelectedDensityMode);
        Assert.Equal(AccentScheme.Green, again.SelectedAccentSchemeItem.Scheme);
        Assert.Equal("/tmp/mylogs", again.DefaultLogFolder);

        vm.SelectedAccentSchemeItem = vm.AccentSchemes.Single(a => a.Scheme == AccentScheme.Blue);
        Assert.False(app.Resources.ContainsKey("SystemAccentColor"));
    }
}
