/*
 * Edits the product master with a list box of saved products and a set of input fields for one
 * record. The selectedProductId field ties the two together: null means the inputs describe a new
 * product, and a value means they edit the listed product with that Id. Picking a list entry
 * copies it into the inputs. Saving validates the inputs, adds or updates the product through
 * DataService, then reloads the list and reselects by Id. Tax rates must be loaded before products
 * are shown or inputs cleared, because both pick entries from the tax rate combo box.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    /// <summary>
    /// 品目設定画面のコードビハインド
    /// </summary>
    public partial class ProductSettingsWindow : Window
    {
        /// <summary>選択中の品目ID（新規登録時はnull）</summary>
        private long? selectedProductId = null;

        public ProductSettingsWindow()
        {
            InitializeComponent();
            // Items are decimals, so this format shows 10 as "10%" and 2.5 as "2.5%" while
            // SelectedItem stays a number that GetSelectedTaxRate can read.
            TaxRateComboBox.ItemStringFormat = "0.##'%'";

            Loaded += ProductSettingsWindow_Loaded;
            ProductListBox.SelectionChanged += ProductListBox_SelectionChanged;
            NewButton.Click += NewButton_Click;
            SaveButton.Click += SaveButton_Click;
            DeleteButton.Click += DeleteButton_Click;
            CloseButton.Click += CloseButton_Click;
        }

        /// <summary>品目一覧を読み込む</summary>
        private void ProductSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters here. ClearInput selects the first tax rate, and any reselection in
            // LoadProductList calls SetTaxRate, so both need the rate list filled first.
            LoadTaxRates();
            LoadProductList();
            ClearInput();
        }

        /// <summary>品目一覧を表示する</summary>
        private void LoadProductList()
        {
            try
            {
                // The id is copied before the list is rebuilt. Clearing the items drops the
                // selection, but the SelectionChanged handler ignores an empty selection, so the
                // id is not reset by the clear.
                long? reselectProductId = selectedProductId;
                List<Product> productList = DataService.LoadProducts();

                ProductListBox.Items.Clear();

                foreach (Product product in productList)
                {
                    ProductListBox.Items.Add(product);
                }

                // Matching is done by Id rather than by object reference. Selecting the match
                // fires SelectionChanged, which refills the inputs from the reloaded values. If no
                // entry has that Id, nothing is selected and the inputs keep their text.
                if (reselectProductId.HasValue)
                {
                    foreach (object itemObject in ProductListBox.Items)
                    {
                        if (itemObject is Product product && product.Id == reselectProductId.Value)
                        {
                            ProductListBox.SelectedItem = product;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                // If DataService.LoadProducts throws, the failure is only reported, and the list
                // keeps its previous contents because Items.Clear has not run yet.
                MessageBox.Show(
                    $"品目一覧の読み込み中にエラーが発生しました。\n\n{exception.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>選択した品目を入力欄へ表示する</summary>
        private void ProductListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, as after Items.Clear or the New button, returns early and
            // leaves both the inputs and selectedProductId untouched; ClearInput is what resets
            // them.
            if (ProductListBox.SelectedItem is not Product selectedProduct)
            {
                return;
            }

            selectedProductId = selectedProduct.Id;
            ProductCodeTextBox.Text = selectedProduct.ProductCode;
            ProductNameTextBox.Text = selectedProduct.ProductName;
            UnitComboBox.Text = selectedProduct.Unit;
            // The "0.##" format keeps up to two decimals, so 1200.6 appears as "1200.6".
            UnitPriceTextBox.Text = selectedProduct.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture);
            NoteTextBox.Text = selectedProduct.Note;
            // The rate is set last, through SetTaxRate, which selects the listed entry equal to
            // the stored rate.
            SetTaxRate(selectedProduct.TaxRate);
        }

        /// <summary>新規登録画面に戻す</summary>
        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection alone does not reset the inputs, because the selection
            // handler ignores null, so ClearInput must follow.
            ProductListBox.SelectedItem = null;
            ClearInput();
            ProductCodeTextBox.Focus();
        }

        /// <summary>品目を保存する</summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name is the only required field, and it is trimmed, so a name of only spaces
                // counts as empty.
                string productName = ProductNameTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(productName))
                {
                    MessageBox.Show(
                        "品名を入力してください。",
                        "入力確認",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    ProductNameTextBox.Focus();
                    return;
                }

                // Thousands separators are stripped before parsing, so "1,200" is read as 1200. An
                // empty field is taken as a price of 0 rather than an error.
                string unitPriceText = UnitPriceTextBox.Text.Trim().Replace(",", "");
                decimal unitPrice;

                if (string.IsNullOrWhiteSpace(unitPriceText))
                {
                    unitPrice = 0m;
                }
                else if (!decimal.TryParse(unitPriceText, out unitPrice))
                {
                    MessageBox.Show(
                        "標準単価は数字で入力してください。",
                        "入力確認",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    UnitPriceTextBox.Focus();
                    return;
                }

                // Zero passes; only negative prices such as "-5" are rejected.
                if (unitPrice < 0)
                {
                    MessageBox.Show(
                        "標準単価は0円以上で入力してください。",
                        "入力確認",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    UnitPriceTextBox.Focus();
                    return;
                }

                decimal taxRate = GetSelectedTaxRate();

                // Id 0 is used for a product that has no saved id yet. For an edit, the Id carries
                // the selected product's Id into UpdateProduct.
                Product product = new Product
                {
                    Id = selectedProductId ?? 0,
                    ProductCode = ProductCodeTextBox.Text.Trim(),
                    ProductName = productName,
                    Unit = UnitComboBox.Text.Trim(),
                    UnitPrice = unitPrice,
                    TaxRate = taxRate,
                    Note = NoteTextBox.Text.Trim()
                };

                if (selectedProductId.HasValue)
                {
                    DataService.UpdateProduct(product);
                }
                else
                {
                    // Storing AddProduct's return value switches the window into edit mode for
                    // this record. Pressing Save again then updates it instead of adding a second
                    // copy, and the reload below reselects it.
                    selectedProductId = DataService.AddProduct(product);
                }

                // The reload runs before the success message, so the list already shows the saved
                // values.
                LoadProductList();

                MessageBox.Show(
                    "品目を保存しました。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(
                    $"品目の保存中にエラーが発生しました。\n\n{exception.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>選択中の品目を削除する</summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to delete until a list entry is chosen or a new product has been
            // saved.
            if (!selectedProductId.HasValue)
            {
                MessageBox.Show(
                    "削除する品目を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "選択している品目を削除しますか？",
                "削除確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                DataService.DeleteProduct(selectedProductId.Value);

                // The id is dropped before reloading so that LoadProductList does not try to
                // reselect the deleted product.
                selectedProductId = null;

                LoadProductList();
                ClearInput();

                MessageBox.Show(
                    "品目を削除しました。",
                    "削除完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(
                    $"品目の削除中にエラーが発生しました。\n\n{exception.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>入力欄を新規登録用に初期化する</summary>
        private void ClearInput()
        {
            // This returns the window to new-entry mode, so the next save calls AddProduct.
            selectedProductId = null;

            ProductCodeTextBox.Clear();
            ProductNameTextBox.Clear();
            // The unit box accepts typed text, so both its selected index and its text are reset
            // to keep no earlier choice.
            UnitComboBox.SelectedIndex = -1;
            UnitComboBox.Text = "";
            UnitPriceTextBox.Clear();
            // The first loaded tax rate becomes the default for a new product.
            TaxRateComboBox.SelectedIndex = 0;
            NoteTextBox.Clear();
        }
        /// <summary>有効な消費税率一覧を読み込む</summary>
        private void LoadTaxRates()
        {
            // The list is cleared first so that a repeated load does not duplicate rates.
            TaxRateComboBox.Items.Clear();

            // Only the rates DataService returns for today's date are offered.
            List<decimal> taxRateList =
                DataService.LoadActiveProductTaxRates(System.DateTime.Today);

            foreach (decimal taxRate in taxRateList)
            {
                TaxRateComboBox.Items.Add(taxRate);
            }
        }

        /// <summary>選択中の消費税率を取得する</summary>
        private decimal GetSelectedTaxRate()
        {
            // The rate is resolved in order: the selected rate, else the first listed rate, else
            // 10, which matches Product's default.
            if (TaxRateComboBox.SelectedItem is decimal selectedTaxRate)
            {
                return selectedTaxRate;
            }

            if (TaxRateComboBox.Items.Count > 0 &&
                TaxRateComboBox.Items[0] is decimal firstTaxRate)
            {
                return firstTaxRate;
            }

            return 10m;
        }

        /// <summary>指定した消費税率をコンボボックスで選択する</summary>
        private void SetTaxRate(decimal taxRate)
        {
            foreach (object item in TaxRateComboBox.Items)
            {
                // Decimal equality compares values, so a stored 10.00 matches a listed 10.
                if (item is decimal itemTaxRate &&
                    itemTaxRate == taxRate)
                {
                    TaxRateComboBox.SelectedItem = item;
                    return;
                }
            }

            // 期限切れなどで一覧に表示されない古い税率を編集する場合は
            // 既存の品目を消費税不明にしないよう一覧へ追加する
            TaxRateComboBox.Items.Add(taxRate);
            // The added rate stays in the list until LoadTaxRates runs again, and that only
            // happens on Loaded.
            TaxRateComboBox.SelectedItem = taxRate;
        }

        /// <summary>閉じるボタン</summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
