/*
 * Installs a mod zip as a transaction. Each entry is checked and extracted into a private staging
 * folder, and the folders holding pallet manifests are found. Each one is then moved into the mods
 * directory, with any different existing folder first moved aside into a backup. If any step
 * fails, the moves already made are undone in reverse order. Staging and backup folders are named
 * per transaction and sit beside the mods directory. Leftovers from an interrupted run are
 * recovered or removed before each new install starts.
 */
using TeldeTec.Configuration;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
namespace TeldeTec.Installation;

/// <summary>
/// Safely extracts a downloaded mod archive and installs each Pallet package into
/// its own UserData\Mods child directory.
/// </summary>
public sealed class SafeModInstaller
{
    /// <summary>
    /// Extraction compares extensions without regard to case, so ".EXE" and ".exe" are both
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> BlockedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".jar", ".sh", ".so", ".dylib"
        };

    private readonly TeldeTecOptions _options;

    public SafeModInstaller(TeldeTecOptions options)
    {
        _options = options;
    }

    public async Task<IReadOnlyList<string>> InstallAsync(
        string zipPath,
        long modId,
        CancellationToken cancellationToken = default)
    {
        var modsRoot = EnsureDirectory(_options.ModsDirectory);
        var transactionId = $"{modId}-{Guid.NewGuid():N}";
        // Trimming first keeps a trailing separator from making the mods path its own parent;
        // "C:\Game\Mods\" becomes "C:\Game\Mods" with parent "C:\Game", where the staging and
        // backup folders are placed.
        var sharedTransactionRoot = Path.GetDirectoryName(modsRoot.TrimEnd(Path.DirectorySeparatorChar))!;
        var stagingBase = Path.Combine(sharedTransactionRoot, ".teldetec-staging");
        var backupBase = Path.Combine(sharedTransactionRoot, ".teldetec-backups");
        // Recovery runs before stale staging is deleted and before this transaction creates its
        // own folders, so earlier backups are put back before new moves touch the mods directory.
        RecoverInterruptedTransactions(modsRoot, backupBase);
        DeleteStaleStaging(stagingBase);

        var stagingRoot = Path.Combine(stagingBase, transactionId);
        var backupRoot = Path.Combine(backupBase, transactionId);
        Directory.CreateDirectory(stagingRoot);
        // Stays true only while a rollback is running, which lets the finally block tell a
        // completed rollback from one that threw partway.
        var rollingBack = false;

        try
        {
            await ExtractValidatedAsync(zipPath, stagingRoot, cancellationToken).ConfigureAwait(false);
            var packageRoots = FindPackageRoots(stagingRoot);
            if (packageRoots.Count == 0)
            {
                throw new InvalidDataException("The archive has no pallet manifest (pallet.json or *.pallet.json) and is not a BONELAB content mod.");
            }

            // The backup root is created only after the archive is known to contain a package, and
            // only once for the whole transaction.
            Directory.CreateDirectory(backupRoot);

            var installed = new List<string>();
            var committed = new List<(string Destination, string? Backup)>();
            try
            {
                foreach (var packageRoot in packageRoots)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A manifest at the archive root leaves no folder to take a name from, so one
                    // is derived from the manifest name or the mod id.
                    var folderName = string.Equals(packageRoot, stagingRoot, StringComparison.OrdinalIgnoreCase)
                        ? RootPackageFolderName(stagingRoot, modId)
                        : Path.GetFileName(packageRoot.TrimEnd(Path.DirectorySeparatorChar));
                    ValidateFolderName(folderName);

                    var destination = Path.Combine(modsRoot, folderName);
                    string? backup = null;
                    if (Directory.Exists(destination))
                    {
                        // An identical installed copy is reported as installed but never added to
                        // the committed list, so a rollback leaves it where it is.
                        if (PackagesAreEquivalent(packageRoot, destination))
                        {
                            installed.Add(destination);
                            continue;
                        }

                        backup = Path.Combine(backupRoot, folderName);
                        Directory.Move(destination, backup);
                    }

                    try
                    {
                        Directory.Move(packageRoot, destination);
                        committed.Add((destination, backup));
                    }
                    catch
                    {
                        // Restores this package's backup when its own move failed, because it is
                        // not yet in the committed list that the outer rollback walks.
                        if (backup is not null && Directory.Exists(backup) && !Directory.Exists(destination))
                            Directory.Move(backup, destination);
                        throw;
                    }
                    installed.Add(destination);
                }
                return installed;
            }
            catch
            {
                rollingBack = true;
                // Undoes the committed moves newest first, deleting each new folder and moving its
                // backup back; a package that had no earlier copy is just removed.
                for (var index = committed.Count - 1; index >= 0; index--)
                {
                    var (destination, backup) = committed[index];
                    if (Directory.Exists(destination))
                        Directory.Delete(destination, recursive: true);
                    if (backup is not null && Directory.Exists(backup))
                        Directory.Move(backup, destination);
                }
                rollingBack = false;
                throw;
            }
        }
        finally
        {
            TryDeleteDirectory(stagingRoot);
            // After a commit or a full rollback the backups are no longer needed; a rollback that
            // threw leaves them for RecoverInterruptedTransactions at the next install.
            if (!rollingBack) TryDeleteDirectory(backupRoot);
        }
    }

    private async Task ExtractValidatedAsync(
        string zipPath,
        string destination,
        CancellationToken cancellationToken)
    {
        await using var zipStream = File.OpenRead(zipPath);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: false);
        long extractedBytes = 0;
        // The trailing separator makes the prefix test match whole folders only, so a target in a
        // sibling such as "...\abc-evil" does not pass for staging root "...\abc".
        var destinationPrefix = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSymbolicLink(entry)) throw new InvalidDataException($"Archive contains a symbolic link: {entry.FullName}");

            // Resolves any "..", so an entry such as "../../x.txt" lands outside the prefix and is
            // rejected before anything is written.
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!target.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Archive path escapes the install directory: {entry.FullName}");

            // An empty entry name marks a directory entry, which only creates the folder.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            if (BlockedExtensions.Contains(Path.GetExtension(entry.Name)))
                throw new InvalidDataException($"Archive contains blocked executable content: {entry.FullName}");

            // Counts the size each entry declares before extracting it, and checked arithmetic
            // turns an overflowing sum into an exception instead of a wrapped value.
            extractedBytes = checked(extractedBytes + entry.Length);
            if (extractedBytes > _options.MaximumExtractedBytes)
                throw new InvalidDataException("Archive exceeds the configured extracted-size limit.");

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input = entry.Open();
            // CreateNew throws when the target already exists, so two entries that resolve to the
            // same path stop the install instead of overwriting.
            await using var output = new FileStream(
                target,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            var buffer = new byte[128 * 1024];
            long writtenForEntry = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0) break;
                writtenForEntry = checked(writtenForEntry + read);
                // Recomputes the total from the bytes actually written, because an entry can
                // expand past its declared length; with a limit of 100, 60 earlier bytes and an
                // entry declaring 30, the sum 60 + written exceeds the limit once more than 40
                // bytes are written.
                if (extractedBytes - entry.Length + writtenForEntry > _options.MaximumExtractedBytes)
                {
                    throw new InvalidDataException("Archive exceeds the configured extracted-size limit.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    private static List<string> FindPackageRoots(string stagingRoot)
    {
        // Every directory holding at least one manifest becomes a candidate root, counted once
        // however many manifests it has.
        var roots = PalletManifestLocator.FindAll(stagingRoot, SearchOption.AllDirectories)
            .Select(path => Path.GetDirectoryName(path)!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Ignore embedded child packages that are already represented by a higher root.
        return roots.Where(candidate => !roots.Any(other =>
            !string.Equals(candidate, other, StringComparison.OrdinalIgnoreCase) &&
            candidate.StartsWith(other + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// A single "&lt;name&gt;.pallet.json" at the root names the folder; otherwise it falls back to
    /// an id-based name, for example "QuavaDor.Modio.42".
    /// </summary>
    private static string RootPackageFolderName(string stagingRoot, long modId)
    {
        // The plain "pallet.json" is left out, so only a "<name>.pallet.json" can supply the name.
        var rootManifestNames = PalletManifestLocator.FindAll(stagingRoot, SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(name => name is not null && !name.Equals("pallet.json", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Falls back to the id-based name when there is no named root manifest or several of them,
        // or when the derived name is blank or holds characters not allowed in a file name.
        if (rootManifestNames.Length == 1 &&
            rootManifestNames[0]! is var manifestName &&
            manifestName[..^ ".pallet.json".Length] is var packageName &&
            !string.IsNullOrWhiteSpace(packageName) &&
            packageName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
        {
            return packageName;
        }

        return $"QuavaDor.Modio.{modId}";
    }

    /// <summary>
    /// Compares every file in the package; any I/O or access error counts as different, so the
    /// package gets replaced.
    /// </summary>
    private static bool PackagesAreEquivalent(string candidateRoot, string installedRoot)
    {
        try
        {
            // Both listings are sorted by relative path with the same case-insensitive order, so
            // files at equal indexes can be compared pair by pair.
            var candidateFiles = Directory.EnumerateFiles(candidateRoot, "*", SearchOption.AllDirectories)
                .Select(path => (Relative: Path.GetRelativePath(candidateRoot, path), Path: path))
                .OrderBy(item => item.Relative, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var installedFiles = Directory.EnumerateFiles(installedRoot, "*", SearchOption.AllDirectories)
                .Select(path => (Relative: Path.GetRelativePath(installedRoot, path), Path: path))
                .OrderBy(item => item.Relative, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // An empty candidate never counts as a match.
            if (candidateFiles.Length == 0 || candidateFiles.Length != installedFiles.Length)
                return false;

            for (var index = 0; index < candidateFiles.Length; index++)
            {
                if (!candidateFiles[index].Relative.Equals(installedFiles[index].Relative, StringComparison.OrdinalIgnoreCase))
                    return false;

                var candidateInfo = new FileInfo(candidateFiles[index].Path);
                var installedInfo = new FileInfo(installedFiles[index].Path);
                // The cheap length check rejects most differing pairs before any bytes are read.
                if (candidateInfo.Length != installedInfo.Length ||
                    !FilesEqual(candidateFiles[index].Path, installedFiles[index].Path))
                    return false;
            }

            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static bool FilesEqual(string leftPath, string rightPath)
    {
        using var left = new FileStream(leftPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 32 * 1024, FileOptions.SequentialScan);
        using var right = new FileStream(rightPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 32 * 1024, FileOptions.SequentialScan);
        // Rechecks the lengths on the open handles in case a file changed after the earlier check.
        if (left.Length != right.Length)
            return false;

        var leftBuffer = new byte[32 * 1024];
        var rightBuffer = new byte[32 * 1024];
        while (true)
        {
            var leftRead = left.Read(leftBuffer, 0, leftBuffer.Length);
            var rightRead = right.Read(rightBuffer, 0, rightBuffer.Length);
            // Different read counts from the two streams are treated as a mismatch, even though a
            // stream may return fewer bytes than asked.
            if (leftRead != rightRead)
                return false;
            if (leftRead == 0)
                return true;
            if (!leftBuffer.AsSpan(0, leftRead).SequenceEqual(rightBuffer.AsSpan(0, rightRead)))
                return false;
        }
    }

    /// <summary>
    /// The upper 16 bits of the external attributes hold the Unix mode, where file type 0xA000
    /// under mask 0xF000 marks a symbolic link.
    /// </summary>
    private static bool IsSymbolicLink(ZipArchiveEntry entry) =>
        ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000;

    private static string EnsureDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(full);
        return full;
    }

    private static void ValidateFolderName(string name)
    {
        // Rejects "." and "..", which contain no invalid characters but would resolve to the mods
        // directory itself or its parent.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("The pallet has an invalid package folder name.");
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { /* Best-effort cleanup; never obscures the installation result. */ }
    }

    /// <summary>
    /// A backup left behind means a transaction stopped between moving a folder aside and
    /// finishing; the original is moved back only where no folder now occupies its place.
    /// </summary>
    private static void RecoverInterruptedTransactions(string modsRoot, string backupBase)
    {
        if (!Directory.Exists(backupBase)) return;
        foreach (var transaction in Directory.EnumerateDirectories(backupBase))
        {
            foreach (var backup in Directory.EnumerateDirectories(transaction))
            {
                var folderName = Path.GetFileName(backup);
                // Backup folder names are validated before use because they come from the disk
                // rather than from this run.
                ValidateFolderName(folderName);
                var destination = Path.Combine(modsRoot, folderName);
                if (Directory.Exists(destination))
                {
                    // The new payload finished moving. Keep it and discard the rollback snapshot.
                    Directory.Delete(backup, recursive: true);
                }
                else
                {
                    Directory.Move(backup, destination);
                }
            }
            TryDeleteDirectory(transaction);
        }
    }

    private static void DeleteStaleStaging(string stagingBase)
    {
        if (!Directory.Exists(stagingBase)) return;
        foreach (var transaction in Directory.EnumerateDirectories(stagingBase))
            TryDeleteDirectory(transaction);
    }
}
