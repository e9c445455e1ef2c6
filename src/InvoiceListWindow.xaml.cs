/*
 * Lists invoices from DataService in a grid and starts actions on the selected invoice: opening
 * it, recording a payment, issuing a receipt and deleting it. Each action first requires a
 * SalesDocument to be selected and passes its Id on. Child windows open modally with this window
 * as owner, and the list is re-read from DataService after actions that can change it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex;

public partial class InvoiceListWindow : Window
{
    public InvoiceListWindow()
    {
        InitializeComponent();
        LoadInvoices();
    }

    /// <summary>
    /// Re-reads every invoice; called at startup and after opening, paying or deleting.
    /// </summary>
    private void LoadInvoices()
    {
        InvoiceDataGrid.ItemsSource = DataService.LoadInvoices();
    }

    private void Open_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (InvoiceDataGrid.SelectedItem is not SalesDocument selected)
        {
            MessageBox.Show(
                "開く請求書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var win = new InvoiceWindow(selected.Id)
        {
            Owner = this
        };

        // The list is reloaded after the window closes, regardless of its dialog result.
        win.ShowDialog();

        LoadInvoices();
    }

    private void Payment_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (InvoiceDataGrid.SelectedItem
            is not SalesDocument selected)
        {
            MessageBox.Show(
                "入金登録する請求書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var win = new PaymentWindow(selected.Id)
        {
            Owner = this
        };

        // Unlike Open, the list is reloaded only when the payment window returns true, so a
        // cancelled payment causes no reload.
        bool? result = win.ShowDialog();

        if (result == true)
        {
            LoadInvoices();
        }
    }

    private void Receipt_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (InvoiceDataGrid.SelectedItem
            is not SalesDocument selected)
        {
            MessageBox.Show(
                "領収書を作成する請求書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // The receipt window is told through ReceiptSourceType.Invoice that the Id belongs to an
        // invoice; the list is not reloaded afterwards.
        var win = new ReceiptWindow(
            selected.Id,
            ReceiptSourceType.Invoice)
        {
            Owner = this
        };

        win.ShowDialog();
    }

    private void Delete_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (InvoiceDataGrid.SelectedItem is not SalesDocument selected)
        {
            System.Windows.MessageBox.Show(
                "削除する請求書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // The confirmation shows the document number and states that deletion cannot be undone;
        // any answer other than Yes aborts.
        var result = System.Windows.MessageBox.Show(
            "次の請求書を削除します。\n\n" +
            "請求番号：" + selected.DocumentNumber + "\n\n" +
            "削除した請求書は元に戻せません。\n" +
            "削除してよろしいですか？",
            "請求書の削除",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // An error from DeleteInvoice is shown with its message and the list is not reloaded; on
        // success, the confirmation message appears before the reload.
        try
        {
            DataService.DeleteInvoice(selected.Id);

            System.Windows.MessageBox.Show(
                "請求書を削除しました。",
                "削除完了",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            LoadInvoices();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "請求書の削除中にエラーが発生しました。\n\n" + ex.Message,
                "エラー",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void Close_Click(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }
}
