namespace VelviVex;

/// <summary>
/// One tax-rate line of a BookEntry; a mixed-rate entry has one line per rate.
/// </summary>
public class BookEntryTaxDetail
{
    public long Id { get; set; }
    public long BookEntryId { get; set; }
    public int LineNo { get; set; }
    public string TaxCategory { get; set; } = "";
    public decimal? TaxRate { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal TaxExcludedAmount { get; set; }
    public decimal TaxAmount { get; set; }
}
