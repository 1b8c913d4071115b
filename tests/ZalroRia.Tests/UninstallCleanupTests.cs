using ZalroRia.Utils;

namespace ZalroRia.Tests;

public class UninstallCleanupTests
{
    [Fact]
    public void RemovesOnlyThisProgramsSettingsFoldersAndTheRememberedToken()
    {
        using var local = new TempFolder();
        string[] removed = { "ZalroRia", "ZalroRia_Url_abc", "NorroVo/ZalroRia.exe_Url_def" };
        // ZalroRiaOld shares the prefix yet must survive, so removal cannot match by prefix alone.
        string[] kept = { "ZalroRiaOld", "OtherApp", "NorroVo/Unrelated" };
        foreach (var folder in removed.Concat(kept))
            Directory.CreateDirectory(Path.Combine(local.Path, folder));

        UninstallCleanup.RemoveUserSettingsFolders(local.Path);

        Assert.All(removed, folder => Assert.False(Directory.Exists(Path.Combine(local.Path, folder))));
        Assert.All(kept, folder => Assert.True(Directory.Exists(Path.Combine(local.Path, folder))));

        var store = new MemoryCredentialStore();
        store.Save("ZalroRia\\token", "switch", "secret");
        UninstallCleanup.RemovePersistedCredential(store);
        // Only the "ZalroRia\\token" entry is expected to be removed.
        Assert.False(store.Exists("ZalroRia\\token"));
    }
}
