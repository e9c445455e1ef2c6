/*
 * Names the two kinds of source a receipt can be made from.
 */
namespace VelviVex;

public enum ReceiptSourceType
{
    Payment,
    Invoice
}
