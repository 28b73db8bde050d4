/*
 * Database row for an application user, mapped to table app_users. Email, password hash and Google
 * subject are all nullable, so a user row can exist with any mix of them. AppDbContext makes the
 * normalized user name and the normalized email unique.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data
{
    [Table("app_users")]
    public class EfAppUser
    {
        [Key]
        [Column("id")]
        public Guid Id { get; set; }

        [MaxLength(256)]
        [Column("email")]
        public string? Email { get; set; }

        /// <summary>
        /// NormalizedEmail has a unique index in AppDbContext, so two users cannot hold the same
        /// value.
        /// </summary>
        [MaxLength(256)]
        [Column("normalized_email")]
        public string? NormalizedEmail { get; set; }

        [MaxLength(512)]
        [Column("password_hash")]
        public string? PasswordHash { get; set; }

        [MaxLength(128)]
        [Column("google_subject")]
        public string? GoogleSubject { get; set; }

        /// <summary>
        /// CreatedAtUtc has no initializer, so it stays DateTime.MinValue unless the creator sets
        /// it.
        /// </summary>
        [Column("created_at_utc")]
        public DateTime CreatedAtUtc { get; set; }

        /// <summary>Display name shown in the app; unique with normalized form.</summary>
        [Required]
        [MaxLength(128)]
        [Column("user_name")]
        public string UserName { get; set; } = "";

        /// <summary>Uppercase key for case-insensitive uniqueness.</summary>
        [Required]
        [MaxLength(128)]
        [Column("normalized_user_name")]
        public string NormalizedUserName { get; set; } = "";

        /// <summary>True when email ownership was verified (password sign-up verification link).</summary>
        [Column("email_confirmed")]
        public bool EmailConfirmed { get; set; }

        /// <summary>
        /// The token and its expiry are both nullable, so a user with no pending confirmation can
        /// hold null in each.
        /// </summary>
        [MaxLength(128)]
        [Column("email_confirmation_token")]
        public string? EmailConfirmationToken { get; set; }

        [Column("email_confirmation_token_expires_utc")]
        public DateTime? EmailConfirmationTokenExpiresUtc { get; set; }
    }
}
