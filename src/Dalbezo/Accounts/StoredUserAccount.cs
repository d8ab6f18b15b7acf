/*
 * Pairs a user account with its password credential for storage.
 */
namespace Dalbezo.Accounts;

internal sealed record StoredUserAccount(
    UserAccount Account,
    PasswordCredential Credential);
