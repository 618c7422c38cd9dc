namespace MilaVik;

/// <summary>
/// Fills gaps in the server's RDP login with the values remembered on this computer for the same
/// employee.
/// </summary>
static class RdpCredentialFlow
{
    public static RdpCredentialsResult Resolve(ConnectResult profile, AuthState state)
    {
        var sameEmployee = state.LocalRdpEmployeeId == profile.EmployeeId;
        return new RdpCredentialsResult
        {
            EmployeeId = profile.EmployeeId,
            RdpUser = !string.IsNullOrWhiteSpace(profile.RdpUser) ? profile.RdpUser : sameEmployee ? state.LocalRdpUser : "",
            RdpPassword = !string.IsNullOrEmpty(profile.RdpPassword) ? profile.RdpPassword : sameEmployee ? state.LocalRdpPassword : ""
        };
    }

    public static void Remember(AuthState state, RdpCredentialsResult credentials)
    {
        state.LocalRdpUser = credentials.RdpUser;
        state.LocalRdpPassword = credentials.RdpPassword;
        state.LocalRdpEmployeeId = credentials.EmployeeId;
    }
}
