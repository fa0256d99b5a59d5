/*
 * Keeps a list of saved accounts in a JSON file under the user's local application data folder,
 * each with an email, a password and an auto-login flag, plus one selected email. The whole state
 * is loaded once, when the class is first used, and held in the static State. Every read and write
 * takes the Sync lock and normalizes the list, and every change writes the full file back.
 * Passwords are encrypted with Windows DPAPI before they are stored and decrypted whenever
 * accounts are read. The many public aliases all lead to three core operations: add-or-update
 * (which also selects), select and remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;

namespace WoWLauncher
{
    /// <summary>
    /// Almacenamiento persistente para cuentas BfA.
    /// Archivo: %LOCALAPPDATA%\CyberexLauncher\cata_accounts_v1.json
    /// Las contraseñas se cifran con DPAPI para el usuario actual.
    /// </summary>
    public static class CyberexBfaAccountStore
    {
        /// <summary>
        /// Guards State. Every public path that reads or changes State takes this lock, and the
        /// helpers Normalize, ToAccount and SaveState rely on the caller already holding it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Static initializers run in text order, so Dir and FilePath must stay above State; Load
        /// reads FilePath and would see null if State were declared first.
        /// </summary>
        private static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex");

        private static readonly string FilePath =
            Path.Combine(Dir, "cata_accounts_v1.json");

        /// <summary>
        /// Loaded once at type initialization; a missing or unreadable file gives an empty state.
        /// Later changes live here until SaveState writes them out.
        /// </summary>
        private static PersistedState State = Load();

        /// <summary>
        /// Public view of one account, built by ToAccount. Remember and RememberPassword mirror
        /// AutoLogin, and the four selection flags all tell whether this is the selected email.
        /// Only Email, Password and AutoLogin are read back when an Account is passed in.
        /// </summary>
        public sealed class Account
        {
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public bool AutoLogin { get; set; } = true;
            public bool RememberPassword { get; set; } = true;
            public bool Remember { get; set; } = true;
            public bool Selected { get; set; }
            public bool IsSelected { get; set; }
            public bool Active { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Shape of one account in the JSON file; the password is kept only in DPAPI-encrypted
        /// Base64 form.
        /// </summary>
        private sealed class PersistedAccount
        {
            public string Email { get; set; } = string.Empty;
            public string ProtectedPassword { get; set; } = string.Empty;
            public bool AutoLogin { get; set; } = true;
        }

        /// <summary>
        /// Root of the JSON file: the selected email (empty when none) and the list of accounts.
        /// </summary>
        private sealed class PersistedState
        {
            public string SelectedEmail { get; set; } = string.Empty;
            public List<PersistedAccount> Accounts { get; set; } = new List<PersistedAccount>();
        }

        /// <summary>
        /// Returns fresh copies with decrypted passwords, so edits to the returned objects do not
        /// reach the store. Normalize runs first, but its cleanup is only written to disk on the
        /// next save.
        /// </summary>
        public static List<Account> GetAccounts()
        {
            lock (Sync)
            {
                Normalize();
                return State.Accounts.Select(ToAccount).ToList();
            }
        }

        /// <summary>
        /// Returns null rather than empty when nothing is selected. After Normalize the value is
        /// lowercased and, if it names no stored account, has already been replaced by the first
        /// account's email.
        /// </summary>
        public static string? GetSelectedEmail()
        {
            lock (Sync)
            {
                Normalize();
                return string.IsNullOrWhiteSpace(State.SelectedEmail) ? null : State.SelectedEmail;
            }
        }

        /// <summary>
        /// Combines GetSelectedEmail and GetAccounts, each under its own lock, and returns null
        /// when no email is selected.
        /// </summary>
        public static Account? GetSelectedAccount()
        {
            var email = GetSelectedEmail();
            return string.IsNullOrWhiteSpace(email)
                ? null
                : GetAccounts().FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        public static Account? GetSelected() => GetSelectedAccount();

        public static string GetPassword(string email)
        {
            return GetAccounts().FirstOrDefault(x => string.Equals(x.Email, Clean(email), StringComparison.OrdinalIgnoreCase))?.Password ?? string.Empty;
        }

        /// <summary>
        /// True only for a non-empty password, so an account saved with an empty password reports
        /// false just like a missing account.
        /// </summary>
        public static bool TryGetPassword(string email, out string password)
        {
            password = GetPassword(email);
            return !string.IsNullOrEmpty(password);
        }

        /// <summary>
        /// Every add, save, upsert and set alias below routes to AddOrUpdateCore with select set to
        /// true, so storing an account always makes it the selected one. The Account overloads turn
        /// a null account into an empty email, which the core ignores, and default AutoLogin to
        /// true.
        /// </summary>
        public static void AddAndSelect(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void AddAndSelect(Account account) => AddOrUpdateCore(account?.Email, account?.Password, account?.AutoLogin ?? true, select: true);

        public static void AddOrUpdate(string email, string password) => AddOrUpdateCore(email, password, autoLogin: true, select: true);
        public static void AddOrUpdate(string email, string password, bool autoLogin) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void AddOrUpdate(Account account) => AddOrUpdateCore(account?.Email, account?.Password, account?.AutoLogin ?? true, select: true);

        public static void AddOrUpdateAccount(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void AddOrUpdateAccount(Account account) => AddOrUpdate(account);

        public static void AddAccount(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void AddAccount(Account account) => AddOrUpdate(account);

        public static void SaveAccount(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void SaveAccount(Account account) => AddOrUpdate(account);

        public static void StoreAccount(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void StoreAccount(Account account) => AddOrUpdate(account);

        public static void UpsertAccount(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void UpsertAccount(Account account) => AddOrUpdate(account);

        public static void Upsert(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void Add(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void Add(Account account) => AddOrUpdate(account);
        public static void Save(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void Save(Account account) => AddOrUpdate(account);
        public static void SetAccount(string email, string password, bool autoLogin = true) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void SetAccount(Account account) => AddOrUpdate(account);

        /// <summary>
        /// All these aliases go to SelectCore, which only selects an email already in the list and
        /// silently ignores anything else.
        /// </summary>
        public static void SetSelectedEmail(string email) => SelectCore(email);
        public static void SetCurrentEmail(string email) => SelectCore(email);
        public static void SetActiveEmail(string email) => SelectCore(email);
        public static void SelectAccount(string email) => SelectCore(email);
        public static void SelectAccount(Account account) => SelectCore(account?.Email);
        public static void SetSelectedAccount(string email) => SelectCore(email);
        public static void SetSelectedAccount(Account account) => SelectCore(account?.Email);
        public static void SetSelected(string email) => SelectCore(email);
        public static void SetSelected(Account account) => SelectCore(account?.Email);
        public static void Select(string email) => SelectCore(email);
        public static void Select(Account account) => SelectCore(account?.Email);
        public static void UseAccount(string email) => SelectCore(email);
        public static void UseAccount(Account account) => SelectCore(account?.Email);
        public static void SetActiveAccount(string email) => SelectCore(email);
        public static void SetActiveAccount(Account account) => SelectCore(account?.Email);
        public static void SetCurrentAccount(string email) => SelectCore(email);
        public static void SetCurrentAccount(Account account) => SelectCore(account?.Email);

        /// <summary>
        /// Besides replacing the password, these also reset AutoLogin to true and select the
        /// account, creating it if it does not exist.
        /// </summary>
        public static void UpdatePassword(string email, string password) => AddOrUpdateCore(email, password, autoLogin: true, select: true);
        public static void SetPassword(string email, string password) => AddOrUpdateCore(email, password, autoLogin: true, select: true);

        /// <summary>
        /// All removal aliases share RemoveCore.
        /// </summary>
        public static void Remove(string email) => RemoveCore(email);
        public static void RemoveAccount(string email) => RemoveCore(email);
        public static void Forget(string email) => RemoveCore(email);
        public static void Delete(string email) => RemoveCore(email);
        public static void DeleteAccount(string email) => RemoveCore(email);

        public static void AddOrUpdateAndSelect(string email, string password) => AddOrUpdateCore(email, password, autoLogin: true, select: true);
        public static void AddOrUpdateAndSelect(string email, string password, bool autoLogin) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void AddOrUpdateAndSelect(string email, string password, bool rememberPassword, bool autoLogin) => AddOrUpdateCore(email, password, autoLogin, select: true);
        public static void AddOrUpdateAndSelect(Account account) => AddOrUpdateCore(account?.Email, account?.Password, account?.AutoLogin ?? true, select: true);

        /// <summary>
        /// Same as ClearSelectedEmail: keeps the accounts and only empties the selection.
        /// </summary>
        public static void ClearSelection()
        {
            ClearSelectedEmail();
        }

        /// <summary>
        /// Builds a BfaCredential for the selected account by reflection. It first tries each
        /// public constructor whose parameters can be filled, then falls back to populating an
        /// uninitialized instance. Returns null when no account is selected.
        /// </summary>
        internal static BfaCredential? GetSelectedCredential()
        {
            var selected = GetSelectedAccount();
            if (selected == null || string.IsNullOrWhiteSpace(selected.Email))
            {
                return null;
            }

            var targetType = typeof(BfaCredential);
            // Each parameter is filled by its lowercase name first, then by its type. For (string
            // email, string password, bool autoLogin) the arguments become the email, the
            // decrypted password and AutoLogin; a parameter named username or login also receives
            // the email.
            foreach (var ctor in targetType.GetConstructors())
            {
                try
                {
                    var parameters = ctor.GetParameters();
                    var args = new object?[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        var name = (parameters[i].Name ?? string.Empty).ToLowerInvariant();
                        // Name checks come before type checks, so a bool parameter whose name
                        // contains "pass" gets the password string; Invoke then throws, the catch
                        // swallows it and the next constructor is tried.
                        if (name.Contains("mail") || name.Contains("user") || name.Contains("login"))
                        {
                            args[i] = selected.Email;
                        }
                        else if (name.Contains("pass") || name.Contains("clave"))
                        {
                            args[i] = selected.Password ?? string.Empty;
                        }
                        else if (parameters[i].ParameterType == typeof(bool))
                        {
                            args[i] = selected.AutoLogin;
                        }
                        else if (parameters[i].HasDefaultValue)
                        {
                            args[i] = parameters[i].DefaultValue;
                        }
                        else if (parameters[i].ParameterType == typeof(string))
                        {
                            args[i] = string.Empty;
                        }
                        else if (parameters[i].ParameterType.IsValueType)
                        {
                            // Value types other than bool with no default value get their zero
                            // value, for example 0 for an int.
                            args[i] = Activator.CreateInstance(parameters[i].ParameterType);
                        }
                        else
                        {
                            args[i] = null;
                        }
                    }

                    // The first constructor in GetConstructors order that runs without throwing
                    // and yields a BfaCredential is returned.
                    var created = ctor.Invoke(args) as BfaCredential;
                    if (created != null)
                    {
                        return created;
                    }
                }
                catch
                {
                    // Probamos el siguiente constructor disponible.
                }
            }

            // Reached only when no constructor succeeded. The object is created without running
            // any constructor or field initializer, so every member stays at its default unless
            // SetAny assigns it.
            var raw = FormatterServices.GetUninitializedObject(targetType);
            // Tries each candidate name in turn: first as a writable property, then as a field
            // (both ignoring case), then as the backing field of an auto-property with exactly
            // that name. Stops at the first assignment that succeeds and returns false if none
            // does.
            bool SetAny(string[] names, object value)
            {
                foreach (var name in names)
                {
                    var prop = targetType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (prop != null && prop.CanWrite)
                    {
                        try { prop.SetValue(raw, value); return true; } catch { }
                    }

                    var field = targetType.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (field != null)
                    {
                        try { field.SetValue(raw, value); return true; } catch { }
                    }

                    var backing = targetType.GetField("<" + name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (backing != null)
                    {
                        try { backing.SetValue(raw, value); return true; } catch { }
                    }
                }

                return false;
            }

            // Return values are ignored, so a credential type with none of these names comes back
            // with those members left at their defaults.
            SetAny(new[] { "Email", "BattleNetEmail", "Username", "Login" }, selected.Email);
            SetAny(new[] { "Password", "Clave", "Pass" }, selected.Password ?? string.Empty);
            SetAny(new[] { "AutoLogin", "Autologin", "Remember", "RememberPassword" }, selected.AutoLogin);
            return (BfaCredential)raw;
        }

        /// <summary>
        /// Non-reflective variant: true only when a selected account with a non-blank email exists;
        /// both outputs are empty strings otherwise.
        /// </summary>
        public static bool GetSelectedCredential(out string email, out string password)
        {
            var account = GetSelectedAccount();
            email = account?.Email ?? string.Empty;
            password = account?.Password ?? string.Empty;
            return !string.IsNullOrWhiteSpace(email);
        }

        /// <summary>
        /// Empties only the selection and saves; if the save fails, the change still holds in
        /// memory for this process.
        /// </summary>
        public static void ClearSelectedEmail()
        {
            lock (Sync)
            {
                State.SelectedEmail = string.Empty;
                SaveState();
            }
        }

        /// <summary>
        /// A blank email after Clean is a no-op. Otherwise the matching account is updated or a new
        /// one is appended, the password is re-encrypted each time, and the whole state is saved.
        /// </summary>
        private static void AddOrUpdateCore(string? email, string? password, bool autoLogin, bool select)
        {
            email = Clean(email);
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            // A null password is stored as an empty one. Protect also returns empty when
            // encryption fails, so the account is then kept without a password.
            password ??= string.Empty;
            lock (Sync)
            {
                var existing = State.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new PersistedAccount { Email = email };
                    State.Accounts.Add(existing);
                }

                // Overwrites any earlier password, including with an empty one.
                existing.ProtectedPassword = Protect(password);
                existing.AutoLogin = autoLogin;
                if (select)
                {
                    State.SelectedEmail = email;
                }

                SaveState();
            }
        }

        /// <summary>
        /// Selecting an email that is not in the list changes nothing and writes nothing.
        /// </summary>
        private static void SelectCore(string? email)
        {
            email = Clean(email);
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            lock (Sync)
            {
                if (State.Accounts.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
                {
                    State.SelectedEmail = email;
                    SaveState();
                }
            }
        }

        /// <summary>
        /// Removes every entry matching the cleaned email. If it was the selected one, the
        /// selection moves to the first remaining account, or to empty when the list is now empty.
        /// </summary>
        private static void RemoveCore(string? email)
        {
            email = Clean(email);
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            lock (Sync)
            {
                State.Accounts.RemoveAll(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
                if (string.Equals(State.SelectedEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    State.SelectedEmail = State.Accounts.FirstOrDefault()?.Email ?? string.Empty;
                }

                SaveState();
            }
        }

        /// <summary>
        /// Must run under Sync, since it reads State.SelectedEmail; it decrypts the stored password
        /// on every call.
        /// </summary>
        private static Account ToAccount(PersistedAccount p)
        {
            var selected = string.Equals(State.SelectedEmail, p.Email, StringComparison.OrdinalIgnoreCase);
            return new Account
            {
                Email = p.Email,
                Password = Unprotect(p.ProtectedPassword),
                AutoLogin = p.AutoLogin,
                RememberPassword = p.AutoLogin,
                Remember = p.AutoLogin,
                Selected = selected,
                IsSelected = selected,
                Active = selected,
                IsActive = selected
            };
        }

        private static string Clean(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Repairs the in-memory state after loading or before saving; it does not save by itself.
        /// </summary>
        private static void Normalize()
        {
            // A JSON file with "Accounts": null deserializes to a null list, which is replaced
            // here before the LINQ below runs.
            if (State.Accounts == null)
            {
                State.Accounts = new List<PersistedAccount>();
            }

            State.Accounts = State.Accounts
                .Where(a => !string.IsNullOrWhiteSpace(a.Email))
                .GroupBy(a => Clean(a.Email), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();

            foreach (var a in State.Accounts)
            {
                a.Email = Clean(a.Email);
            }

            // Clean also turns a null value read from JSON into empty. A selection that matches no
            // account falls back to the first account, or to empty when there are none; an empty
            // selection stays empty.
            State.SelectedEmail = Clean(State.SelectedEmail);
            if (!string.IsNullOrWhiteSpace(State.SelectedEmail) && State.Accounts.All(a => !string.Equals(a.Email, State.SelectedEmail, StringComparison.OrdinalIgnoreCase)))
            {
                State.SelectedEmail = State.Accounts.FirstOrDefault()?.Email ?? string.Empty;
            }
        }

        /// <summary>
        /// Any failure, such as invalid JSON or an unreadable file, yields an empty state instead
        /// of an exception during type initialization. A file containing only null also gives an
        /// empty state.
        /// </summary>
        private static PersistedState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new PersistedState();
                }

                var loaded = JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(FilePath, Encoding.UTF8));
                return loaded ?? new PersistedState();
            }
            catch
            {
                return new PersistedState();
            }
        }

        /// <summary>
        /// Writes the whole state as indented UTF-8 JSON without a byte order mark, creating the
        /// folder first. Errors are swallowed, so the in-memory state can end up ahead of the file.
        /// </summary>
        private static void SaveState()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                Normalize();
                var json = JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json, new UTF8Encoding(false));
            }
            catch
            {
                // No romper el login si no puede guardar.
            }
        }

        /// <summary>
        /// Encrypts with DPAPI for the current Windows user and returns Base64. An empty input or
        /// any failure returns an empty string, which Unprotect maps back to an empty password.
        /// </summary>
        private static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return string.Empty;
            }

            // The plaintext is copied into unmanaged memory because the native call takes a raw
            // pointer and a length.
            var plainBytes = Encoding.UTF8.GetBytes(plain);
            var inputBlob = new DATA_BLOB();
            var outputBlob = new DATA_BLOB();
            IntPtr inputPtr = IntPtr.Zero;

            try
            {
                inputPtr = Marshal.AllocHGlobal(plainBytes.Length);
                Marshal.Copy(plainBytes, 0, inputPtr, plainBytes.Length);
                inputBlob.cbData = plainBytes.Length;
                inputBlob.pbData = inputPtr;

                // With flags 0 and no extra entropy, the result can be decrypted only by the same
                // Windows user. The description string is stored inside the encrypted blob.
                if (!CryptProtectData(ref inputBlob, "Cyberex BFA", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref outputBlob))
                {
                    return string.Empty;
                }

                var protectedBytes = new byte[outputBlob.cbData];
                Marshal.Copy(outputBlob.pbData, protectedBytes, 0, outputBlob.cbData);
                return Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }

                // The output buffer is allocated by the native call and is released with
                // LocalFree, as that API requires.
                if (outputBlob.pbData != IntPtr.Zero)
                {
                    LocalFree(outputBlob.pbData);
                }
            }
        }

        /// <summary>
        /// Reverses Protect. Blank text, invalid Base64, data protected for another user or any
        /// other failure yields an empty string instead of throwing.
        /// </summary>
        private static string Unprotect(string protectedText)
        {
            if (string.IsNullOrWhiteSpace(protectedText))
            {
                return string.Empty;
            }

            byte[] protectedBytes;
            try
            {
                protectedBytes = Convert.FromBase64String(protectedText);
            }
            catch
            {
                return string.Empty;
            }

            var inputBlob = new DATA_BLOB();
            var outputBlob = new DATA_BLOB();
            IntPtr inputPtr = IntPtr.Zero;

            try
            {
                inputPtr = Marshal.AllocHGlobal(protectedBytes.Length);
                Marshal.Copy(protectedBytes, 0, inputPtr, protectedBytes.Length);
                inputBlob.cbData = protectedBytes.Length;
                inputBlob.pbData = inputPtr;

                if (!CryptUnprotectData(ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref outputBlob))
                {
                    return string.Empty;
                }

                var plainBytes = new byte[outputBlob.cbData];
                Marshal.Copy(outputBlob.pbData, plainBytes, 0, outputBlob.cbData);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (inputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputPtr);
                }

                if (outputBlob.pbData != IntPtr.Zero)
                {
                    LocalFree(outputBlob.pbData);
                }
            }
        }

        /// <summary>
        /// Matches the native blob layout: a 32-bit byte count followed by a pointer to the data.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Encrypts a blob for the current user; on success the output buffer is allocated by the
        /// call and is owned by the caller.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        /// <summary>
        /// IntPtr.Zero for the description pointer means the stored description is not returned, so
        /// nothing beyond the output buffer needs freeing.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr ppszDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        /// <summary>
        /// Frees the output buffers that the DPAPI calls allocate.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);
    }
}
