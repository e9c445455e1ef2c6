/*
 * Holds one item master record used when entering invoices: code, name, unit, standard unit price,
 * a tax rate that starts at 10, and a note. It also renders the record as list text.
 */
namespace VelviVex
{
    /// <summary>
    /// 品目マスタ
    ///
    /// 請求書入力時に利用する品名、単位、単価などを保存する
    /// </summary>
    public class Product
    {
        /// <summary>品目ID</summary>
        public long Id { get; set; }

        /// <summary>品目コード</summary>
        public string ProductCode { get; set; } = "";

        /// <summary>品名</summary>
        public string ProductName { get; set; } = "";

        /// <summary>単位</summary>
        public string Unit { get; set; } = "";

        /// <summary>標準単価</summary>
        public decimal UnitPrice { get; set; }

        /// <summary>消費税率</summary>
        public decimal TaxRate { get; set; } = 10;

        /// <summary>備考</summary>
        public string Note { get; set; } = "";

        /// <summary>
        /// 一覧表示用の文字列
        /// </summary>
        public override string ToString()
        {
            // 品目コードがある場合のみ
            // 「PC001　ノートパソコン」のように表示する
            if (!string.IsNullOrWhiteSpace(ProductCode))
            {
                // A full-width space separates the code from the name.
                return $"{ProductCode}　{ProductName}";
            }

            // A blank or whitespace-only code falls back to the bare name, so the text never
            // starts with a stray separator.
            return ProductName;
        }
    }
}
