/*
 * Immutable records describing a user account, the outcome of an authentication attempt, and one
 * login log entry.
 */
using System.Security.Cryptography;
using Dalbezo.Data;
using Microsoft.Data.Sqlite;

namespace Dalbezo.Accounts;

public sealed record UserAccount(
    Guid UserId,
    string UserName,
    bool IsBuiltIn,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset PasswordChangedAtUtc,
    DateTimeOffset? LastLoginAtUtc,
    long Revision);

public sealed record AuthenticationResult(AuthenticationStatus Status, UserAccount? User)
{
    /// <summary>
    /// A Success status alone is not enough; a null User still reports failure, so callers that
    /// check Succeeded can use User without a null check.
    /// </summary>
    public bool Succeeded => Status == AuthenticationStatus.Success && User is not null;
}

public sealed record UserLoginLog(
    long LoginLogId,
    Guid? UserId,
    string UserName,
    DateTimeOffset LoginAtUtc,
    AuthenticationStatus Result);
