/*
 * Mutable row of product id, description, quantity, unit, unit price, tax rate and amount; nothing
 * here derives or checks any value.
 */
namespace VelviVex;

public class DeliveryDetailRow
{
    public long ProductId { get; set; }

    public string Description { get; set; } = "";

    public decimal Quantity { get; set; }

    public string Unit { get; set; } = "";

    public decimal UnitPrice { get; set; }

    public decimal TaxRate { get; set; }

    public decimal Amount { get; set; }
}
