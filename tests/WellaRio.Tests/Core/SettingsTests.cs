/*
 * Checks that loading settings falls back to defaults both when the file is missing and when it
 * holds broken JSON, and that only the second case is reported through LoadProblem. It also checks
 * that the validator flags a relative folder and an unusable update address.
 */
using WellaRio.Configuration;
using Xunit;

namespace WellaRio.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void MissingFileGivesDefaultsAndBrokenFileAlsoGivesTheProblem()
    {
        using var temp = new TempFolder();
        var paths = new AppPaths(temp.Path);
        var store = new SettingsStore(paths);

        var missing = store.Load();
        Assert.Null(store.LoadProblem);
        Assert.Equal(Path.Combine(temp.Path, "output"), missing.General.OutputDirectory);

        File.WriteAllText(paths.SettingsFile, "{ not json");
        var broken = store.Load();
        // A broken file still yields the default values, compared here through the workspace
        // folder, but LoadProblem names the file that failed.
        Assert.Contains(paths.SettingsFile, store.LoadProblem);
        Assert.Equal(missing.Recovery.WorkspaceDirectory, broken.Recovery.WorkspaceDirectory);
    }

    [Fact]
    public void ValidatorRefusesARelativeFolderAndABadAddress()
    {
        var settings = AppSettings.CreateDefault(new AppPaths(Path.GetTempPath()));
        Assert.Empty(SettingsValidator.Validate(settings));

        settings.Recovery.TemporaryDirectory = "relative/temp";
        settings.Updates.UpdateUrl = "not a url";
        var errors = SettingsValidator.Validate(settings).ToList();

        // There is one error for each bad field, and the folder error quotes the relative path it
        // refused.
        Assert.Equal(2, errors.Count);
        Assert.Contains(errors, e => e.Contains("relative/temp"));
    }
}
