/*
 * Holds one bookkeeping entry: its date, type and item, the gross amount split into tax-excluded
 * and tax parts, the tax category and optional rate, and payment and settlement details. String
 * properties default to empty rather than null.
 */
using System;

namespace VelviVex
{
    public class BookEntry
    {
        public long Id { get; set; }

        public DateTime Date { get; set; }

        public string Type { get; set; } = "";

        public string Item { get; set; } = "";

        public decimal Amount { get; set; }

        public decimal TaxExcludedAmount { get; set; }

        public decimal TaxAmount { get; set; }

        public string TaxCategory { get; set; } = "";

        public decimal? TaxRate { get; set; }

        public string PaymentMethod { get; set; } = "";

        public string SettlementStatus { get; set; } = "";

        public DateTime? SettlementDueDate { get; set; }

        public DateTime? SettlementDate { get; set; }

        public string Note { get; set; } = "";
    }
}
