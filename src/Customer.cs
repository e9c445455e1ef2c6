/*
 * Holds one customer record as a numeric Id plus string fields that default to empty rather than
 * null, and supplies its display text.
 */
namespace VelviVex
{
    public class Customer
    {
        public long Id { get; set; }

        public string CompanyName { get; set; } = "";
        public string DepartmentName { get; set; } = "";
        public string ContactName { get; set; } = "";
        public string Honorific { get; set; } = "";

        public string PostalCode { get; set; } = "";
        public string Address { get; set; } = "";

        public string Phone { get; set; } = "";
        public string Fax { get; set; } = "";
        public string Email { get; set; } = "";

        public string ClosingDay { get; set; } = "";
        public string PaymentTerms { get; set; } = "";

        public string Note { get; set; } = "";

        /// <summary>
        /// Joins company and department with a full-width space only when the department has
        /// non-whitespace text; a blank department yields the company name alone.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(DepartmentName))
            {
                return CompanyName + "　" + DepartmentName;
            }

            return CompanyName;
        }
    }
}
