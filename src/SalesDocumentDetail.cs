namespace VelviVex;

/// <summary>
/// One line of a SalesDocument. Amount is Quantity times UnitPrice before tax.
/// </summary>
public class SalesDocumentDetail
{
    public long Id { get; set; }
    public long? ProductId { get; set; }
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public decimal TaxRate { get; set; }
    public string Note { get; set; } = "";
}
