/*
 * Keeps the launcher's saved accounts as indented JSON in MuLauncher\accounts.json under the local
 * application data folder. Load reads the file once and falls back to an empty list when it is
 * missing, unreadable or not valid JSON. Each change swaps in a new StoredAccounts record and
 * rewrites the whole file, ignoring write errors. Passwords are stored as base64 DPAPI blobs for
 * the current user, and GetAutoLogin turns one back into a login-and-password blob protected with
 * a second entropy. Logins match without regard to case, except in SetLastLogin.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MuGuard.Launcher;

// The accounts saved by the launcher. Passwords are kept protected for the
// current Windows user and the last login used is remembered.
internal sealed class AccountStore
{
    public const string AutoLoginVariable = "MUGUARD_AUTO_LOGIN";

    public const int MaximumLoginLength = 10;
    public const int MaximumPasswordLength = 20;

    private readonly string _path;
    private StoredAccounts _data;

    private AccountStore(string path, StoredAccounts data)
    {
        _path = path;
        _data = data;
    }

    /// <summary>
    /// A fresh array on each read, in stored order, where an added or re-added account comes last.
    /// </summary>
    public IReadOnlyList<string> Logins => [.. _data.Accounts.Select(a => a.Login)];

    public string? LastLogin => _data.LastLogin;

    public static AccountStore Load()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MuLauncher",
            "accounts.json");
        try
        {
            // A file holding only null deserializes to null and also falls through to the empty
            // store.
            if (File.Exists(path) &&
                JsonSerializer.Deserialize<StoredAccounts>(File.ReadAllText(path)) is { } data)
            {
                return new AccountStore(path, data);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return new AccountStore(path, new StoredAccounts());
    }

    public void Add(string login, string password)
    {
        var encrypted = Convert.ToBase64String(
            ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), StorageEntropy, DataProtectionScope.CurrentUser));
        // Drops any entry with the same login ignoring case, so adding Bob over bob leaves one Bob
        // at the end, which also becomes the last login.
        var accounts = _data.Accounts.Where(a => !string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase)).ToList();
        accounts.Add(new StoredAccount(login, encrypted));
        _data = _data with { Accounts = accounts, LastLogin = login };
        Save();
    }

    public void Remove(string login)
    {
        var accounts = _data.Accounts.Where(a => !string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase)).ToList();
        // The last login is cleared only when it named the removed account.
        var last = string.Equals(_data.LastLogin, login, StringComparison.OrdinalIgnoreCase) ? null : _data.LastLogin;
        _data = _data with { Accounts = accounts, LastLogin = last };
        Save();
    }

    public void SetLastLogin(string login)
    {
        // Compared ordinally here, so a change only in the case of the last login still triggers a
        // save.
        if (!string.Equals(_data.LastLogin, login, StringComparison.Ordinal))
        {
            _data = _data with { LastLogin = login };
            Save();
        }
    }

    // The login and the password, joined by a newline and protected for the
    // current user with the auto-login entropy, for handing to the client.
    // Returns null when the account is unknown or its password cannot be read.
    public string? GetAutoLogin(string login)
    {
        var account = _data.Accounts.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            return null;
        }

        byte[] password;
        try
        {
            password = ProtectedData.Unprotect(
                Convert.FromBase64String(account.Password), StorageEntropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }

        // Example: login abc and password pw give the six bytes of abc, a newline and pw; the
        // password stays in the UTF-8 bytes that Add protected.
        var name = System.Text.Encoding.UTF8.GetBytes(account.Login + "\n");
        var credentials = new byte[name.Length + password.Length];
        name.CopyTo(credentials, 0);
        password.CopyTo(credentials, name.Length);
        try
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(credentials, AutoLoginEntropy, DataProtectionScope.CurrentUser));
        }
        finally
        {
            // Runs whether Protect succeeds or throws; its exceptions are not caught here and
            // reach the caller.
            CryptographicOperations.ZeroMemory(credentials);
            CryptographicOperations.ZeroMemory(password);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Unprotect needs the same entropy as Protect, so a stored password blob and an auto-login
    /// blob cannot be read as each other.
    /// </summary>
    private static readonly byte[] AutoLoginEntropy = "MuGuard.AutoLogin"u8.ToArray();
    private static readonly byte[] StorageEntropy = "MuGuard.Accounts"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Password holds the base64 DPAPI blob as written by Add.
    /// </summary>
    private sealed record StoredAccount(string Login, string Password);

    private sealed record StoredAccounts
    {
        public List<StoredAccount> Accounts { get; init; } = [];

        public string? LastLogin { get; init; }
    }
}
