using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class SettingsViewModelTests
{
    private readonly RecordingSettingsService _service = new();
    private readonly ManualSaveTimer _timer = new();
    private readonly List<JaltatecSettings> _changed = [];

    private SettingsViewModel Create()
    {
        // LastSeenVersion is set so the tests can check that every save keeps it.
        var settings = new JaltatecSettings { LastSeenVersion = "1.2.0" };
        settings.Appearance.Theme = "dark";
        var display = new DisplayInfo(1, new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), 96, true);
        var viewModel = new SettingsViewModel(settings, [display], false, _service, _timer, "1.2.0", "/tmp/settings.json");
        viewModel.SettingsChanged += _changed.Add;
        return viewModel;
    }

    [Fact]
    public void AnEditIsAppliedAtOnceAndSavedOnceWhenTheTimerFires()
    {
        var viewModel = Create();

        // 40.4 is rounded to 40 and 120 is capped at 96. Each edit raises SettingsChanged at once,
        // but the save waits for the timer.
        viewModel.BarHeight = 40.4;
        viewModel.BarHeight = 120;

        Assert.Equal([40, 96], _changed.Select(settings => settings.Bar.Height));
        Assert.Empty(_service.Saved);
        _timer.Fire();
        var saved = Assert.Single(_service.Saved);
        Assert.Equal((96, "dark"), (saved.Bar.Height, saved.Appearance.Theme));
        // The version the "updated" notice compares with survives every save.
        Assert.Equal("1.2.0", saved.LastSeenVersion);
    }

    [Fact]
    public void RestoringACategoryResetsOnlyWhatItsPageEdits()
    {
        var viewModel = Create();
        viewModel.BarHeight = 50;
        viewModel.Theme = viewModel.ThemeOptions.Single(option => option.Value == "light");

        viewModel.SelectedCategory = viewModel.Categories.Single(category => category.Id == "bar");
        // Restoring the bar page resets the height to 32 and leaves the light theme.
        viewModel.RestoreDefaultsForSelectedCategory();
        _timer.Fire();
        Assert.Equal((32, "light", "1.2.0"), (_service.Saved[^1].Bar.Height, _service.Saved[^1].Appearance.Theme, _service.Saved[^1].LastSeenVersion));

        viewModel.SelectedCategory = viewModel.Categories.Single(category => category.Id == "appearance");
        // Restoring the appearance page resets the theme to "system" and leaves the height at 32.
        viewModel.RestoreDefaultsForSelectedCategory();
        _timer.Fire();
        Assert.Equal(("system", 32), (_service.Saved[^1].Appearance.Theme, _service.Saved[^1].Bar.Height));
        Assert.Equal("system", viewModel.Theme.Value);

        viewModel.RestoreDefaults();
        _timer.Fire();
        Assert.Equal("1.2.0", _service.Saved[^1].LastSeenVersion);
    }

    [Fact]
    public void AFailedSaveIsReportedAndKeptForTheNextFlush()
    {
        var viewModel = Create();
        _service.Fail = true;

        viewModel.Spacing = 4;
        _timer.Fire();
        // A failed save shows the localised saveError text.
        Assert.Equal(Strings.Get("catalog.settings.saveError"), viewModel.SaveError);

        _service.Fail = false;
        // The flush retries the edit that failed and clears the error.
        viewModel.FlushPendingSave();
        Assert.Equal(4, Assert.Single(_service.Saved).Appearance.Spacing);
        Assert.Empty(viewModel.SaveError);
    }
}
