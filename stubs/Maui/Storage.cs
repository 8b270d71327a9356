// Stand-in for MAUI Essentials' FileSystem and SecureStorage (Microsoft.Maui.Storage): the MAUI workload is
// not available here. The app data folder is a per-user QuameVia folder; secure storage is one JSON file in
// it that only its owner may read or write.
using System.Text.Json;

namespace Microsoft.Maui.Storage;

public interface IFileSystem
{
    string AppDataDirectory { get; }
    string CacheDirectory { get; }
}

public static class FileSystem
{
    public static IFileSystem Current { get; } = new UserFileSystem();

    private sealed class UserFileSystem : IFileSystem
    {
        public string AppDataDirectory => Create(Environment.SpecialFolder.LocalApplicationData, "QuameVia");

        public string CacheDirectory => Create(Environment.SpecialFolder.LocalApplicationData, "QuameVia", "cache");

        private static string Create(Environment.SpecialFolder root, params string[] parts)
        {
            var path = Path.Combine([Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create), .. parts]);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}

public static class SecureStorage
{
    public static ISecureStorage Default { get; } = new OwnerOnlyFileStorage();

    /// <summary>
    /// Values sit in the file as plain JSON text, whereas MAUI's SecureStorage encrypts them
    /// through the platform's key store.
    /// </summary>
    private sealed class OwnerOnlyFileStorage : ISecureStorage
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);

        private static string FilePath => Path.Combine(FileSystem.Current.AppDataDirectory, "secure-storage.json");

        /// <summary>
        /// A null or blank key is not rejected here, while MAUI's GetAsync and SetAsync throw
        /// ArgumentNullException for one.
        /// </summary>
        public async Task<string?> GetAsync(string key)
        {
            await Gate.WaitAsync();
            try
            {
                return Read().TryGetValue(key, out var value) ? value : null;
            }
            finally
            {
                Gate.Release();
            }
        }

        public async Task SetAsync(string key, string value)
        {
            await Gate.WaitAsync();
            try
            {
                var values = Read();
                values[key] = value;
                var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                await using var stream = new FileStream(FilePath, options);
                await JsonSerializer.SerializeAsync(stream, values);
            }
            finally
            {
                Gate.Release();
            }
        }

        private static Dictionary<string, string> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
            : [];
    }
}
