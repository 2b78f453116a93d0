// Stand-in for Windows (the registry and WindowsIdentity) so the ZendeRa sync host runs on Linux.
// It is not Windows: it holds only the members ShellIntegrationRegistrar calls. Keys live in
// ~/.cfapi-standin/registry.json, so `unregister` (another process) sees what `start` wrote.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        CurrentUser = unchecked((int)0x80000001),
        LocalMachine = unchecked((int)0x80000002),
    }

    public enum RegistryView
    {
        Default = 0,
        Registry64 = 0x100,
        Registry32 = 0x200,
    }

    public enum RegistryValueKind
    {
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        DWord = 4,
    }

    /// <summary>
    /// A key is its hive, view and path; names compare without regard to case, as on Windows.
    /// Every change loads and saves the whole file under one process-wide lock, which is plenty
    /// for the few keys the shell registration writes.
    /// </summary>
    public sealed class RegistryKey : IDisposable
    {
        private static readonly object FileLock = new();
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cfapi-standin", "registry.json");

        private readonly string prefix;
        private readonly string path;
        private readonly bool writable;

        private RegistryKey(string prefix, string path, bool writable)
        {
            this.prefix = prefix;
            this.path = path;
            this.writable = writable;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            // A 64-bit process sees the 64-bit view by default, as on 64-bit Windows.
            RegistryView effectiveView = view == RegistryView.Default ? RegistryView.Registry64 : view;
            return new RegistryKey($"{hKey}|{effectiveView}|", "", writable: true);
        }

        public RegistryKey? CreateSubKey(string subkey, bool writable)
        {
            RequireWritable();
            string child = Combine(subkey);
            Update(keys =>
            {
                // Windows creates every missing key along the way.
                string[] parts = child.Split('\\');
                for (int i = 1; i <= parts.Length; i++)
                {
                    keys.TryAdd(prefix + string.Join('\\', parts.Take(i)), NewValues());
                }
            });
            return new RegistryKey(prefix, child, writable);
        }

        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            string child = Combine(name);
            bool exists = false;
            Update(keys => exists = keys.ContainsKey(prefix + child), save: false);
            return exists ? new RegistryKey(prefix, child, writable) : null;
        }

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            RequireWritable();
            Update(keys =>
            {
                if (!keys.TryGetValue(prefix + path, out Dictionary<string, RegistryValue>? values))
                {
                    values = keys[prefix + path] = NewValues();
                }

                values[name ?? ""] = new RegistryValue(valueKind, JsonSerializer.SerializeToElement(value));
            });
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            RequireWritable();
            bool removed = false;
            Update(keys => removed = keys.TryGetValue(prefix + path, out Dictionary<string, RegistryValue>? values) && values.Remove(name));
            if (!removed && throwOnMissingValue)
            {
                throw new ArgumentException("No value exists with that name.", nameof(name));
            }
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            RequireWritable();
            string child = prefix + Combine(subkey);
            bool removed = false;
            Update(keys =>
            {
                foreach (string key in keys.Keys.ToArray())
                {
                    if (string.Equals(key, child, StringComparison.OrdinalIgnoreCase)
                        || key.StartsWith(child + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        removed |= keys.Remove(key);
                    }
                }
            });
            if (!removed && throwOnMissingSubKey)
            {
                throw new ArgumentException("The subkey does not exist.", nameof(subkey));
            }
        }

        public void Dispose()
        {
            // Nothing is held open: every change is already saved.
        }

        private void RequireWritable()
        {
            if (!writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
        }

        private string Combine(string subkey)
        {
            string trimmed = subkey.Trim('\\');
            return path.Length == 0 ? trimmed : path + "\\" + trimmed;
        }

        private static Dictionary<string, RegistryValue> NewValues() => new(StringComparer.OrdinalIgnoreCase);

        private static void Update(Action<Dictionary<string, Dictionary<string, RegistryValue>>> change, bool save = true)
        {
            lock (FileLock)
            {
                var keys = new Dictionary<string, Dictionary<string, RegistryValue>>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(FilePath))
                {
                    var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, RegistryValue>>>(File.ReadAllText(FilePath));
                    foreach (var (key, values) in stored ?? new())
                    {
                        keys[key] = new Dictionary<string, RegistryValue>(values, StringComparer.OrdinalIgnoreCase);
                    }
                }

                change(keys);
                if (save)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    string temporary = FilePath + ".tmp";
                    File.WriteAllText(temporary, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(temporary, FilePath, overwrite: true);
                }
            }
        }

        // The kind is written by name so the file reads plainly.
        private sealed record RegistryValue(
            [property: JsonConverter(typeof(JsonStringEnumConverter<RegistryValueKind>))] RegistryValueKind Kind,
            JsonElement Value);
    }
}

namespace System.Security.Principal
{
    public sealed class SecurityIdentifier
    {
        internal SecurityIdentifier(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    /// <summary>
    /// The SID is made from the Unix uid, so each Linux user gets a stable one of Windows' shape.
    /// </summary>
    public sealed class WindowsIdentity
    {
        private WindowsIdentity(SecurityIdentifier user)
        {
            User = user;
        }

        public SecurityIdentifier? User { get; }

        public static WindowsIdentity GetCurrent() => new(new SecurityIdentifier($"S-1-5-21-0-0-0-{getuid()}"));

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
