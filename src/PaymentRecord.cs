namespace VelviVex;

/// <summary>
/// One payment received, either against an invoice or booked directly with its own ledger entry.
/// CustomerCompanyName is filled by the loaders for the lists.
/// </summary>
public class PaymentRecord
{
    public long Id { get; set; }
    public string PaymentNumber { get; set; } = "";
    public long? InvoiceDocumentId { get; set; }
    public long? CustomerId { get; set; }
    public long? BookEntryId { get; set; }
    public DateTime PaymentDate { get; set; }
    public decimal Amount { get; set; }
    public decimal TaxExcludedAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Mixed10GrossAmount { get; set; }
    public decimal Mixed8GrossAmount { get; set; }
    public string TaxCategory { get; set; } = "";
    public decimal? TaxRate { get; set; }
    public string PaymentMethod { get; set; } = "";
    public string SettlementStatus { get; set; } = "";
    public DateTime? SettlementDueDate { get; set; }
    public DateTime? SettlementDate { get; set; }
    public string Note { get; set; } = "";
    public string CustomerCompanyName { get; set; } = "";
}
