/*
 * Holds one estimate, delivery or invoice: its numbers and dates, its stored totals, customer and
 * issuer details kept as plain text fields, and its lines in Details. DueDate and SourceDocumentId
 * are nullable and may be absent.
 */
namespace VelviVex;

/// <summary>
/// An estimate, delivery or invoice. The customer and issuer blocks are copied in when the
/// document is saved, so a printed document does not change when the settings do.
/// </summary>
public class SalesDocument
{
    public long Id { get; set; }
    public string DocumentNumber { get; set; } = "";
    public long? SourceDocumentId { get; set; }
    public long? CustomerId { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string Subject { get; set; } = "";
    public string PersonInCharge { get; set; } = "";
    public string Notes { get; set; } = "";
    public string PaymentTerms { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Subtotal, TaxAmount and TotalAmount are plain stored values, and nothing in this class keeps
    /// them in step with Details.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }

    public string CustomerCompanyName { get; set; } = "";
    public string CustomerDepartmentName { get; set; } = "";
    public string CustomerContactName { get; set; } = "";
    public string CustomerHonorific { get; set; } = "";
    public string CustomerPostalCode { get; set; } = "";
    public string CustomerAddress { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerFax { get; set; } = "";
    public string CustomerEmail { get; set; } = "";

    /// <summary>
    /// The issuer fields follow CompanySettings, except that there is no issuer counterpart for
    /// Address2.
    /// </summary>
    public string IssuerCompanyName { get; set; } = "";
    public string IssuerPostalCode { get; set; } = "";
    public string IssuerAddress { get; set; } = "";
    public string IssuerPhone { get; set; } = "";
    public string IssuerFax { get; set; } = "";
    public string IssuerEmail { get; set; } = "";
    public string IssuerInvoiceRegistrationNumber { get; set; } = "";
    public string IssuerBankName { get; set; } = "";
    public string IssuerBankBranchName { get; set; } = "";
    public string IssuerBankAccountType { get; set; } = "";
    public string IssuerBankAccountNumber { get; set; } = "";
    public string IssuerBankAccountHolder { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so a document with no lines has an empty Details rather than null.
    /// </summary>
    public List<SalesDocumentDetail> Details { get; set; } = new();
}
