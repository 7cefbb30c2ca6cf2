/*
 * Signs workstation staff in and manages their accounts using salted PBKDF2-SHA256 passphrase
 * hashes, stored as lowercase hex with their iteration count on each user row. Account creation
 * hashes through HashPassphrase, and Login checks through VerifyPassphrase before returning a
 * UserSession. The three passphrase-change paths each apply their own checks, then share
 * ApplyNewPassphrase to rehash and save. Each account write calls SaveChanges before appending its
 * audit entry. Login appends an audit entry without saving any user change.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Persistence;

namespace DalviZa.Infrastructure.Services;

/// <summary>Who is at this workstation. Passphrase login with PBKDF2; roles gate release verification.</summary>
public class AuthService
{
    private readonly FenvarexDbContext db;
    private readonly AuditService audit;

    /// <summary>The exact phrase that must be typed to confirm a forgot-passphrase reset.</summary>
    public const string ForgotConfirmPhrase = "RESET MY PASSPHRASE";

    public AuthService(FenvarexDbContext db, AuditService audit)
    {
        this.db = db;
        this.audit = audit;
    }

    /// <summary>
    /// Draws a fresh 16-byte random salt for every call, so the same passphrase never yields the
    /// same stored hash twice.
    /// </summary>
    public static (string salt, string hash, int iterations) HashPassphrase(string passphrase)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        const int iterations = 120_000;
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations,
            HashAlgorithmName.SHA256, 32);
        // Hex doubles the length, so the stored salt is 32 characters and the stored 32-byte hash
        // is 64 characters.
        return (Convert.ToHexString(salt).ToLowerInvariant(), Convert.ToHexString(hash).ToLowerInvariant(), iterations);
    }

    /// <summary>
    /// Uses the iteration count stored with the record rather than the current constant, so older
    /// hashes made with a different count still verify.
    /// </summary>
    public static bool VerifyPassphrase(string passphrase, string saltHex, string hashHex, int iterations)
    {
        // Malformed hex or an out-of-range iteration count makes the framework throw, and the
        // catch turns that into a plain failed check.
        try
        {
            var salt = Convert.FromHexString(saltHex);
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations,
                HashAlgorithmName.SHA256, 32);
            // FixedTimeEquals returns false on a length mismatch and compares equal-length input
            // without stopping at the first differing byte.
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(hashHex));
        }
        catch { return false; }
    }

    /// <summary>First-run setup: creates the workstation owner/admin account.</summary>
    public (ServiceResult, AppUser?) CreateFirstUser(string userName, string displayName, string passphrase)
    {
        var trimmedName = userName?.Trim();
        // The duplicate check compares the trimmed name, which is also the form that is stored.
        if (db.Users.Any(u => u.UserName == trimmedName))
            return (ServiceResult.Fail("That user name is already in use."), null);
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 8)
            return (ServiceResult.Fail("Passphrase must be at least 8 characters."), null);
        var (salt, hash, iters) = HashPassphrase(passphrase);
        // Always grants OwnerAdmin, and a blank display name falls back to the user name exactly
        // as it was passed.
        var user = new AppUser
        {
            UserName = userName.Trim(), DisplayName = string.IsNullOrWhiteSpace(displayName) ? userName : displayName,
            Role = UserRole.OwnerAdmin, PassphraseSalt = salt, PassphraseHash = hash, PassphraseIterations = iters
        };
        db.Users.Add(user);
        db.SaveChanges();
        // The new user is recorded as its own actor, because there is no signed-in session yet.
        audit.Append(user.DisplayName, user.Id, "user.created", "user", user.Id.ToString(), "First owner/admin created");
        return (ServiceResult.Succeed(user.Id), user);
    }

    public (ServiceResult, UserSession?) Login(string userName, string passphrase)
    {
        // Inactive accounts are filtered out here, so they fail sign-in with the same message as a
        // wrong passphrase.
        var user = db.Users.FirstOrDefault(u => u.UserName == userName.Trim() && u.IsActive);
        // An unknown user and a wrong passphrase share one message, so the reply does not reveal
        // which part was wrong.
        if (user == null || !VerifyPassphrase(passphrase, user.PassphraseSalt, user.PassphraseHash, user.PassphraseIterations))
            return (ServiceResult.Fail("Sign-in failed. Check the user name and passphrase."), null);
        audit.Append(user.DisplayName, user.Id, "user.login", "user", user.Id.ToString(), "");
        return (ServiceResult.Succeed(user.Id),
            new UserSession(user.Id, user.UserName, user.DisplayName, user.Role));
    }

    /// <summary>A staff account by id, or null.</summary>
    public AppUser? GetUser(Guid id) =>
        db.Users.AsNoTracking().FirstOrDefault(u => u.Id == id);

    public (ServiceResult, AppUser?) AddUser(string actorName, Guid actorId, string userName, string displayName,
        UserRole role, string passphrase)
    {
        // Here the length check runs before the duplicate-name check, so a short passphrase is
        // reported first even if the name is taken.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 8)
            return (ServiceResult.Fail("Passphrase must be at least 8 characters."), null);
        if (db.Users.Any(u => u.UserName == userName.Trim()))
            return (ServiceResult.Fail("That user name is already in use."), null);
        var (salt, hash, iters) = HashPassphrase(passphrase);
        var user = new AppUser { UserName = userName.Trim(), DisplayName = displayName, Role = role,
            PassphraseSalt = salt, PassphraseHash = hash, PassphraseIterations = iters };
        db.Users.Add(user);
        db.SaveChanges();
        audit.Append(actorName, actorId, "user.added", "user", user.Id.ToString(), $"role={role}");
        return (ServiceResult.Succeed(user.Id), user);
    }

    /// <summary>
    /// AsNoTracking means edits to the returned users are not saved by a later SaveChanges on this
    /// context.
    /// </summary>
    public List<AppUser> ListUsers() => db.Users.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.DisplayName).ToList();

    /// <summary>The signed-in user changes their own passphrase, proving the current one first.</summary>
    public ServiceResult ChangeOwnPassphrase(UserSession session, string current, string newPassphrase)
    {
        if (string.IsNullOrWhiteSpace(newPassphrase) || newPassphrase.Length < 8)
            return ServiceResult.Fail("The new passphrase must be at least 8 characters.");
        // Reloads the account by session id and requires it to be active, so a session for a
        // since-deactivated user cannot change the passphrase.
        var user = db.Users.FirstOrDefault(u => u.Id == session.UserId && u.IsActive);
        if (user == null) return ServiceResult.Fail("Account not found.");
        if (!VerifyPassphrase(current, user.PassphraseSalt, user.PassphraseHash, user.PassphraseIterations))
            return ServiceResult.Fail("The current passphrase is not correct.");
        return ApplyNewPassphrase(user, session.DisplayName, session.UserId, "user.passphrase.changed",
            "changed their own passphrase", newPassphrase);
    }

    /// <summary>Owner sets a new passphrase for another staff account.</summary>
    public ServiceResult ResetStaffPassphrase(UserSession session, string targetUserName, string newPassphrase)
    {
        // Only OwnerAdmin may reset another account's passphrase, and the target's current
        // passphrase is not required.
        if (session.Role != UserRole.OwnerAdmin)
            return ServiceResult.Fail("Only the pharmacy owner can set another account's passphrase.");
        if (string.IsNullOrWhiteSpace(newPassphrase) || newPassphrase.Length < 8)
            return ServiceResult.Fail("The new passphrase must be at least 8 characters.");
        // The target is matched by trimmed user name and must be active.
        var user = db.Users.FirstOrDefault(u => u.UserName == targetUserName.Trim() && u.IsActive);
        if (user == null) return ServiceResult.Fail("No active account with that user name.");
        return ApplyNewPassphrase(user, session.DisplayName, session.UserId, "user.passphrase.reset",
            "reset the passphrase for '" + user.UserName + "'", newPassphrase);
    }

    /// <summary>
    /// Workstation-local forgot-passphrase reset: anyone who can reach this one app sets a new
    /// passphrase for a user name (roles, data and patients untouched), ALWAYS audit-recorded.
    /// Requires typing <see cref="ForgotConfirmPhrase"/> so it is a deliberate local act. It proves
    /// no identity, so it is refused for accounts that can verify releases.
    /// </summary>
    public ServiceResult ForgotPassphraseReset(string userName, string confirmation, string newPassphrase)
    {
        // Leading and trailing spaces are trimmed and letter case is ignored, so "  reset my
        // passphrase " is accepted.
        if (confirmation.Trim().ToUpperInvariant() != ForgotConfirmPhrase)
            return ServiceResult.Fail("Type " + ForgotConfirmPhrase + " to confirm the reset.");
        if (string.IsNullOrWhiteSpace(newPassphrase) || newPassphrase.Length < 8)
            return ServiceResult.Fail("The new passphrase must be at least 8 characters.");
        var user = db.Users.FirstOrDefault(u => u.UserName == userName.Trim() && u.IsActive);
        if (user == null) return ServiceResult.Fail("No active account with that user name.");
        // These are the same roles for which UserSession.CanVerify is true, so a verifying account
        // can only get a new passphrase by proving its current one or through the owner.
        if (user.Role is UserRole.OwnerAdmin or UserRole.ManagerReviewer)
            return ServiceResult.Fail("This account can verify releases, so its passphrase cannot be reset without proof of identity.");
        // There is no signed-in actor, so the audit entry is attributed to "workstation" with a
        // null actor id.
        return ApplyNewPassphrase(user, "workstation", null, "user.passphrase.forgot_reset",
            "forgot-passphrase reset for '" + user.UserName + "' (roles and data unchanged)", newPassphrase);
    }

    /// <summary>
    /// Expects a tracked user entity loaded from this context, so that changing its fields and
    /// calling SaveChanges persists the new hash before the audit entry is written.
    /// </summary>
    private ServiceResult ApplyNewPassphrase(AppUser user, string actorName, Guid? actorId, string action,
        string detailsPhrase, string newPassphrase)
    {
        var (salt, hash, iters) = HashPassphrase(newPassphrase);
        user.PassphraseSalt = salt;
        user.PassphraseHash = hash;
        user.PassphraseIterations = iters;
        db.SaveChanges();
        audit.Append(actorName, actorId, action, "user", user.Id.ToString(), detailsPhrase);
        return ServiceResult.Succeed(user.Id);
    }
}

/// <summary>The signed-in account for this workstation session.</summary>
public record UserSession(Guid UserId, string UserName, string DisplayName, UserRole Role)
{
    /// <summary>
    /// OwnerAdmin and ManagerReviewer may verify releases.
    /// </summary>
    public bool CanVerify => Role is UserRole.OwnerAdmin or UserRole.ManagerReviewer;

    /// <summary>
    /// Returns true for every instance, because the record has no signed-out state.
    /// </summary>
    public bool IsAuthenticated => true;

    /// <summary>The shared review login cannot verify a release.</summary>
    public bool ReadOnly => Role == UserRole.ReviewerReadOnly;
}
