/*
 * Holds the own company's contact, invoice registration and bank details as plain strings. Every
 * field defaults to an empty string, so reading a field never gives null even when nothing was
 * entered.
 */
namespace VelviVex;

/// <summary>
/// The own company's details, printed as the issuer block of every document.
/// </summary>
public class CompanySettings
{
    public string CompanyName { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Address { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Email { get; set; } = "";
    public string InvoiceRegistrationNumber { get; set; } = "";
    public string BankName { get; set; } = "";
    public string BankBranchName { get; set; } = "";
    public string BankAccountType { get; set; } = "";
    public string BankAccountNumber { get; set; } = "";
    public string BankAccountHolder { get; set; } = "";
}
