/*
 * Mutable data holder for one estimate line; string fields default to empty, numeric fields to
 * zero.
 */
namespace VelviVex;

public class EstimateDetailRow
{
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal Quantity { get; set; }
    public long ProductId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal Amount { get; set; }
}
