/*
 * Database row for one trade of an app user, mapped to table trade_histories;
 * StoredTradeHistoryItemDto carries the same fields without Id and UserId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data
{
    [Table("trade_histories")]
    public class EfTradeHistory
    {
        [Key]
        [Column("id")]
        public long Id { get; set; }

        /// <summary>Application user id (not the IB trade account).</summary>
        [Required]
        [MaxLength(64)]
        [Column("user_id")]
        public string UserId { get; set; } = null!;

        /// <summary>
        /// TimestampUtc has no initializer, so an unset timestamp is DateTime.MinValue.
        /// </summary>
        [Column("timestamp_utc")]
        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// Type and Source are plain ints, so renumbering the enums they come from would change the
        /// meaning of rows already stored.
        /// </summary>
        [Column("type")]
        public int Type { get; set; }

        [Required]
        [MaxLength(64)]
        [Column("symbol")]
        public string Symbol { get; set; } = null!;

        [Column("price")]
        public double Price { get; set; }

        [Column("quantity")]
        public double Quantity { get; set; }

        [Column("source")]
        public int Source { get; set; }

        [Required]
        [MaxLength(16)]
        [Column("currency")]
        public string Currency { get; set; } = null!;
    }
}
