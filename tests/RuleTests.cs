/*
 * Each test sets up one bad case on a Harness, disposed at the end, that provides a root and Mods
 * folder, options, a service and a fake catalogue recording every request. It then checks both the
 * error raised and what is left on disk or sent over the network. Installer tests write a zip with
 * TestCatalogue and call SafeModInstaller.InstallAsync directly; download tests add a pack to the
 * catalogue, alter its fields and run the harness's install, checking the job with
 * AssertNothingInstalled; API tests set HostedFailure and count requests sent to the direct host.
 */
using System.Web;
using TeldeTec.Api;
using TeldeTec.Downloads;
using TeldeTec.Installation;

namespace TeldeTec.Tests;

/// <summary>The safety rules and error paths the download, install and catalogue jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Host of the direct API; the fallback tests count requests sent to it.
    /// </summary>
    private const string Direct = "g-3809.modapi.io";

    /// <summary>
    /// A failed job must leave no pack folder under Mods, no installed record for its mod and no
    /// leftover .part file in the data directory.
    /// </summary>
    private static void AssertNothingInstalled(Harness h, DownloadJob job, string barcode)
    {
        Assert.Equal(DownloadState.Failed, job.State);
        Assert.False(Directory.Exists(Path.Combine(h.Mods, barcode)));
        Assert.False(h.Service.IsInstalled(job.Mod.Id));
        Assert.Empty(Directory.GetFiles(h.Options.DataDirectory, "*.part"));
    }

    [Theory]
    [InlineData("Pack/tools/run.sh", 0)]   // a blocked file type
    [InlineData("../outside.txt", 0)]      // a path leaving the target (zip-slip)
    [InlineData("Pack/link", 0xA1FF)]      // a symbolic link
    public async Task The_installer_refuses_blocked_files_and_paths_leaving_the_target(string entry, int unixMode)
    {
        using var h = new Harness();
        var zip = Path.Combine(h.Root, "pack.zip");
        // unixMode is applied to the archive's entries; 0xA1FF is the Unix mode of a symbolic link
        // with all permissions (0xA000 plus 0777).
        File.WriteAllBytes(zip, TestCatalogue.Zip(unixMode,
            ("Pack/Pack.pallet.json", TestCatalogue.Pallet("Maker.Pack")), (entry, "payload")));

        await Assert.ThrowsAsync<InvalidDataException>(() => new SafeModInstaller(h.Options).InstallAsync(zip, 5));

        // Neither Mods nor anywhere under the root may gain a file, which covers the zip-slip case
        // where outside.txt would be written above the target.
        Assert.Empty(Directory.EnumerateFileSystemEntries(h.Mods));
        Assert.Empty(Directory.GetFiles(h.Root, "outside.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task The_installer_refuses_an_archive_over_the_extracted_size_limit_even_if_it_understates_its_sizes()
    {
        using var h = new Harness(maxExtracted: 1000);
        var zip = Path.Combine(h.Root, "pack.zip");
        // The archive's declared sizes are made to look small, so the 1200-byte bundle must be
        // caught against the 1000-byte limit while extracting, not from the headers.
        File.WriteAllBytes(zip, TestCatalogue.UnderstateSizes(TestCatalogue.PackZip("Maker.Big", bundleBytes: 1200)));

        await Assert.ThrowsAsync<InvalidDataException>(() => new SafeModInstaller(h.Options).InstallAsync(zip, 5));

        Assert.Empty(Directory.EnumerateFileSystemEntries(h.Mods));
    }

    [Fact]
    public async Task An_update_whose_manifests_are_unchanged_but_whose_content_differs_replaces_the_package()
    {
        using var h = new Harness();
        var (first, update) = (Path.Combine(h.Root, "first.zip"), Path.Combine(h.Root, "update.zip"));
        File.WriteAllBytes(first, TestCatalogue.PackZip("Maker.Pack"));
        File.WriteAllBytes(update, TestCatalogue.PackZip("Maker.Pack", bundleBytes: 80));
        var installer = new SafeModInstaller(h.Options);

        await installer.InstallAsync(first, 5);
        await installer.InstallAsync(update, 5);

        Assert.Equal(80, new FileInfo(Path.Combine(h.Mods, "Maker.Pack", "avatars.bundle")).Length);
    }

    [Theory]
    [InlineData("declared")]   // the catalogue declares a file over the limit: nothing is fetched
    [InlineData("streamed")]   // the catalogue understates it and the host sends it without a length
    public async Task A_download_over_the_size_limit_fails_and_leaves_nothing(string how)
    {
        using var h = new Harness(maxDownload: 1000);
        var pack = h.Catalogue.Add(101, "Big Pack", 7, TestCatalogue.PackZip("Maker.Big", bundleBytes: 1500));
        // In the streamed case the catalogue claims 500 bytes, under the limit, and the host sends
        // no length, so only counting bytes during the download can catch the larger pack.
        if (how == "streamed") (pack.Size, pack.StreamWithoutLength) = (500, true);

        var job = await h.InstallAsync(101);

        AssertNothingInstalled(h, job, "Maker.Big");
        Assert.Contains("limit", job.Error);
        // The declared case must fail before any request to cdn.test; the streamed case makes
        // exactly one.
        Assert.Equal(how == "declared" ? 0 : 1, h.Catalogue.CountTo("cdn.test"));
    }

    [Fact]
    public async Task A_download_whose_md5_differs_from_the_catalogue_is_not_installed()
    {
        using var h = new Harness();
        h.Catalogue.Add(101, "Robot Pack", 7, TestCatalogue.PackZip("Maker.Robots")).Md5 = new string('0', 32);

        var job = await h.InstallAsync(101);

        AssertNothingInstalled(h, job, "Maker.Robots");
        Assert.Contains("MD5", job.Error);
    }

    [Theory]
    [InlineData("windows", 1, 0, "Standalone Quest")]   // no file for this device
    [InlineData("android", 0, 0, "virus scanning")]     // the scan has not finished
    [InlineData("android", 1, 1, "harmful")]            // the scan flagged the file
    public async Task Only_scanned_files_for_this_device_are_downloaded(string platform, int virusStatus, int virusPositive, string error)
    {
        using var h = new Harness();
        var pack = h.Catalogue.Add(101, "Robot Pack", 7, TestCatalogue.PackZip("Maker.Robots"));
        (pack.Platform, pack.VirusStatus, pack.VirusPositive) = (platform, virusStatus, virusPositive);

        var job = await h.InstallAsync(101);

        AssertNothingInstalled(h, job, "Maker.Robots");
        Assert.Contains(error, job.Error);
        // None of these cases may fetch the file: the checks run on catalogue data, so no request
        // reaches cdn.test.
        Assert.Equal(0, h.Catalogue.CountTo("cdn.test"));
    }

    [Theory]
    [InlineData(503, true)]    // a server error
    [InlineData(0, true)]      // the service is unreachable
    [InlineData(404, false)]   // a real answer: no such mod
    public async Task Hosted_failures_fall_back_to_the_direct_api_only_for_outages(int hostedFailure, bool fallsBack)
    {
        using var h = new Harness();
        h.Catalogue.Add(101, "Robot Pack", 7, TestCatalogue.PackZip("Maker.Robots"));
        // A 32-character key; once configured, outages may be retried against the direct API.
        var key = "0123456789abcdefABCDEF0123456789";
        await h.Service.ConfigureApiKeyAsync(key);
        h.Catalogue.HostedFailure = hostedFailure;

        // 503 and 0 must lead to exactly one direct request carrying the key as the api_key query
        // value and android as platform; 404 must surface as a ModIoException with no direct
        // request.
        if (fallsBack)
        {
            Assert.Equal("Robot Pack", (await h.Service.GetModDetailsAsync(101)).Name);
            var direct = Assert.Single(h.Catalogue.Requests, r => r.Uri.Host == Direct);
            Assert.Equal(key, HttpUtility.ParseQueryString(direct.Uri.Query)["api_key"]);
            Assert.Equal("android", direct.Platform);
        }
        else
        {
            var failure = await Assert.ThrowsAsync<ModIoException>(() => h.Service.GetModDetailsAsync(101));
            Assert.Equal(404, failure.StatusCode);
            Assert.Equal(0, h.Catalogue.CountTo(Direct));
        }
    }

    [Fact]
    public async Task Without_a_key_a_hosted_outage_is_reported_as_the_service_being_unavailable()
    {
        using var h = new Harness();
        h.Catalogue.HostedFailure = 503;

        // With no key there is no fallback: the 503 becomes a ModIoException saying the service is
        // temporarily unavailable, keeping the status code and the original ModIoException as
        // inner exception.
        var failure = await Assert.ThrowsAsync<ModIoException>(() => h.Service.GetModDetailsAsync(101));

        Assert.Contains("temporarily unavailable", failure.Message);
        Assert.Equal(503, failure.StatusCode);
        Assert.IsType<ModIoException>(failure.InnerException);
        Assert.Equal(0, h.Catalogue.CountTo(Direct));
    }
}
