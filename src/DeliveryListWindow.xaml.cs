/*
 * Shows the delivery notes returned by DataService in a grid and lets the user open, convert or
 * delete the selected one. Each action first checks that the grid's selected row is a
 * SalesDocument and otherwise shows a prompt and stops. Conversion and deletion also need a Yes
 * answer in a confirmation dialog. After a modal child window closes, or after a delete succeeds,
 * the grid is refilled from DataService.
 */
using System;
using System.Windows;

namespace VelviVex
{
    public partial class DeliveryListWindow : Window
    {
        public DeliveryListWindow()
        {
            // The grid is created by InitializeComponent, so it must run before LoadDeliveries
            // touches DeliveryDataGrid.
            InitializeComponent();
            LoadDeliveries();
        }

        private void LoadDeliveries()
        {
            // Replaces the whole ItemsSource with a fresh result on each call, so changes made in
            // child windows appear, but the current selection is lost.
            DeliveryDataGrid.ItemsSource = DataService.LoadDeliveries();
        }

        private void Open_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The pattern fails both when nothing is selected (null) and when the selected item is
            // not a SalesDocument.
            if (
                DeliveryDataGrid.SelectedItem
                is not SalesDocument selected)
            {
                MessageBox.Show(
                    "開く納品書を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Only the Id is passed, so DeliveryWindow works from that key rather than from this
            // grid row.
            var window =
                new DeliveryWindow(selected.Id)
                {
                    Owner = this
                };

            // ShowDialog blocks until the child closes, so the reload below sees any saved edits.
            window.ShowDialog();

            LoadDeliveries();
        }

        private void ConvertToInvoice_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (
                DeliveryDataGrid.SelectedItem
                is not SalesDocument selected)
            {
                MessageBox.Show(
                    "請求書へ変換する納品書を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var result =
                MessageBox.Show(
                    "次の納品書を請求書へ変換します。\n\n" +
                    $"納品番号：{selected.DocumentNumber}\n\n" +
                    "請求書へ変換してよろしいですか？",
                    "請求書へ変換",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, cancels without changes.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The invoice is dated with today's date, and the returned invoice is shown for
                // editing.
                var invoice =
                    DataService.CreateInvoiceFromDelivery(
                        selected.Id,
                        DateTime.Today);

                var window =
                    new InvoiceWindow(invoice)
                    {
                        Owner = this
                    };

                window.ShowDialog();

                // Runs only when conversion and the invoice window finish without throwing; an
                // error shows a message and leaves the grid as it was.
                LoadDeliveries();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "請求書への変換中にエラーが発生しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Delete_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (
                DeliveryDataGrid.SelectedItem
                is not SalesDocument selected)
            {
                MessageBox.Show(
                    "削除する納品書を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var result =
                MessageBox.Show(
                    "次の納品書を削除します。\n\n" +
                    $"納品番号：{selected.DocumentNumber}\n\n" +
                    "削除した納品書は元に戻せません。\n" +
                    "削除してよろしいですか？",
                    "納品書の削除",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                DataService.DeleteDelivery(selected.Id);

                MessageBox.Show(
                    "納品書を削除しました。",
                    "削除完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The list is refreshed only after a successful delete.
                LoadDeliveries();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "納品書の削除中にエラーが発生しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
