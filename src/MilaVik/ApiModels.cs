namespace MilaVik;

/// <summary>
/// Every server answer: Ok with Data, or an Error with the code and the message for the user.
/// </summary>
sealed class ApiEnvelope<T>
{
    public bool Ok { get; set; }
    public T? Data { get; set; }
    public ApiError? Error { get; set; }
}

sealed class ApiError
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

sealed class ApiException(string code, string message, int? statusCode = null) : Exception(message)
{
    public string Code { get; } = code;
    public int? StatusCode { get; } = statusCode;
}

sealed class SmsResult
{
    public int ExpiresInSeconds { get; set; }
}

sealed class EnrollResult
{
    public string Token { get; set; } = "";
    public string EmployeeName { get; set; } = "";
}

sealed class ConnectResult
{
    public string OfficeId { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string ClientMode { get; set; } = "";
    public string AccessIp { get; set; } = "";
    public int AccessHours { get; set; }
    public string[] OpenedChannels { get; set; } = [];
    public string[] Warnings { get; set; } = [];
    public string RdpUser { get; set; } = "";
    public string RdpPassword { get; set; } = "";
    public string[] Servers { get; set; } = [];
    public int RdpPort { get; set; }
    public int ProbeCount { get; set; }

    /// <summary>
    /// One endpoint per entry of Servers, "host" or "host:port"; a host without a port gets Port 0,
    /// which the caller replaces with RdpPort, and a port that isn't a number gets -1.
    /// </summary>
    public RdpEndpoint[] Endpoints => Servers.Select(server =>
    {
        var separator = server.LastIndexOf(':');
        return separator < 0
            ? new RdpEndpoint { Server = server }
            : new RdpEndpoint { Server = server[..separator], Port = int.TryParse(server[(separator + 1)..], out var port) ? port : -1 };
    }).ToArray();
}

sealed class RdpEndpoint
{
    public string Server { get; set; } = "";
    public int Port { get; set; }
}

sealed class RdpCredentialsResult
{
    public string EmployeeId { get; set; } = "";
    public string RdpUser { get; set; } = "";
    public string RdpPassword { get; set; } = "";
}

sealed class DiagnosticsResult
{
}
