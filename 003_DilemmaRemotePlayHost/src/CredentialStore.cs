/*
 * Keeps accounts and registrations in one JSON file, and every change rewrites the whole file.
 * Each change loads the file, applies an edit and writes it back while holding one lock. Reads
 * take the same lock, so in this process a read never sees a half-written file. Accounts are
 * matched by id, and registrations by the pair of host id and account id, both ignoring case.
 */
using System.IO;
using System.Text.Json;

namespace DilemmaRemotePlayHost;

/// <summary>
/// Accounts and registrations in one JSON file at the caller's path; the file and its folder are
/// created on the first write, and a missing file or entry reads as null.
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// One lock for every path, held by Update across load, edit and write, so two writers in this
    /// process cannot lose each other's change; Load takes it again inside Update, which the
    /// reentrant C# lock allows.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void UpsertAccount(string path, RemotePlayAccount account) => Update(path, data =>
    {
        // Removing before adding makes this a replace: with "ABC" stored, an upsert of "abc"
        // leaves one entry, "abc", at the list's end.
        data.Accounts.RemoveAll(a => SameId(a.Id, account.Id));
        data.Accounts.Add(account);
    });

    public static RemotePlayAccount? GetAccount(string path, string accountId) =>
        Load(path).Accounts.FirstOrDefault(a => SameId(a.Id, accountId));

    public static void RemoveAccount(string path, string accountId) =>
        Update(path, data => data.Accounts.RemoveAll(a => SameId(a.Id, accountId)));

    public static void UpsertRegistration(string path, RemotePlayRegistration registration) => Update(path, data =>
    {
        data.Registrations.RemoveAll(r => Matches(r, registration.HostId, registration.AccountId));
        data.Registrations.Add(registration);
    });

    public static RemotePlayRegistration? GetRegistration(string path, string hostId, string accountId) =>
        Load(path).Registrations.FirstOrDefault(r => Matches(r, hostId, accountId));

    public static void RemoveRegistration(string path, string hostId, string accountId) =>
        Update(path, data => data.Registrations.RemoveAll(r => Matches(r, hostId, accountId)));

    /// <summary>
    /// string.Equals treats two nulls as equal, so entries with null ids match each other.
    /// </summary>
    private static bool SameId(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static bool Matches(RemotePlayRegistration registration, string hostId, string accountId) =>
        SameId(registration.HostId, hostId) && SameId(registration.AccountId, accountId);

    private static StoreData Load(string path)
    {
        lock (Gate)
        {
            if (!File.Exists(path)) return new StoreData();
            // A file holding the JSON literal null deserializes to null and reads as an empty
            // store.
            return JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path), JsonOptions) ?? new StoreData();
        }
    }

    private static void Update(string path, Action<StoreData> change)
    {
        lock (Gate)
        {
            var data = Load(path);
            change(data);
            // The full path resolves a bare file name against the current directory, so its folder
            // can be created before writing.
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOptions));
        }
    }

    private sealed class StoreData
    {
        public List<RemotePlayAccount> Accounts { get; set; } = new();
        public List<RemotePlayRegistration> Registrations { get; set; } = new();
    }
}
