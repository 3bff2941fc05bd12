/*
 * Keeps pairing state in RhinoPairedDevices.json: a master token, a list of device tokens, a list
 * of secure devices with ID, name, token and registration time, and two flags. The constructor
 * loads the file, or migrates the token from an older RhinoConnection.json, or creates a fresh
 * token. It rejects any state that fails validation, then saves. Each mutating method changes
 * memory first and saves, and if the save throws it undoes the change and rethrows, so memory
 * never runs ahead of the file. Every write goes through WritePrivate, which writes a temporary
 * file and moves it over the target with owner-only permissions on non-Windows systems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;

namespace PASketchRhino;

public sealed class PairingRegistry
{
    readonly string path;
    readonly State state;
    public string MasterToken => state.MasterToken;
    public bool Shared => state.Shared;
    public bool SecureEnabled => state.SecureEnabled;

    public void EnableSecure()
    {
        bool previous = state.SecureEnabled;
        state.SecureEnabled = true;
        // The flag is restored when the save fails, so the in-memory state still matches the file.
        try { Save(); } catch { state.SecureEnabled = previous; throw; }
    }

    public PairingRegistry(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "RhinoPairedDevices.json");
        if (File.Exists(path))
        {
            state = JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ??
                throw new InvalidOperationException("Rhino 연결 등록 파일을 확인해주세요.");
        }
        else
        {
            // With no state file, the master token is taken from the older file if one exists. An
            // older file whose token is missing or invalid stops construction rather than being
            // silently replaced.
            string? legacyToken = null;
            string legacyPath = Path.Combine(directory, "RhinoConnection.json");
            if (File.Exists(legacyPath))
            {
                using JsonDocument old = JsonDocument.Parse(File.ReadAllText(legacyPath));
                if (old.RootElement.TryGetProperty("token", out var value)) legacyToken = value.GetString();
            }
            if (File.Exists(legacyPath) && !Valid(legacyToken))
                throw new InvalidOperationException("Rhino 연결 등록 파일을 확인해주세요.");
            state = new State { MasterToken = legacyToken ?? NewToken() };
        }
        // Rejects a master token or any device token outside Valid, null lists from the JSON, more
        // than 32 entries in either list, and secure-device IDs that are not GUIDs.
        if (!Valid(state.MasterToken) || state.DeviceTokens is null ||
            state.DeviceTokens.Count > 32 || state.DeviceTokens.Any(t => !Valid(t)) ||
            state.SecureDevices is null || state.SecureDevices.Count > 32 ||
            state.SecureDevices.Any(d => !Valid(d.Token) || !Guid.TryParse(d.ID, out _)))
            throw new InvalidOperationException("Rhino 연결 등록 파일을 확인해주세요.");
        // Saving right away persists a new or migrated state and rewrites a loaded file in the
        // current format.
        Save();
    }

    /// <summary>
    /// 32 random bytes become 64 uppercase hex characters, which always pass Valid.
    /// </summary>
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Requires 32 to 256 characters, each an ASCII letter, digit or hyphen. A 64-character hex
    /// token passes, while one of 31 characters or one containing '_' fails.
    /// </summary>
    static bool Valid(string? t) => t is { Length: >= 32 and <= 256 } && t.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// The master token and the older device tokens are checked here. Secure-device tokens are
    /// accepted only by AcceptsSecure, so the two sets do not open each other's checks.
    /// </summary>
    public bool Accepts(string? token) => token == state.MasterToken || state.DeviceTokens.Contains(token!);
    public bool AcceptsSecure(string? token) => state.SecureDevices.Any(d => d.Token == token);
    /// <summary>
    /// Returns anonymous objects with id, name and registered, and leaves tokens out.
    /// </summary>
    public object[] Devices() => state.SecureDevices
        .Select(d => (object)new { id = d.ID, name = d.Name, registered = d.Registered })
        .ToArray();
    public string RegisterSecureDevice(string name)
    {
        if (state.SecureDevices.Count >= 32)
            throw new InvalidOperationException("등록 기기 목록에서 사용하지 않는 기기를 해제해주세요.");
        var item = new Device
        {
            Token = NewToken(),
            Name = new string(name.Where(c => !char.IsControl(c)).Take(80).ToArray())
        };
        if (string.IsNullOrWhiteSpace(item.Name)) item.Name = "iPad";
        state.SecureDevices.Add(item);
        try { Save(); }
        catch { state.SecureDevices.Remove(item); throw; }
        return item.Token;
    }
    public void Revoke(string id)
    {
        // An unknown ID does nothing. The index is kept so a failed save can put the device back
        // in its old position.
        Device? found = state.SecureDevices.FirstOrDefault(d => d.ID == id);
        if (found is null) return;
        int index = state.SecureDevices.IndexOf(found);
        state.SecureDevices.RemoveAt(index);
        try { Save(); }
        catch { state.SecureDevices.Insert(index, found); throw; }
    }
    public void EnableSharing()
    {
        bool previous = state.Shared;
        state.Shared = true;
        try { Save(); } catch { state.Shared = previous; throw; }
    }

    public string RegisterDevice()
    {
        if (state.DeviceTokens.Count >= 32)
            throw new InvalidOperationException("등록 가능한 기기 수를 초과했습니다.");
        string token = NewToken();
        state.DeviceTokens.Add(token);
        try { Save(); }
        catch { state.DeviceTokens.Remove(token); throw; }
        return token;
    }
    /// <summary>
    /// Writes the older config file, the same one the constructor migrates from, with a loopback
    /// URL on port 1998 and the master token.
    /// </summary>
    public void WriteMacConfig()
    {
        string directory = Path.GetDirectoryName(path)!;
        WritePrivate(Path.Combine(directory, "RhinoConnection.json"), JsonSerializer.Serialize(new
        {
            url = "http://127.0.0.1:1998",
            token = state.MasterToken
        }));
    }

    void Save() => WritePrivate(path, JsonSerializer.Serialize(state));

    internal static void WritePrivate(string destination, string data)
    {
        // A new GUID in the name, together with CreateNew, gives each write its own temporary file
        // beside the target, so the final Move replaces the target within the same folder.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            FileStreamOptions options = new()
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None
            };
            // On Unix the temporary file is created readable and writable by the owner only, and
            // the mode is applied again to the destination after the move.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (FileStream stream = new(temporary, options))
            using (StreamWriter writer = new(stream)) writer.Write(data);
            File.Move(temporary, destination, overwrite: true);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(destination, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// The serialized shape of RhinoPairedDevices.json, with property names used as JSON keys.
    /// </summary>
    public sealed class State
    {
        public bool Shared { get; set; }
        public bool SecureEnabled { get; set; }
        public string MasterToken { get; set; } = "";
        public List<string> DeviceTokens { get; set; } = [];
        public List<Device> SecureDevices { get; set; } = [];
    }
    public sealed class Device
    {
        /// <summary>
        /// A new device gets a fresh GUID and the current UTC time. For a deserialized device, the
        /// values from the file replace these defaults.
        /// </summary>
        public string ID { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "iPad";
        public string Token { get; set; } = "";
        public DateTimeOffset Registered { get; set; } = DateTimeOffset.UtcNow;
    }
}
