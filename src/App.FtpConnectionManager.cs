using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FluentFTP;

namespace LandaLia
{
    public partial class MyApp
    {
        /// <summary>
        /// The windows reach the FTP profiles as MyApp.FtpConnectionManager; the members live in
        /// FtpProfileStore, which loads without WPF.
        /// </summary>
        public abstract class FtpConnectionManager : FtpProfileStore
        {
            private FtpConnectionManager()
            {
            }
        }
    }

    /// <summary>
    /// The saved FTP connections, kept in ftp_profiles.json in the program's settings folder.
    /// Passwords are stored encrypted with DPAPI for the current Windows user. Profile names are
    /// matched ignoring case.
    /// </summary>
    public abstract class FtpProfileStore
    {
        public sealed class FtpProfileSummary
        {
            public string Name { get; set; } = "";
            public string Host { get; set; } = "";
            public string User { get; set; } = "";
        }

        private sealed class StoredProfile
        {
            public string Name { get; set; } = "";
            public string Host { get; set; } = "";
            public string User { get; set; } = "";
            public string EncryptedPassword { get; set; } = "";
        }

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LandaLia",
            "ftp_profiles.json");

        public static List<FtpProfileSummary> GetProfiles() =>
            Load().Select(p => new FtpProfileSummary { Name = p.Name, Host = p.Host, User = p.User }).ToList();

        /// <summary>
        /// Adds or updates a profile. originalName is the name the profile had when loaded, so
        /// a changed name renames it; an empty password keeps the stored one.
        /// </summary>
        public static void SaveProfile(string name, string host, string user, string password, string? originalName)
        {
            name = name.Trim();
            var profiles = Load();
            var existing = profiles.Find(p => SameName(p.Name, originalName ?? name));
            var profile = new StoredProfile
            {
                Name = name,
                Host = host.Trim(),
                User = user.Trim(),
                EncryptedPassword = password.Length == 0
                    ? existing?.EncryptedPassword ?? ""
                    : Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser))
            };

            // The renamed profile keeps its place; another profile of the new name is replaced.
            var index = existing == null ? profiles.Count : profiles.IndexOf(existing);
            profiles.Insert(index, profile);
            profiles.RemoveAll(p => p != profile && (p == existing || SameName(p.Name, name)));
            Save(profiles);
        }

        public static void DeleteProfile(string name)
        {
            var profiles = Load();
            if (profiles.RemoveAll(p => SameName(p.Name, name)) > 0)
                Save(profiles);
        }

        /// <summary>
        /// Returns a connected client, or null when no profile has that name. The profile has
        /// no port, so the default FTP port is used.
        /// </summary>
        public static async Task<AsyncFtpClient?> ConnectProfileAsync(string name)
        {
            var profile = Load().Find(p => SameName(p.Name, name));
            if (profile == null)
                return null;

            var password = profile.EncryptedPassword.Length == 0
                ? ""
                : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(profile.EncryptedPassword), null, DataProtectionScope.CurrentUser));
            var client = new AsyncFtpClient(profile.Host, profile.User, password);
            try
            {
                await client.Connect();
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        private static bool SameName(string a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static List<StoredProfile> Load() =>
            File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<StoredProfile>>(File.ReadAllText(FilePath)) ?? new List<StoredProfile>()
                : new List<StoredProfile>();

        private static void Save(List<StoredProfile> profiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
