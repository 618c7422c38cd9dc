/*
 * Stores the device's authorization state as JSON in the office directory. Load moves an older
 * per-user auth file over once when the office allows it, fills in a missing device id and name,
 * and falls back to a fresh state on any failure. Save replaces the file through a temporary copy,
 * and Reset deletes it so the next Load starts over.
 */
using System.Text.Json;

namespace MilaVik;

static class ClientStorage
{
    private static readonly string AppDirectory = OfficeIdentity.DirectoryFor(OfficeIdentity.Current.OfficeId);
    private static readonly string AuthFilePath = Path.Combine(AppDirectory, "auth.json");

    public static AuthState Load()
    {
        try
        {
            var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilaVik", "auth.json");
            // Migration runs only while the office file is absent. The legacy file is copied, then
            // renamed with a UTC timestamp suffix so it is not imported again.
            if (!File.Exists(AuthFilePath) && OfficeIdentity.Current.ImportLegacyClient && File.Exists(legacyPath))
            {
                Directory.CreateDirectory(AppDirectory);
                File.Copy(legacyPath, AuthFilePath, false);
                File.Move(legacyPath, legacyPath + ".migrated-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
            if (File.Exists(AuthFilePath))
            {
                var state = JsonSerializer.Deserialize<AuthState>(File.ReadAllText(AuthFilePath));
                // A file holding JSON null deserializes to null and falls through to a fresh
                // state.
                if (state is not null)
                {
                    if (string.IsNullOrWhiteSpace(state.DeviceId)) state.DeviceId = Guid.NewGuid().ToString("N");
                    if (string.IsNullOrWhiteSpace(state.DeviceName)) state.DeviceName = Environment.MachineName;
                    return state;
                }
            }
        }
        catch (Exception error) { ClientLogger.Write("AUTH_LOAD_FAILED", "Не удалось прочитать локальную авторизацию", error); }
        // The fresh state is not saved here, so each Load without a stored file yields a new
        // DeviceId until the caller calls Save.
        return new AuthState { DeviceId = Guid.NewGuid().ToString("N"), DeviceName = Environment.MachineName };
    }

    public static void Save(AuthState state)
    {
        Directory.CreateDirectory(AppDirectory);
        var temp = AuthFilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        // The file is written to a temporary path first and then moved over the target with
        // overwrite, so the old file stays intact if serializing or writing fails.
        File.Move(temp, AuthFilePath, true);
    }

    public static void Reset()
    {
        if (File.Exists(AuthFilePath)) File.Delete(AuthFilePath);
    }
}

/// <summary>
/// Serialized by property name with default System.Text.Json settings, so renaming a property
/// changes the stored key and stops older files from loading into it.
/// </summary>
sealed class AuthState
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Token { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string PendingPhone { get; set; } = "";
    public DateTime? SmsExpiresAtUtc { get; set; }
    public string LocalRdpUser { get; set; } = "";
    public string LocalRdpPassword { get; set; } = "";
    public string LocalRdpEmployeeId { get; set; } = "";
    public int LocalRdpPort { get; set; }
}
