/*
 * Stores device pairings per company and app: the non-secret metadata goes in JSON files in one
 * directory, and the pairing proof goes in platform secure storage under a key hashed from company
 * id, domain and app. Writing normalizes and validates the pairing, stores the proof first, then
 * replaces the metadata file through a temp file with the proof blanked. Reading scans the JSON
 * files, skips unreadable or incomplete ones, keeps one app and sorts newest first. The async read
 * then loads each proof from secure storage, moving any proof still held in the JSON into secure
 * storage and rewriting the file without it.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Storage;
using QuameVia.Helpers;

namespace QuameVia.Services;

public sealed class DevicePairingStore
{
    private readonly string _basePath;
    /// <summary>
    /// Case-insensitive matching lets files whose property names differ only in casing still
    /// deserialize.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    private readonly ILogger<DevicePairingStore> _logger;
    private readonly ISecureStorage _secureStorage;

    public DevicePairingStore()
        : this(AppPaths.DevicePairingsDirectory, NullLogger<DevicePairingStore>.Instance, SecureStorage.Default)
    {
    }

    public DevicePairingStore(ILogger<DevicePairingStore> logger)
        : this(AppPaths.DevicePairingsDirectory, logger, SecureStorage.Default)
    {
    }

    public DevicePairingStore(string basePath)
        : this(basePath, NullLogger<DevicePairingStore>.Instance, SecureStorage.Default)
    {
    }

    /// <summary>
    /// A blank or whitespace base path falls back to AppPaths.DevicePairingsDirectory. Any other
    /// path is resolved to a full path. The directory is created here, so construction fails if it
    /// cannot be created.
    /// </summary>
    internal DevicePairingStore(
        string basePath,
        ILogger<DevicePairingStore> logger,
        ISecureStorage secureStorage)
    {
        _basePath = string.IsNullOrWhiteSpace(basePath)
            ? AppPaths.DevicePairingsDirectory
            : Path.GetFullPath(basePath);
        _logger = logger;
        _secureStorage = secureStorage;

        Directory.CreateDirectory(_basePath);
        TryRestrictDirectoryPermissions(_basePath);
    }

    public string BasePath => _basePath;

    /// <summary>
    /// Returns metadata only: PairingProof holds whatever the JSON contains, which is a legacy
    /// proof or an empty string. Use ReadAllForAppAsync to get usable proofs.
    /// </summary>
    public IReadOnlyList<DevicePairingFile> ReadAllForApp(string app)
    {
        var normalizedApp = NormalizeApp(app);
        // NormalizeApp maps " POS " to "pos" but any value other than pos or backoffice to an
        // empty string, so an unknown app returns an empty list without touching the disk.
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return Array.Empty<DevicePairingFile>();
        }

        var pairings = new List<DevicePairingFile>();
        string[] files;
        try
        {
            // Only top-level *.json files are read, so leftover "*.tmp" files from
            // WriteMetadataFile are never picked up.
            files = Directory.GetFiles(_basePath, "*.json");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Unable to enumerate the device pairing directory.");
            return Array.Empty<DevicePairingFile>();
        }

        foreach (var file in files)
        {
            try
            {
                var json = File.ReadAllText(file, Encoding.UTF8);
                var pairing = JsonSerializer.Deserialize<DevicePairingFile>(json, _jsonOptions);

                if (pairing is null ||
                    !IsMetadataValid(pairing))
                {
                    _logger.LogWarning("Ignoring an incomplete device pairing file: {FileName}", Path.GetFileName(file));
                    continue;
                }

                // Values are normalized after validation so the app filter, GetSecretKey and
                // GetFilePath all see trimmed values.
                pairing.App = NormalizeApp(pairing.App);
                pairing.ApiBase = pairing.ApiBase.Trim().TrimEnd('/');
                pairing.CompanyDomain = pairing.CompanyDomain.Trim();
                pairing.TerminalGuid = pairing.TerminalGuid.Trim();
                pairing.PairingProof = pairing.PairingProof.Trim();

                if (pairing.App == normalizedApp)
                {
                    pairings.Add(pairing);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger.LogWarning(ex, "Unable to read device pairing file {FileName}.", Path.GetFileName(file));
            }
        }

        // Newest pairing first, and equal timestamps are ordered by domain ignoring case, so
        // "b.example" and "A.example" paired at the same moment come back as A, then b.
        return pairings
            .OrderByDescending(pairing => pairing.PairedUtc)
            .ThenBy(pairing => pairing.CompanyDomain, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<IReadOnlyList<DevicePairingFile>> ReadAllForAppAsync(
        string app,
        CancellationToken ct = default)
    {
        var pairings = ReadAllForApp(app);

        if (pairings.Count == 0)
        {
            return pairings;
        }

        var results = new List<DevicePairingFile>(pairings.Count);

        foreach (var pairing in pairings)
        {
            // Cancellation is checked before each pairing. OperationCanceledException is excluded
            // from the catch below, so it reaches the caller.
            ct.ThrowIfCancellationRequested();

            var legacyProof = pairing.PairingProof;
            var secretKey = GetSecretKey(pairing);

            try
            {
                var proof = await _secureStorage.GetAsync(secretKey);
                ct.ThrowIfCancellationRequested();

                // Preserve pairings created before the secure-storage migration.
                // Once migrated, remove the proof from the JSON metadata so future
                // writes contain only non-secret information.
                if (string.IsNullOrWhiteSpace(proof) &&
                    !string.IsNullOrWhiteSpace(legacyProof))
                {
                    proof = legacyProof;
                    await _secureStorage.SetAsync(secretKey, proof);
                    TryRemoveLegacyProof(pairing);
                }

                // A proof already in secure storage wins over a legacy JSON proof. The legacy
                // proof is used only when secure storage returns null or whitespace.
                pairing.PairingProof = proof?.Trim() ?? "";

                // Now that the proof is filled in, IsValid requires it. Pairings with no proof in
                // either place are dropped with a warning.
                if (IsValid(pairing))
                {
                    results.Add(pairing);
                    continue;
                }

                _logger.LogWarning(
                    "A pairing is missing its secure proof and cannot be used.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure here, including a failed SetAsync during migration, falls back to
                // the legacy JSON proof. A pairing with no legacy proof is left out of the result.
                _logger.LogError(
                    ex,
                    "Unable to read a pairing proof from secure device storage.");

                // Retain compatibility on platforms where SecureStorage is unavailable.
                if (!string.IsNullOrWhiteSpace(legacyProof))
                {
                    pairing.PairingProof = legacyProof.Trim();
                    results.Add(pairing);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Normalizes the caller's object in place. A default PairedUtc is stamped with the current UTC
    /// time, and other values are converted to UTC.
    /// </summary>
    public async Task WriteAsync(DevicePairingFile pairing, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pairing);

        pairing.App = NormalizeApp(pairing.App);
        pairing.ApiBase = (pairing.ApiBase ?? "").Trim().TrimEnd('/');
        pairing.CompanyDomain = (pairing.CompanyDomain ?? "").Trim();
        pairing.TerminalGuid = (pairing.TerminalGuid ?? "").Trim();
        pairing.PairingProof = (pairing.PairingProof ?? "").Trim();
        pairing.PairedUtc = pairing.PairedUtc == default
            ? DateTime.UtcNow
            : pairing.PairedUtc.ToUniversalTime();

        // Validation runs before anything is written, so incomplete data leaves both the files and
        // secure storage unchanged.
        if (!IsValid(pairing))
        {
            throw new InvalidOperationException(
                "The pairing data is incomplete and cannot be saved.");
        }

        Directory.CreateDirectory(_basePath);
        TryRestrictDirectoryPermissions(_basePath);

        // For example, company 42, domain "example.com" and app "pos" give
        // "42.example.com.pos.json". The file name keeps the domain's casing, while the secret key
        // lowercases it.
        var path = GetFilePath(pairing.CompanyId, pairing.CompanyDomain, pairing.App);
        var proof = pairing.PairingProof;
        var secretKey = GetSecretKey(pairing);

        try
        {
            // The proof is stored before the metadata, so a saved metadata file always has a proof
            // behind it. If cancellation is seen after this call, the proof stays stored but no
            // metadata file is written.
            await _secureStorage.SetAsync(secretKey, proof);
            ct.ThrowIfCancellationRequested();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                ex,
                "Unable to save a pairing proof in secure device storage.");

            throw new InvalidOperationException(
                "Secure device storage is unavailable. The pairing was not saved.",
                ex);
        }

        WriteMetadataFile(path, pairing, includeProof: false);
    }

    /// <summary>
    /// The temp file sits beside the target and is moved over it with overwrite. Readers therefore
    /// see either the old file or the whole new one. The proof is blanked only while serializing
    /// and is restored in finally, so the caller's object keeps it. The finally block also deletes
    /// the temp file if the move did not happen.
    /// </summary>
    private void WriteMetadataFile(
        string path,
        DevicePairingFile pairing,
        bool includeProof)
    {
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        var originalProof = pairing.PairingProof;

        if (!includeProof)
        {
            pairing.PairingProof = "";
        }

        var json = JsonSerializer.Serialize(pairing, _jsonOptions);

        try
        {
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            TryRestrictFilePermissions(tempPath);
            File.Move(tempPath, path, overwrite: true);
            TryRestrictFilePermissions(path);
        }
        finally
        {
            pairing.PairingProof = originalProof;

            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    cleanupEx,
                    "Unable to remove a temporary pairing file.");
            }
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed here. Other exceptions reach the catch in
    /// ReadAllForAppAsync, which then falls back to the legacy proof.
    /// </summary>
    private void TryRemoveLegacyProof(DevicePairingFile pairing)
    {
        try
        {
            var path = GetFilePath(
                pairing.CompanyId,
                pairing.CompanyDomain,
                pairing.App);

            WriteMetadataFile(path, pairing, includeProof: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                ex,
                "Unable to remove a migrated pairing proof from its metadata file.");
        }
    }

    private string GetFilePath(int companyId, string companyDomain, string app)
    {
        var safeDomain = SanitizeFileName(companyDomain);
        var safeApp = NormalizeApp(app);
        var fileName = $"{companyId}.{safeDomain}.{safeApp}.json";

        return Path.Combine(_basePath, fileName);
    }

    /// <summary>
    /// The proof is not checked here, so metadata files written without a proof still pass.
    /// </summary>
    private static bool IsMetadataValid(DevicePairingFile pairing)
    {
        return
            pairing.CompanyId > 0 &&
            !string.IsNullOrWhiteSpace(pairing.ApiBase) &&
            !string.IsNullOrWhiteSpace(pairing.CompanyDomain) &&
            NormalizeApp(pairing.App) is "pos" or "backoffice" &&
            !string.IsNullOrWhiteSpace(pairing.TerminalGuid);
    }

    private static bool IsValid(DevicePairingFile pairing)
    {
        return
            IsMetadataValid(pairing) &&
            !string.IsNullOrWhiteSpace(pairing.PairingProof);
    }

    /// <summary>
    /// Hashes "id|lowercased domain|app", for example "42|example.com|pos", into 64 uppercase hex
    /// characters after the prefix. Reads and writes find the same entry as long as these three
    /// fields match.
    /// </summary>
    private static string GetSecretKey(DevicePairingFile pairing)
    {
        var raw =
            $"{pairing.CompanyId}|{pairing.CompanyDomain.Trim().ToLowerInvariant()}|{NormalizeApp(pairing.App)}";

        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(raw)));

        return "dalmetec.pairing.v1." + hash;
    }

    /// <summary>
    /// Any value other than pos or backoffice, after trimming and lowercasing, becomes an empty
    /// string, which every validity check rejects.
    /// </summary>
    private static string NormalizeApp(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "pos" or "backoffice" ? normalized : string.Empty;
    }

    /// <summary>
    /// Characters the platform forbids in file names become '_' and the result is trimmed. An empty
    /// or whitespace result becomes "company".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((value ?? "")
            .Select(character => invalid.Contains(character) ? '_' : character)
            .ToArray()).Trim();

        return string.IsNullOrWhiteSpace(cleaned)
            ? "company"
            : cleaned;
    }

    /// <summary>
    /// Sets the directory to owner read, write and execute. Execute is what lets the owner enter
    /// the directory. Windows is skipped, and failures are ignored.
    /// </summary>
    private static void TryRestrictDirectoryPermissions(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// Sets the file to owner read and write only. WriteMetadataFile applies it to the temp file
    /// before the move and again to the final path.
    /// </summary>
    private static void TryRestrictFilePermissions(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }
}

/// <summary>
/// The shape serialized to each metadata file. The proof is written empty by WriteAsync and filled
/// in memory by ReadAllForAppAsync.
/// </summary>
public sealed class DevicePairingFile
{
    public int CompanyId { get; set; }
    public string ApiBase { get; set; } = "";
    public string CompanyDomain { get; set; } = "";
    public string App { get; set; } = "";
    public string TerminalGuid { get; set; } = "";
    public string PairingProof { get; set; } = "";
    /// <summary>
    /// A default value means unset, and WriteAsync replaces it with the current UTC time.
    /// </summary>
    public DateTime PairedUtc { get; set; }
}
