/*
 * Lists and reads password entries of a KeePass database file, keyed by the database path found in
 * the provider's config JSON. Every read goes through OpenAsync, which needs a master password
 * supplied earlier through ProvideCredential under that same path. Without one it throws
 * MasterCredentialRequiredException; a wrong one is dropped and reported as
 * InvalidMasterCredentialException, so the caller can ask again. Entries are identified by their
 * UUID, and a secret reference stores the path and that UUID as JSON, so resolving it later
 * reopens the file and finds the entry again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Xml.Linq;
using SshTunnelManager.Modules.PasswordManagers.Application.Configs;
using SshTunnelManager.Modules.PasswordManagers.Application.Providers;
using SshTunnelManager.Modules.PasswordManagers.Contracts;

namespace SshTunnelManager.Modules.PasswordManagers.Infrastructure.Providers.KeePass;

/// <summary>Reads entries and passwords from a KDBX 3.1 or 4 file; the master password is held in memory per database.</summary>
public sealed class KeePassSecretProvider : IExternalSecretProvider
{
    /// <summary>
    /// Master passwords keyed by database path, in a ConcurrentDictionary so that ProvideCredential
    /// and reads can run at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _masterPasswords = new();

    public ProviderName ProviderName => ProviderName.KeePass;

    public async Task<IReadOnlyList<PasswordManagerEntry>> ListEntriesAsync(string configJson, CancellationToken cancellationToken)
    {
        // Each call reads and decrypts the whole file again; no decrypted document is kept between
        // calls.
        var document = await OpenAsync(GetDatabasePath(configJson), cancellationToken);
        // The UUID becomes the entry reference; an entry without a UUID element would throw a
        // NullReferenceException here.
        return CurrentEntries(document)
            .Select(entry => new PasswordManagerEntry(entry.Element("UUID")!.Value, Label(entry)))
            .ToList();
    }

    /// <summary>
    /// The reference pins the database path read from the config now, so ResolveSecretAsync opens
    /// that file even if the config changes later; the label reads e.g. "Work · db (admin)".
    /// </summary>
    public ExternalSecretRef BuildSecretRef(string configJson, PasswordManagerEntry entry, string displayName) =>
        new(ProviderName.KeePass,
            JsonSerializer.Serialize(new ExternalEntryLocation(GetDatabasePath(configJson), entry.EntryReference)),
            $"{displayName} · {entry.DisplayLabel}");

    public async Task<string> ResolveSecretAsync(ExternalSecretRef reference, CancellationToken cancellationToken)
    {
        var location = JsonSerializer.Deserialize<ExternalEntryLocation>(reference.Reference)!;
        var document = await OpenAsync(location.Source, cancellationToken);
        // Only current entries are searched, so history copies that carry the same UUID are never
        // matched.
        var entry = CurrentEntries(document).FirstOrDefault(e => e.Element("UUID")?.Value == location.EntryId)
            ?? throw new InvalidOperationException($"The entry '{reference.DisplayLabel}' no longer exists in {location.Source}.");
        // An entry with no Password field resolves to an empty string, not an error.
        return Field(entry, "Password");
    }

    /// <summary>
    /// The key must match the database path string from the config exactly, since OpenAsync looks
    /// it up by that string; a second call replaces the stored password.
    /// </summary>
    public void ProvideCredential(string contextKey, string credential) => _masterPasswords[contextKey] = credential;

    private static string GetDatabasePath(string configJson) =>
        JsonSerializer.Deserialize<KeePassConnectionConfig>(configJson)!.KdbxFilePath;

    private async Task<XDocument> OpenAsync(string databasePath, CancellationToken cancellationToken)
    {
        if (!_masterPasswords.TryGetValue(databasePath, out var masterPassword))
        {
            throw new MasterCredentialRequiredException(
                ProviderName.KeePass, databasePath, $"The master password for {databasePath} is required.", null!);
        }

        var file = await File.ReadAllBytesAsync(databasePath, cancellationToken);
        try
        {
            // Decryption runs on the thread pool so it does not block the caller; the token only
            // stops it if it has not started yet.
            return await Task.Run(() => KdbxReader.Read(file, masterPassword), cancellationToken);
        }
        catch (KdbxWrongPasswordException exception)
        {
            // Forgetting the rejected password makes the next call ask for one again instead of
            // failing with the same password.
            _masterPasswords.TryRemove(databasePath, out _);
            throw new InvalidMasterCredentialException(
                ProviderName.KeePass, databasePath, $"The master password for {databasePath} is incorrect.", exception);
        }
    }

    /// <summary>The entries of the database's groups; older versions in an entry's History are left out.</summary>
    private static IEnumerable<XElement> CurrentEntries(XDocument document) =>
        document.Descendants("Entry").Where(entry => entry.Parent?.Name == "Group");

    /// <summary>
    /// Takes the first String element whose Key matches; no match, no Value, or an empty value all
    /// give an empty string.
    /// </summary>
    private static string Field(XElement entry, string key) =>
        entry.Elements("String").FirstOrDefault(field => field.Element("Key")?.Value == key)?.Element("Value")?.Value ?? string.Empty;

    private static string Label(XElement entry)
    {
        var userName = Field(entry, "UserName");
        // Example: Title "db" with UserName "admin" gives "db (admin)"; with no user name it gives
        // just "db".
        return userName.Length == 0 ? Field(entry, "Title") : $"{Field(entry, "Title")} ({userName})";
    }
}
