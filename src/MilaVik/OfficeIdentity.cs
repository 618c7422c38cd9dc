using System.Text.Json;
using Galrarel.Shared;

namespace MilaVik;

/// <summary>
/// The office this client belongs to, taken from the settings that the office site appends to the
/// downloaded exe.
/// </summary>
sealed class OfficeIdentity
{
    private static OfficeIdentity? _current;

    public string OfficeId { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    public string Name { get; set; } = "";
    public bool ImportLegacyClient { get; set; }

    /// <summary>
    /// Read on first use from the running exe; ClientBootstrap.Read throws with a message for the
    /// user when the settings are missing or damaged.
    /// </summary>
    public static OfficeIdentity Current
    {
        get => _current ??= JsonSerializer.Deserialize<OfficeIdentity>(ClientBootstrap.Read(Application.ExecutablePath))
            ?? throw new InvalidDataException("Повреждены настройки офиса.");
        set => _current = value;
    }

    /// <summary>
    /// Each office keeps its own folder under LocalApplicationData/MilaVik, where the older
    /// single-office client kept its auth.json directly.
    /// </summary>
    public static string DirectoryFor(string officeId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilaVik", officeId);
}
