// Stand-in for the office's Galrarel server: it answers every call of the MilaVik client so that
// the client can run here. The SMS gateway is its console (the code is printed), the MikroTik
// address list is its console too (opened access is printed), RDP hosts are loopback ports that
// accept and close connections, and its state lives in memory. The office, its employees and
// settings come from appsettings.json beside it, which the command line can override.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Galrarel.Shared;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var office = builder.Configuration.GetSection("Office").Get<Office>() ?? throw new InvalidDataException("No Office section in the settings.");
var app = builder.Build();

var codes = new ConcurrentDictionary<string, SmsCode>();
var tokens = new ConcurrentDictionary<string, Employee>();
var rdpLogins = new ConcurrentDictionary<string, (string User, string Password)>(
    office.Employees.ToDictionary(employee => employee.Id, employee => (employee.RdpUser, employee.RdpPassword)));

foreach (var port in office.RdpHostPorts)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true) (await listener.AcceptTcpClientAsync()).Dispose();
    });
}

app.MapGet("/client-update", (HttpRequest request) =>
{
    var served = ServedClient(request);
    return Results.Json(new
    {
        officeId = office.Id,
        latestVersion = FileVersionInfo.GetVersionInfo(office.ClientFile).ProductVersion,
        minimumVersion = office.MinimumVersion,
        updateMode = office.UpdateMode,
        protocol = ClientProtocol.Current,
        size = served.Length,
        sha256 = Convert.ToHexString(SHA256.HashData(served)).ToLowerInvariant(),
        // Absolute: under Mono the client's Uri takes "/MilaVik.exe" for an absolute file path.
        downloadUrl = $"{request.Scheme}://{request.Host}/MilaVik.exe",
        fileName = "MilaVik.exe",
        updateRequired = ClientProtocol.IsOlder(request.Headers[ClientProtocol.VersionHeader], office.MinimumVersion)
    });
});

app.MapGet("/MilaVik.exe", (HttpRequest request) => Results.File(ServedClient(request), "application/octet-stream", "MilaVik.exe"));

app.MapPost("/api", async (HttpContext context) =>
{
    var command = context.Request.QueryString.Value?.TrimStart('?') ?? "";
    if (context.Request.Headers[ClientProtocol.OfficeHeader] != office.Id)
        return Fail(403, "OFFICE_MISMATCH", "Клиент скачан для другого офиса. Скачайте его заново с сайта офиса.");
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
    string Text(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    if (command == "clientAppSms")
    {
        if (Find(Text("phone")) is not { } employee) return Fail(404, "PHONE_NOT_FOUND", "Этот номер не зарегистрирован в офисе.");
        var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
        codes[employee.Phone] = new SmsCode(code, DateTime.UtcNow.AddSeconds(office.SmsLifetimeSeconds));
        Console.WriteLine($"SMS +7{employee.Phone}: {code}");
        return Ok(new { expiresInSeconds = office.SmsLifetimeSeconds });
    }
    if (command == "clientAppEnroll")
    {
        if (Find(Text("phone")) is not { } employee) return Fail(404, "PHONE_NOT_FOUND", "Этот номер не зарегистрирован в офисе.");
        var password = Text("password");
        if (password != employee.Password)
        {
            if (!codes.TryGetValue(employee.Phone, out var sms)) return Fail(400, "PASSWORD_INVALID", "Неверный пароль или SMS-код.");
            if (sms.ExpiresAtUtc < DateTime.UtcNow) return Fail(400, "SMS_EXPIRED", "Срок действия SMS-кода истёк. Введите постоянный пароль или запросите новый код.");
            if (password != sms.Code)
            {
                if (++sms.WrongTries < 3) return Fail(400, "PASSWORD_INVALID", "Неверный пароль или SMS-код.");
                codes.TryRemove(employee.Phone, out _);
                return Fail(400, "SMS_ATTEMPTS_EXCEEDED", "Превышено число попыток ввода SMS-кода. Введите постоянный пароль.");
            }
            codes.TryRemove(employee.Phone, out _);
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = employee;
        Console.WriteLine($"ENROLL {employee.Name}: device {Text("deviceName")} ({Text("deviceId")})");
        return Ok(new { token, employeeName = employee.Name });
    }

    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ")) return Fail(401, "TOKEN_MISSING", "Компьютер не авторизован.");
    if (!tokens.TryGetValue(authorization["Bearer ".Length..], out var owner)) return Fail(401, "TOKEN_INVALID", "Авторизация этого компьютера отозвана.");

    if (command == "clientAppConnect")
    {
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "";
        Console.WriteLine($"ACCESS {owner.Name}: IP {ip} на {office.AccessHours} ч");
        return Ok(Profile(owner, ip));
    }
    if (command == "clientAppRdpProfile")
    {
        if (owner.ClientMode != ClientModes.Rdp) return Fail(409, "CLIENT_MODE_CHANGED", "Администратор сменил режим клиента: RDP не используется.");
        return Ok(Profile(owner, ""));
    }
    if (command == "clientAppRdpCredentials")
    {
        var (user, password) = (Text("user"), Text("password"));
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password)) return Fail(400, "RDP_CREDENTIALS_INVALID", "Введите логин и пароль Windows.");
        var stored = rdpLogins[owner.Id];
        if (body.TryGetProperty("hasExpected", out var hasExpected) && hasExpected.GetBoolean() && stored != (Text("expectedUser"), Text("expectedPassword")))
            return Fail(409, "RDP_CREDENTIALS_CHANGED", "Данные RDP уже изменены на другом компьютере. Обновите данные с сервера.");
        rdpLogins[owner.Id] = (user, password);
        Console.WriteLine($"RDP LOGIN {owner.Name}: {user}");
        return Ok(new { employeeId = owner.Id, rdpUser = user, rdpPassword = password });
    }
    if (command == "clientAppDiagnostics")
    {
        var events = body.GetProperty("events").EnumerateArray().ToArray();
        foreach (var item in events) Console.WriteLine($"DIAGNOSTIC {item.GetProperty("code")}: {item.GetProperty("message")}");
        return Ok(new { accepted = events.Length });
    }
    return Fail(404, "UNKNOWN_COMMAND", "Сервер не знает этой команды.");
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Galrarel stand-in: " + string.Join(", ", app.Urls)));
app.Run();

Employee? Find(string phone) => office.Employees.FirstOrDefault(employee => employee.Phone == phone);

object Profile(Employee employee, string ip) => new
{
    officeId = office.Id,
    employeeId = employee.Id,
    employeeName = employee.Name,
    clientMode = employee.ClientMode,
    accessIp = ip,
    accessHours = office.AccessHours,
    openedChannels = office.OpenedChannels,
    warnings = employee.Warnings,
    rdpUser = rdpLogins[employee.Id].User,
    rdpPassword = rdpLogins[employee.Id].Password,
    servers = employee.Servers,
    rdpPort = office.RdpPort,
    probeCount = office.ProbeCount
};

// The client file as the office site serves it: read anew on each request, so a newer build put in
// its place is the update, with this office's settings appended.
byte[] ServedClient(HttpRequest request)
{
    using var served = new MemoryStream();
    served.Write(File.ReadAllBytes(office.ClientFile));
    ClientBootstrap.Append(served, JsonSerializer.Serialize(new
    {
        OfficeId = office.Id,
        ApiUrl = $"{request.Scheme}://{request.Host}/api",
        office.Name,
        office.ImportLegacyClient
    }));
    return served.ToArray();
}

static IResult Ok(object data) => Results.Json(new { ok = true, data });

static IResult Fail(int status, string code, string message) => Results.Json(new { ok = false, error = new { code, message } }, statusCode: status);

sealed class Office
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool ImportLegacyClient { get; set; }
    public string ClientFile { get; set; } = "";
    public string MinimumVersion { get; set; } = "";
    public string UpdateMode { get; set; } = "";
    public int SmsLifetimeSeconds { get; set; }
    public int AccessHours { get; set; }
    public string[] OpenedChannels { get; set; } = [];
    public int RdpPort { get; set; }
    public int ProbeCount { get; set; }
    public int[] RdpHostPorts { get; set; } = [];
    public Employee[] Employees { get; set; } = [];
}

sealed class Employee
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Password { get; set; } = "";
    public string ClientMode { get; set; } = "";
    public string RdpUser { get; set; } = "";
    public string RdpPassword { get; set; } = "";
    public string[] Servers { get; set; } = [];
    public string[] Warnings { get; set; } = [];
}

sealed class SmsCode(string code, DateTime expiresAtUtc)
{
    public string Code { get; } = code;
    public DateTime ExpiresAtUtc { get; } = expiresAtUtc;
    public int WrongTries { get; set; }
}
