/*
 * Supplies the Gestores database username and password to EngineOptions from a JSON file in which
 * the password is encrypted with DPAPI at machine scope plus a fixed entropy value. ApplyTo
 * deletes the file first when ResetCredentials is set. It then either loads the file or, if the
 * file is absent, prompts on an interactive console, saves a new file and tightens its access
 * rules. With no file and no interactive console, the call fails.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using TalneLor.Runtime;

namespace TalneLor.Gestores;

/// <summary>
/// Armazena usuario e senha PostgreSQL do Gestores em um cofre local, com a senha protegida por DPAPI no escopo desta maquina.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GestoresCredentialStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect, so changing it makes previously saved files impossible
    /// to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalneLor:GestoresCredentials:v1");
    private readonly ILogger<GestoresCredentialStore> _logger;

    public GestoresCredentialStore(ILogger<GestoresCredentialStore> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Writes Username and Password into options.Gestores in place. The reset deletes the file
    /// before the existence check, so the same call goes on to prompt and fails without a console.
    /// The flag is not cleared here, so while it stays set every call deletes the file and prompts
    /// again.
    /// </summary>
    public void ApplyTo(EngineOptions options)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("O cofre de credenciais do Gestores usa DPAPI do Windows.");
        }

        var path = ResolveStorePath(options);
        if (options.Gestores.ResetCredentials && File.Exists(path))
        {
            File.Delete(path);
            _logger.LogInformation("Credenciais locais do Gestores removidas de {Path}.", path);
        }

        var credentials = File.Exists(path) ? Load(path) : PromptAndSave(path);
        options.Gestores.Username = credentials.Username;
        options.Gestores.Password = credentials.Password;
        _logger.LogInformation("Credenciais do Gestores carregadas do cofre local protegido por DPAPI.");
    }

    /// <summary>
    /// Saves before returning, so the next run loads from disk instead of prompting.
    /// </summary>
    private GestoresCredentials PromptAndSave(string path)
    {
        if (!CanPrompt())
        {
            throw new InvalidOperationException(
                "Credenciais do banco Gestores ainda nao foram configuradas. Execute TalneLor.exe em um console interativo na primeira vez para informar usuario e senha. O cofre protegido sera criado em " + path + ".");
        }

        Console.WriteLine();
        Console.WriteLine("Primeira configuracao das credenciais do banco Gestores.");
        Console.WriteLine("A senha sera armazenada criptografada pelo DPAPI do Windows no escopo desta maquina.");
        var username = ReadRequired("Usuario Gestores: ");
        var password = ReadPassword("Senha Gestores: ");
        var credentials = new GestoresCredentials(username, password);
        Save(path, credentials);
        Console.WriteLine("Credenciais protegidas salvas em " + path);
        return credentials;
    }

    /// <summary>
    /// Prompting needs a user-interactive process with neither input nor output redirected. A
    /// process running as a Windows service reports UserInteractive as false, so it cannot prompt.
    /// </summary>
    private static bool CanPrompt() => Environment.UserInteractive
        && !Console.IsInputRedirected
        && !Console.IsOutputRedirected;

    /// <summary>
    /// A configured path is made absolute against the current directory. Otherwise the file sits
    /// under the machine-wide common application data folder, shared by all users.
    /// </summary>
    private static string ResolveStorePath(EngineOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.Gestores.CredentialStorePath))
        {
            return Path.GetFullPath(options.Gestores.CredentialStorePath);
        }

        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(root, "Garrobex", "TalneLor", "gestores-credentials.dpapi.json");
    }

    /// <summary>
    /// Only version 1 is accepted. The file must have been written on this machine, because
    /// Unprotect at LocalMachine scope throws for data protected elsewhere, as it does for altered
    /// data. A blank username or an empty decrypted password is rejected.
    /// </summary>
    private static GestoresCredentials Load(string path)
    {
        var stored = JsonSerializer.Deserialize<StoredGestoresCredentials>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("Arquivo de credenciais invalido: " + path);
        if (stored.Version != 1)
        {
            throw new InvalidOperationException("Versao nao suportada do arquivo de credenciais: " + path);
        }

        var protectedBytes = Convert.FromBase64String(stored.ProtectedPassword);
        var passwordBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
        var password = Encoding.UTF8.GetString(passwordBytes);
        if (string.IsNullOrWhiteSpace(stored.Username) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Credenciais do Gestores incompletas no cofre: " + path);
        }

        return new GestoresCredentials(stored.Username, password);
    }

    /// <summary>
    /// Only the password is encrypted; the username and the creation time are stored as plain JSON
    /// fields. The file is written before its access rules are set.
    /// </summary>
    private void Save(string path, GestoresCredentials credentials)
    {
        var directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Caminho invalido para cofre de credenciais: " + path);
        Directory.CreateDirectory(directory);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(credentials.Password), Entropy, DataProtectionScope.LocalMachine);
        var stored = new StoredGestoresCredentials(1, credentials.Username, Convert.ToBase64String(protectedBytes), DateTimeOffset.UtcNow);
        File.WriteAllText(path, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        RestrictAccess(path);
    }

    /// <summary>
    /// Any failure is logged as a warning and swallowed, so the saved credentials stay on disk even
    /// when the rules cannot be changed.
    /// </summary>
    private void RestrictAccess(string path)
    {
        try
        {
            var file = new FileInfo(path);
            var security = new FileSecurity();
            var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Drops inherited rules and grants full control only to LocalSystem and
            // Administrators. A non-administrator who ran the prompt then cannot read the file.
            // The rules are applied before the owner, which only an administrator may hand to
            // Administrators, so a failure there still leaves the file restricted.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
            file.SetAccessControl(security);
            security.SetOwner(administrators);
            file.SetAccessControl(security);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Nao foi possivel restringir a ACL do cofre de credenciais {Path}.", path);
        }
    }

    /// <summary>
    /// Loops until a non-blank line is entered and returns it trimmed. A null from ReadLine counts
    /// as blank and prompts again.
    /// </summary>
    private static string ReadRequired(string prompt)
    {
        while (true)
        {
            Console.Write(prompt);
            var value = Console.ReadLine();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            Console.WriteLine("Valor obrigatorio.");
        }
    }

    /// <summary>
    /// Backspace removes the last character, Enter ends the entry, other control characters are
    /// ignored, and an empty entry prompts again. Unlike the username, the password is not trimmed,
    /// so leading or trailing spaces are kept.
    /// </summary>
    private static string ReadPassword(string prompt)
    {
        while (true)
        {
            Console.Write(prompt);
            var buffer = new StringBuilder();
            while (true)
            {
                // Intercepting the key keeps the typed character off the screen.
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }

                if (key.Key == ConsoleKey.Backspace)
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Length--;
                    }
                    continue;
                }

                if (!char.IsControl(key.KeyChar))
                {
                    buffer.Append(key.KeyChar);
                }
            }

            Console.WriteLine();
            var password = buffer.ToString();
            if (!string.IsNullOrEmpty(password))
            {
                return password;
            }

            Console.WriteLine("Valor obrigatorio.");
        }
    }

    private sealed record GestoresCredentials(string Username, string Password);
    /// <summary>
    /// The shape of the JSON file. Version lets Load reject formats it does not know.
    /// </summary>
    private sealed record StoredGestoresCredentials(int Version, string Username, string ProtectedPassword, DateTimeOffset CreatedAtUtc);
}
