/*
 * Holds one invoice line's product id, description, unit, quantity, unit price, tax rate and
 * amount as settable properties, with both strings starting empty.
 */
using System.Text.Json;

namespace VelviVex
{
    public class InvoiceDetailRow
    {
        public long ProductId { get; set; }

        public string Description { get; set; } = "";

        public string Unit { get; set; } = "";

        public decimal Quantity { get; set; }

        public decimal UnitPrice { get; set; }

        public decimal TaxRate { get; set; }

        public decimal Amount { get; set; }
    }
}
