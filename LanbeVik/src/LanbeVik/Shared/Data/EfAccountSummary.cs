/*
 * Database row for one account summary value of one app user, mapped to table account_summaries
 * with snake_case columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data
{
    [Table("account_summaries")]
    public class EfAccountSummary
    {
        [Key]
        [Column("id")]
        public long Id { get; set; }

        /// <summary>Application user id (not the IB trade account).</summary>
        [Required]
        [MaxLength(64)]
        [Column("user_id")]
        public string UserId { get; set; } = null!;

        [Required]
        [MaxLength(32)]
        [Column("account")]
        public string Account { get; set; } = null!;

        [Required]
        [MaxLength(64)]
        [Column("tag")]
        public string Tag { get; set; } = null!;

        [Required]
        [MaxLength(16)]
        [Column("currency")]
        public string Currency { get; set; } = null!;

        /// <summary>
        /// Value is stored as varchar(256) and may be null.
        /// </summary>
        [Column("value", TypeName = "varchar(256)")]
        public string? Value { get; set; }

        /// <summary>
        /// UpdatedAtUtc takes the current UTC time when the object is constructed, not when it is
        /// saved.
        /// </summary>
        [Column("updated_at_utc")]
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
