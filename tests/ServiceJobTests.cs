/*
 * Runs each feature through the Harness's service against a fake catalogue that the constructor
 * fills with one pack: mod 101, file 7, barcode Maker.Robots. Tests that install go through
 * InstallPackAsync, which fails with the job's error text when the job does not complete.
 * Persistence is checked by calling _h.Start again and reading the service's state afterwards.
 * Cache expiry is forced by rewriting SavedAt in the search cache files rather than by waiting.
 */
using System.Text.Json.Nodes;
using TeldeTec.Api;
using TeldeTec.Downloads;
using TeldeTec.Models;
using TeldeTec.Persistence;

namespace TeldeTec.Tests;

/// <summary>One test per job of the core library, through the service as the mod's start-up builds it.</summary>
public sealed class ServiceJobTests : IDisposable
{
    private const string Barcode = "Maker.Robots";
    private readonly Harness _h = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with a fresh harness holding
    /// only the Robot Pack.
    /// </summary>
    public ServiceJobTests() => _h.Catalogue.Add(101, "Robot Pack", 7, TestCatalogue.PackZip(Barcode));

    public void Dispose() => _h.Dispose();

    private string PackFolder => Path.Combine(_h.Mods, Barcode);
    /// <summary>
    /// The sidecar sits next to the pack folder, named after the barcode with .manifest added.
    /// </summary>
    private string Sidecar => Path.Combine(_h.Mods, Barcode + ".manifest");

    private async Task InstallPackAsync()
    {
        var job = await _h.InstallAsync(101);
        // The job's error is passed as the assertion message, so a failed install reports why.
        Assert.True(job.State == DownloadState.Completed, job.Error);
    }

    /// <summary>Sets every cached search page back by two hours, past the 30-minute cache window.</summary>
    private void AgeSearchCache()
    {
        // Each file is parsed as a JSON object and only SavedAt is replaced, so the cached page
        // data stays as it was.
        foreach (var file in Directory.GetFiles(Path.Combine(_h.Options.DataDirectory, "cache", "search")))
        {
            var node = JsonNode.Parse(File.ReadAllText(file))!;
            node["SavedAt"] = DateTimeOffset.UtcNow.AddHours(-2);
            File.WriteAllText(file, node.ToJsonString());
        }
    }

    [Fact]
    public async Task Search_asks_the_catalogue_for_this_device_then_answers_from_the_cache()
    {
        // The first search must send one request to /v1/mods with android as platform and
        // tag=Avatar; the repeat is answered from cache, so the request count stays at one.
        var page = await _h.Service.SearchAsync(new ModSearchRequest("robot", "Avatar"));

        Assert.Equal(["Robot Pack"], page.Data.Select(mod => mod.Name));
        Assert.Equal(7, page.Data[0].Modfile!.Id);
        var request = Assert.Single(_h.Catalogue.Requests);
        Assert.Equal("android", request.Platform);
        Assert.Equal("/v1/mods", request.Uri.AbsolutePath);
        Assert.Contains("tag=Avatar", request.Uri.Query);

        await _h.Service.SearchAsync(new ModSearchRequest("robot", "Avatar"));
        Assert.Single(_h.Catalogue.Requests);
    }

    [Fact]
    public async Task Search_uses_an_older_cached_page_only_when_the_catalogue_fails()
    {
        await _h.Service.SearchAsync(new ModSearchRequest("robot"));
        AgeSearchCache();
        // Renaming the pack after the first search tells a fresh answer, Robot Pack II, apart from
        // the cached one.
        _h.Catalogue.Packs[0].Name = "Robot Pack II";

        // A stale page is not used while the catalogue answers.
        var fresh = await _h.Service.SearchAsync(new ModSearchRequest("robot"));
        Assert.Equal("Robot Pack II", fresh.Data.Single().Name);

        AgeSearchCache();
        _h.Catalogue.HostedFailure = 503;
        var offline = await _h.Service.SearchAsync(new ModSearchRequest("robot"));
        // The previous search saved a page already holding the new name; once aged and with the
        // host failing with 503, that stale page is returned.
        Assert.Equal("Robot Pack II", offline.Data.Single().Name);
        // Another search has no cached page to fall back on.
        await Assert.ThrowsAsync<ModIoException>(() => _h.Service.SearchAsync(new ModSearchRequest("dragon")));
    }

    [Fact]
    public async Task Installing_a_pack_puts_its_pallet_under_Mods_and_records_it()
    {
        await InstallPackAsync();

        Assert.True(File.Exists(Path.Combine(PackFolder, Barcode + ".pallet.json")));
        Assert.True(File.Exists(Path.Combine(PackFolder, "avatars.bundle")));
        Assert.True(File.Exists(Sidecar));
        Assert.Empty(Directory.GetFiles(_h.Options.DataDirectory, "*.part"));

        // Start runs start-up again, so the single record must come from saved state and name mod
        // 101, file 7 and the pack folder.
        _h.Start();
        var record = Assert.Single(_h.Service.Installed);
        Assert.Equal((101L, 7L, "Robot Pack"), (record.ModId, record.FileId, record.Name));
        Assert.Equal([PackFolder], record.InstalledDirectories);
    }

    [Fact]
    public async Task Uninstall_moves_the_pack_to_trash_and_undo_puts_it_back()
    {
        await InstallPackAsync();

        // Uninstall must remove both the folder and the sidecar and leave a trash path; undo
        // restores both and clears LastTrashed.
        var trashed = await _h.Service.UninstallAsync(101);

        Assert.False(Directory.Exists(PackFolder));
        Assert.False(File.Exists(Sidecar));
        Assert.True(Directory.Exists(trashed.Directories.Single().TrashPath));
        Assert.False(_h.Service.IsInstalled(101));

        var restored = await _h.Service.UndoLastUninstallAsync();

        Assert.Equal(101, restored.ModId);
        Assert.True(File.Exists(Path.Combine(PackFolder, Barcode + ".pallet.json")));
        Assert.True(File.Exists(Sidecar));
        Assert.True(_h.Service.IsInstalled(101));
        Assert.Null(_h.Service.LastTrashed);
    }

    [Fact]
    public async Task A_queued_deletion_is_finished_by_the_next_start()
    {
        await InstallPackAsync();
        await _h.Service.MarkAvatarEquippedAsync("Maker.Robots.Avatar.Rex");

        // Queuing keeps the folder on disk but marks the mod uninstalled and lists 101 as pending.
        await _h.Service.QueueDeletionAsync(101, null, null, false, ["Maker.Robots.Avatar.Rex"]);

        Assert.True(Directory.Exists(PackFolder));
        Assert.False(_h.Service.IsInstalled(101));
        Assert.Equal([101L], _h.Service.PendingDeletionModIds);

        _h.Start();

        Assert.Equal((1, 0), (_h.StartResult.Completed, _h.StartResult.Remaining));
        Assert.False(Directory.Exists(PackFolder));
        Assert.False(File.Exists(Sidecar));
        Assert.True(Directory.Exists(_h.Service.LastTrashed!.Directories.Single().TrashPath));
        Assert.Empty(_h.Service.PendingDeletionModIds);
        // Start finishes the one pending deletion, trashes the folder and, because the equipped
        // avatar was in the pack, clears LastEquippedAvatarBarcode to an empty string.
        Assert.Equal("", _h.Service.LastEquippedAvatarBarcode);
    }

    [Fact]
    public async Task Saving_the_api_key_writes_the_key_file_and_refuses_a_31_character_key()
    {
        var key = new string('a', 16) + new string('7', 16);

        // The leading spaces and trailing newline are trimmed before saving.
        await _h.Service.ConfigureApiKeyAsync("  " + key + "\n");

        Assert.Equal(key, File.ReadAllText(_h.Service.ApiKeyFilePath));
        // A 31-character key throws InvalidDataException and leaves both the saved file and
        // Options.ApiKey unchanged.
        await Assert.ThrowsAsync<InvalidDataException>(() => _h.Service.ConfigureApiKeyAsync(key[..31]));
        Assert.Equal(key, File.ReadAllText(_h.Service.ApiKeyFilePath));
        Assert.Equal(key, _h.Options.ApiKey);
    }

    [Fact]
    public async Task Favourites_are_kept_across_a_restart_and_listed_by_name()
    {
        _h.Catalogue.Add(102, "Alien Pack", 9, TestCatalogue.PackZip("Maker.Aliens"));
        await _h.Service.SetFavoriteAsync(101, true);
        await _h.Service.SetFavoriteAsync(102, true);
        await _h.Service.SetFavoriteAsync(999, true);   // no longer in the catalogue
        await _h.Service.SetFavoriteAsync(102, false);
        await _h.Service.SetFavoriteAsync(102, true);

        _h.Start();

        Assert.True(_h.Service.IsFavorite(101));
        // Mod 999 still counts, giving 3, and 102 ends as a favourite after being removed and
        // added back.
        Assert.Equal(3, _h.Service.FavoriteCount);
        var favourites = await _h.Service.GetFavoriteModsAsync();
        // Only mods found in the catalogue are listed, so 999 is absent and the rest are sorted by
        // name.
        Assert.Equal(["Alien Pack", "Robot Pack"], favourites.Select(mod => mod.Name));
    }

    [Fact]
    public async Task Saved_preferences_are_kept_across_a_restart_within_their_ranges()
    {
        _h.Service.Preferences.UseLeftWrist = false;
        _h.Service.Preferences.Use24HourClock = false;
        _h.Service.Preferences.HologramTheme = QuavaDorTheme.Emerald;
        _h.Service.Preferences.WatchScale = 9f;

        await _h.Service.SavePreferencesAsync();
        _h.Start();

        var saved = _h.Service.Preferences;
        Assert.False(saved.UseLeftWrist);
        Assert.False(saved.Use24HourClock);
        Assert.Equal(QuavaDorTheme.Emerald, saved.HologramTheme);
        // The saved WatchScale of 9 comes back as 1.6 after restart, the top of its range.
        Assert.Equal(1.6f, saved.WatchScale);
    }

    [Fact]
    public async Task The_update_check_reports_a_newer_file_in_the_catalogue()
    {
        await InstallPackAsync();

        var current = await _h.Service.CheckForUpdateAsync(101);
        Assert.False(current.UpdateAvailable);

        // Raising the catalogue's file id from 7 to 8 makes the installed file 7 out of date.
        _h.Catalogue.Packs[0].FileId = 8;
        var update = await _h.Service.CheckForUpdateAsync(101);

        Assert.True(update.UpdateAvailable);
        Assert.Equal((7L, 8L), (update.InstalledFileId, update.LatestFileId));
    }
}
