namespace Dalbezo.Accounts;

/// <summary>The names are stored as text in LoginLogs.Result (its CHECK allows these three).</summary>
public enum AuthenticationStatus
{
    Success,
    InvalidCredentials,
    Disabled
}
