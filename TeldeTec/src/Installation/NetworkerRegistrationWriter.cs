/*
 * Records a mod.io install in the game's Mods directory: for each installed package folder it
 * rewrites modinfo.json, and for every pallet descriptor at that folder's top level it writes a
 * manifest named after the pallet barcode into the Mods root. WriteAsync drives the flow.
 * ValidateChild keeps each package under the root, ReadPalletAsync pulls the barcode, version and
 * author, and BuildManifest lays out a graph of objects linked by string refs. Every file goes
 * through WriteAtomicAsync, which writes a temp file and then moves it into place. The result
 * lists the manifest paths and barcodes written, plus a warning when a platform file is absent.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeldeTec.Configuration;
using TeldeTec.Downloads;
using TeldeTec.Models;

namespace TeldeTec.Installation;

/// <summary>Writes the Fusion/Networker streaming sidecars that must travel with a File ID.</summary>
public static class NetworkerRegistrationWriter
{
    /// <summary>
    /// Copied into every target object as its gameId.
    /// </summary>
    private const long GameId = TeldeTecOptions.BonelabGameId;
    /// <summary>
    /// Indented output is used for both modinfo.json and the pallet manifests.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Rewrites each pack's modinfo and writes one pallet manifest per pallet into the Mods directory.</summary>
    public static async Task<ModIoSharingMetadata> WriteAsync(ModIoMod mod, ModIoFile installedFile, ModIoFileResolver.PlatformFiles platformFiles, IReadOnlyList<string> installedDirectories, string modsDirectory, CancellationToken cancellationToken = default)
    {
        // The trailing separator is trimmed so that ValidateChild can append exactly one separator
        // when it builds the prefix it checks.
        string root = Path.GetFullPath(modsDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var sidecars = new List<string>();
        var pallets = new List<string>();
        foreach (string installedDirectory in installedDirectories)
        {
            // This throws before anything is written for a directory outside the root, but
            // manifests already written for earlier directories stay on disk.
            string package = ValidateChild(installedDirectory, root);
            await WriteModInfoAsync(package, mod, installedFile, platformFiles, cancellationToken).ConfigureAwait(false);
            // Only descriptors directly in the package folder are read, so each package yields
            // zero or more manifests.
            foreach (string palletPath in PalletManifestLocator.FindAll(package, SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PalletInfo pallet = await ReadPalletAsync(palletPath, cancellationToken).ConfigureAwait(false);
                // Manifests sit in the Mods root, not in the package. A later pallet with the same
                // barcode overwrites the earlier file, and both entries stay in the returned
                // lists.
                string manifestPath = Path.Combine(root, SafeFileName(pallet.Barcode) + ".manifest");
                // The package's first catalog_*.json is taken for every pallet in it. If there is
                // none, the path is built from the barcode and may not exist.
                string catalogPath = Directory.EnumerateFiles(package, "catalog_*.json", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? Path.Combine(package, "catalog_" + pallet.Barcode + ".json");
                JsonObject manifest = BuildManifest(pallet, palletPath, catalogPath, mod, installedFile, platformFiles);
                await WriteAtomicAsync(manifestPath, manifest, cancellationToken).ConfigureAwait(false);
                sidecars.Add(manifestPath);
                pallets.Add(pallet.Barcode);
            }
        }
        // When either platform file is missing, the message names PC whenever Windows is absent
        // and Quest otherwise.
        string? warning = platformFiles.Windows == null || platformFiles.Android == null
            ? "This pack has no active file for " + (platformFiles.Windows == null ? "PC" : "Quest") + "; Fusion sharing is disabled for that platform."
            : null;
        return new ModIoSharingMetadata { RegistrationVersion = 3, ModId = mod.Id, ModSlug = NonEmpty(mod.NameId, SafeSlug(mod.Name, mod.Id)), WindowsFileId = platformFiles.Windows?.Id, AndroidFileId = platformFiles.Android?.Id, SidecarManifestPaths = sidecars, PalletBarcodes = pallets, Warning = warning };
    }

    private static JsonObject BuildManifest(PalletInfo pallet, string palletPath, string catalogPath, ModIoMod mod, ModIoFile installedFile, ModIoFileResolver.PlatformFiles files)
    {
        var targets = new JsonObject();
        // Ids 1 and 2 are taken by the pallet manifest and the mod listing, so target ids start at
        // 3. With both platforms, pc is "3" and android is "4". With only Android, android is "3".
        int id = 3;
        string? pc = null, android = null;
        var objects = new JsonObject();
        if (files.Windows != null) { pc = (id++).ToString(CultureInfo.InvariantCulture); targets["pc"] = Ref(pc, "mod-target-modio#0"); }
        if (files.Android != null) { android = (id++).ToString(CultureInfo.InvariantCulture); targets["android"] = Ref(android, "mod-target-modio#0"); }
        string? primaryTarget = pc ?? android;
        // The networker key entry points at the same target object as pc, or as android when there
        // is no PC file. With neither file, targets stays empty.
        if (primaryTarget != null) targets[NetworkerKey(mod, installedFile)] = Ref(primaryTarget, "mod-target-modio#0");

        // Both dates get the same millisecond timestamp, written as a string.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        objects["1"] = new JsonObject {
            ["palletBarcode"] = pallet.Barcode,
            ["palletPath"] = Path.GetFullPath(palletPath),
            ["catalogPath"] = Path.GetFullPath(catalogPath),
            ["version"] = NonEmpty(pallet.Version, "0.0.0"),
            ["installedDate"] = now.ToString(CultureInfo.InvariantCulture),
            ["updateDate"] = now.ToString(CultureInfo.InvariantCulture),
            ["modListing"] = Ref("2", "mod-listing#0"),
            ["active"] = true,
            ["isa"] = Type("pallet-manifest#0")
        };
        objects["2"] = new JsonObject {
            ["barcode"] = pallet.Barcode,
            ["title"] = NonEmpty(mod.NameId, SafeSlug(mod.Name, mod.Id)),
            ["description"] = NonEmpty(mod.Summary, string.Empty),
            ["author"] = NonEmpty(mod.Author.DisplayName, NonEmpty(pallet.Author, "Unknown")),
            ["version"] = NonEmpty(installedFile.Version, "0.0.0"),
            ["thumbnailUrl"] = NonEmpty(mod.Logo.Thumbnail, string.Empty),
            ["targets"] = targets,
            ["isa"] = Type("mod-listing#0")
        };
        // These target ids match the ones stored in targets, so every ref in the listing resolves
        // to an object.
        if (files.Windows != null && pc != null) objects[pc] = Target(mod.Id, files.Windows.Id);
        if (files.Android != null && android != null) objects[android] = Target(mod.Id, files.Android.Id);
        // The root ref "1" is what ReadPalletAsync-style readers follow into objects.
        return new JsonObject { ["version"] = 2, ["root"] = Ref("1", "pallet-manifest#0"), ["objects"] = objects };
    }

    private static async Task WriteModInfoAsync(string package, ModIoMod mod, ModIoFile installedFile, ModIoFileResolver.PlatformFiles files, CancellationToken cancellationToken)
    {
        // Unlike NetworkerKey, empty tag names are kept here as empty strings.
        var tags = new JsonArray(mod.Tags.Select(tag => (JsonNode)Sanitize(tag.Name)).ToArray());
        var json = new JsonObject {
            ["isValidMod"] = true,
            ["downloading"] = false,
            ["mature"] = mod.MaturityOption != 0,
            ["isTracked"] = true,
            ["modId"] = NonEmpty(mod.NameId, SafeSlug(mod.Name, mod.Id)),
            ["thumbnailLink"] = NonEmpty(mod.Logo.Thumbnail, string.Empty),
            ["modName"] = NonEmpty(mod.Name, "Avatar Pack"),
            ["modSummary"] = NonEmpty(mod.Summary, string.Empty),
            ["fileName"] = NonEmpty(installedFile.Filename, "modfile.zip"),
            ["windowsDownloadLink"] = files.Windows?.Download.BinaryUrl ?? "nothing",
            ["androidDownloadLink"] = files.Android?.Download.BinaryUrl ?? "nothing",
            ["directDownloadLink"] = "nothing",
            ["modDownloadPercentage"] = 100,
            ["numericalId"] = mod.Id.ToString(CultureInfo.InvariantCulture),
            ["version"] = NonEmpty(installedFile.Version, "0.0.0"),
            ["tags"] = tags,
            ["author"] = NonEmpty(mod.Author.DisplayName, "Unknown"),
            ["structureVersion"] = 4,
            ["temp"] = false
        };
        await WriteAtomicAsync(Path.Combine(package, "modinfo.json"), json, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<PalletInfo> ReadPalletAsync(string path, CancellationToken cancellationToken)
    {
        // This throws InvalidDataException when the file parses to null, when the object named by
        // root.ref (default "1") is absent, or when its barcode is blank after trimming.
        JsonNode? root = JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
        if (root == null) throw new InvalidDataException("The pallet manifest is empty.");
        string rootRef = root["root"]?["ref"]?.GetValue<string>() ?? "1";
        JsonNode? rootObject = root["objects"]?[rootRef];
        if (rootObject == null) throw new InvalidDataException("The pallet root is missing.");
        string barcode = rootObject["barcode"]?.GetValue<string>()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(barcode)) throw new InvalidDataException("The pallet barcode is missing.");
        return new PalletInfo(barcode, rootObject["version"]?.GetValue<string>() ?? "0.0.0", rootObject["author"]?.GetValue<string>() ?? "Unknown");
    }

    /// <summary>
    /// Builds a semicolon-separated key. For example, maturity 0, size 1234, file "a;b.zip", name
    /// "Pack" and tag "x" give "networker;False;False;1234;a b.zip;4;Pack;1;x". Sanitize turns
    /// inner semicolons into spaces so the field count stays fixed.
    /// </summary>
    private static string NetworkerKey(ModIoMod mod, ModIoFile file)
    {
        string[] tags = mod.Tags.Select(tag => Sanitize(tag.Name)).Where(tag => tag.Length > 0).ToArray();
        return string.Concat($"networker;{mod.MaturityOption != 0};False;{file.FileSize};{Sanitize(file.Filename)};4;{Sanitize(mod.Name)};{tags.Length}", tags.Length == 0 ? string.Empty : ";" + string.Join(";", tags));
    }

    private static JsonObject Ref(string value, string type) => new() { ["ref"] = value, ["type"] = type };
    private static JsonObject Type(string type) => new() { ["type"] = type };
    private static JsonObject Target(long modId, long fileId) => new() { ["thumbnailOverride"] = string.Empty, ["gameId"] = GameId, ["modId"] = modId, ["modfileId"] = fileId, ["isa"] = Type("mod-target-modio#0") };
    private static string NonEmpty(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    /// <summary>
    /// "My Pack!" becomes "my-pack-" and then "my-pack". Runs are not collapsed, so "My  Pack"
    /// gives "my--pack". A name with no letters or digits falls back to "quavador-mod-" plus the
    /// id.
    /// </summary>
    private static string SafeSlug(string? name, long modId)
    {
        var value = new string((name ?? string.Empty).Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        return value.Length == 0 ? "quavador-mod-" + modId.ToString(CultureInfo.InvariantCulture) : value;
    }
    private static string Sanitize(string? value) => (value ?? string.Empty).Replace(';', ' ').Trim();
    /// <summary>
    /// Each character the platform forbids in file names becomes '_'. For example, the barcode
    /// "A/B" gives "A_B".
    /// </summary>
    private static string SafeFileName(string value) => string.Concat(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
    /// <summary>
    /// The candidate must start with root plus a separator, compared case-insensitively. This
    /// rejects the root itself and siblings such as "ModsOld", and it returns the normalized path.
    /// </summary>
    private static string ValidateChild(string path, string root)
    {
        string candidate = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("An installed directory is outside BONELAB's Mods directory.");
        return candidate;
    }
    /// <summary>
    /// The target is replaced only after the full text is written. If writing or the move fails, or
    /// the call is cancelled, the finally block removes the leftover temp file. After a successful
    /// move the temp file no longer exists.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, JsonNode value, CancellationToken cancellationToken)
    {
        string temp = path + ".quavador.tmp";
        try
        {
            await File.WriteAllTextAsync(temp, value.ToJsonString(JsonOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Version and Author are already defaulted by ReadPalletAsync, and Barcode is trimmed and
    /// non-blank.
    /// </summary>
    private sealed record PalletInfo(string Barcode, string Version, string Author);
}
