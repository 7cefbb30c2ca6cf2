/*
 * Holds a user account: login name, display name, role, an active flag, and the salt, hash and
 * iteration count for its passphrase.
 */
namespace DalviZa.Domain.Entities
{
    public class AppUser
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string UserName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public UserRole Role { get; set; }
        public string PassphraseSalt { get; set; } = "";
        public string PassphraseHash { get; set; } = "";
        /// <summary>
        /// New records start at 120000 iterations, and the count is stored on each record next to
        /// its salt and hash.
        /// </summary>
        public int PassphraseIterations { get; set; } = 120000;
        public bool IsActive { get; set; } = true;
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
    }
}
