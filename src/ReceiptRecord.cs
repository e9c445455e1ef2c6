namespace VelviVex;

/// <summary>
/// One issued receipt, made from a payment or an invoice. CustomerCompanyName is filled by the
/// loaders for the list.
/// </summary>
public class ReceiptRecord
{
    public long Id { get; set; }
    public string ReceiptNumber { get; set; } = "";
    public long? PaymentId { get; set; }
    public long? InvoiceDocumentId { get; set; }
    public long? CustomerId { get; set; }
    public DateTime ReceiptDate { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = "";
    public string Description { get; set; } = "";
    public string Note { get; set; } = "";
    public string CustomerCompanyName { get; set; } = "";
}
