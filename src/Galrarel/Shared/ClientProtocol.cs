/*
 * Defines what client and server share: the two accepted client modes, the protocol number and the
 * header names sent with requests, version parsing and comparison, and a trailer that stores
 * office settings as JSON at the end of an executable. ClientBootstrap.Append writes the trailer.
 * ClientBootstrap.Read finds it by reading backwards from the end of the file, so Append has to be
 * the last write to that file.
 */
namespace Galrarel.Shared;

public static class ClientModes
{
    public const string Authorize = "authorize";
    public const string Rdp = "rdp";

    /// <summary>
    /// Matches the two constants exactly and case-sensitively; null or any other spelling returns
    /// false.
    /// </summary>
    public static bool IsSupported(string mode) => mode is Authorize or Rdp;
}

public static class ClientProtocol
{
    /// <summary>
    /// This is the protocol number this build speaks; the updater treats a manifest Protocol above
    /// it as a reason to require an update.
    /// </summary>
    public const int Current = 4;
    public const string VersionHeader = "X-MilaVik-Version";
    public const string ProtocolHeader = "X-Galrarel-Protocol";
    public const string OfficeHeader = "X-Galrarel-Office";
    public const string DeviceHeader = "X-Galrarel-Device";

    public static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Drops build metadata after '+' and a pre-release tag after '-' before parsing, so
        // 1.2.3-beta+abc parses as 1.2.3. Version.TryParse needs at least major.minor, so a bare 1
        // fails.
        var core = value.Split('+')[0].Split('-')[0];
        if (!Version.TryParse(core, out var parsed))
            return false;
        version = parsed;
        return true;
    }

    /// <summary>
    /// This evaluates as !parsed(actual) || (parsed(minimum) &amp;&amp; actual &lt; minimum). An
    /// unparseable actual version counts as older, and an unparseable minimum counts as not older.
    /// Components compare numerically, so 1.4.0 is older than 1.10.0.
    /// </summary>
    public static bool IsOlder(string? actual, string? minimum) =>
        !TryParseVersion(actual, out var current) || TryParseVersion(minimum, out var required) && current < required;
}

public static class ClientBootstrap
{
    /// <summary>
    /// Signature that follows the 4-byte length; Read rejects a file whose last bytes differ from
    /// it.
    /// </summary>
    private static readonly byte[] Marker = System.Text.Encoding.ASCII.GetBytes("GALRAREL-OFFICE-1");
    /// <summary>
    /// Upper bound in bytes for the JSON payload, checked both when writing and when reading.
    /// </summary>
    public const int MaximumLength = 16 * 1024;

    /// <summary>
    /// Writes the payload, then its byte length as four bytes, then the marker, all at the stream's
    /// current position. Empty or oversize JSON throws before anything is written.
    /// </summary>
    public static void Append(Stream destination, string json)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        if (bytes.Length == 0 || bytes.Length > MaximumLength) throw new InvalidDataException("Invalid office payload size.");
        destination.Write(bytes);
        destination.Write(BitConverter.GetBytes(bytes.Length));
        destination.Write(Marker);
    }

    public static string Read(string executable)
    {
        // The sharing flags let the file be opened while other handles hold it for writing or
        // deletion.
        using var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the trailer alone cannot hold any settings.
        if (stream.Length < Marker.Length + 4) throw new InvalidDataException("В клиенте отсутствуют настройки офиса. Скачайте его с сайта офиса.");
        // The trailer is the length (4 bytes) followed by the marker, so reading starts
        // Marker.Length + 4 bytes before the end.
        stream.Seek(-Marker.Length - 4, SeekOrigin.End);
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
        var length = reader.ReadInt32();
        var marker = reader.ReadBytes(Marker.Length);
        for (var index = 0; index < Marker.Length; index++) if (marker[index] != Marker[index]) throw new InvalidDataException("В клиенте отсутствуют настройки офиса. Скачайте его с сайта офиса.");
        // The length must also fit in the bytes before the trailer: a 100-byte payload needs a
        // file of at least 100 + 4 + Marker.Length bytes.
        if (length < 1 || length > MaximumLength || length > stream.Length - Marker.Length - 4) throw new InvalidDataException("Повреждены настройки офиса.");
        // Jumps back past both trailer and payload; with a length of 100 that is Marker.Length +
        // 104 bytes before the end.
        stream.Seek(-Marker.Length - 4 - length, SeekOrigin.End);
        // The decoder is built to throw on invalid byte sequences instead of substituting
        // replacement characters.
        return new System.Text.UTF8Encoding(false, true).GetString(reader.ReadBytes(length));
    }
}
