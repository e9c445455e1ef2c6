/*
 * Lists receipts in a data grid and opens ReceiptWindow as a modal dialog to create or edit one.
 * The grid's source is replaced from DataService.LoadReceipts at construction, after each dialog
 * closes, and after a successful delete. Opening and deleting both act on the grid's selected
 * ReceiptRecord and stop with a prompt when none is selected. Deleting also asks for confirmation,
 * showing the receipt's number, customer and amount.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelviVex
{
    /// <summary>
    /// 領収書一覧画面
    /// </summary>
    public partial class ReceiptListWindow : Window
    {
        /// <summary>
        /// 領収書一覧画面を初期化する
        /// </summary>
        public ReceiptListWindow()
        {
            InitializeComponent();

            // Loading in the constructor fills the grid before the window is first shown.
            LoadReceipts();
        }

        /// <summary>
        /// 領収書一覧を読み込む
        /// </summary>
        private void LoadReceipts()
        {
            // Each call replaces the whole source, so the rows always come from a fresh load.
            ReceiptDataGrid.ItemsSource = DataService.LoadReceipts();
        }

        /// <summary>
        /// 新規領収書を作成する
        /// </summary>
        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            ReceiptWindow receiptWindow = new ReceiptWindow
            {
                Owner = this
            };

            // ShowDialog blocks here until the receipt window is closed.
            receiptWindow.ShowDialog();

            // 保存された場合に備えて一覧を再読み込みする
            LoadReceipts();
        }

        /// <summary>
        /// 選択した領収書を開く
        /// </summary>
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedReceipt();
        }

        /// <summary>
        /// 一覧をダブルクリックした場合も領収書を開く
        /// </summary>
        private void ReceiptDataGrid_MouseDoubleClick(
            object sender,
            MouseButtonEventArgs e)
        {
            // A double-click takes the same path as the Open button, including the prompt when
            // nothing is selected.
            OpenSelectedReceipt();
        }

        /// <summary>
        /// 選択中の領収書を修正画面で開く
        /// </summary>
        private void OpenSelectedReceipt()
        {
            if (!(ReceiptDataGrid.SelectedItem is ReceiptRecord selectedReceipt))
            {
                MessageBox.Show(
                    "開く領収書を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Unlike New, this passes the selected receipt's Id to ReceiptWindow.
            ReceiptWindow receiptWindow = new ReceiptWindow(selectedReceipt.Id)
            {
                Owner = this
            };

            receiptWindow.ShowDialog();

            // The grid is reloaded whether or not anything was saved, because the dialog result is
            // not checked.
            LoadReceipts();
        }

        /// <summary>
        /// 選択中の領収書を削除する
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(ReceiptDataGrid.SelectedItem is ReceiptRecord selectedReceipt))
            {
                MessageBox.Show(
                    "削除する領収書を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The N0 format shows the amount with group separators and no decimals, for example
            // 12345 as 12,345 under a culture that groups with commas.
            MessageBoxResult result = MessageBox.Show(
                $"次の領収書を削除します。\n\n" +
                $"領収書番号：{selectedReceipt.ReceiptNumber}\n" +
                $"取引先：{selectedReceipt.CustomerCompanyName}\n" +
                $"領収金額：{selectedReceipt.Amount:N0}円\n\n" +
                $"削除した領収書は元に戻せません。\n削除してよろしいですか？",
                "領収書の削除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The grid reloads only after a successful delete; on failure the error is shown
                // and the rows stay as they were.
                DataService.DeleteReceipt(selectedReceipt.Id);

                LoadReceipts();

                MessageBox.Show(
                    "領収書を削除しました。",
                    "削除完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    $"領収書の削除中にエラーが発生しました。\n\n{exception.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 画面を閉じる
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
