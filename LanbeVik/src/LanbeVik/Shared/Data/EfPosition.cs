/*
 * Database row for one net position of an app user, mapped to table positions. It holds the same
 * fields as StoredPositionItemDto, plus the id, the user id and the update time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data
{
    [Table("positions")]
    public class EfPosition
    {
        [Key]
        [Column("id")]
        public long Id { get; set; }

        /// <summary>Application user id (not the IB trade account).</summary>
        [Required]
        [MaxLength(64)]
        [Column("user_id")]
        public string UserId { get; set; } = null!;

        [MaxLength(32)]
        [Column("account")]
        public string? Account { get; set; }

        [Required]
        [MaxLength(64)]
        [Column("symbol")]
        public string Symbol { get; set; } = null!;

        [MaxLength(32)]
        [Column("sec_type")]
        public string? SecType { get; set; }

        [MaxLength(16)]
        [Column("currency")]
        public string? Currency { get; set; }

        [MaxLength(32)]
        [Column("exchange")]
        public string? Exchange { get; set; }

        [MaxLength(32)]
        [Column("primary_exch")]
        public string? PrimaryExch { get; set; }

        [Column("con_id")]
        public int ConId { get; set; }

        [Column("qty_sum")]
        public double QtySum { get; set; }

        [Column("source")]
        public int Source { get; set; }

        /// <summary>
        /// UpdatedAtUtc is set when the object is constructed and is not refreshed on save.
        /// </summary>
        [Column("updated_at_utc")]
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
