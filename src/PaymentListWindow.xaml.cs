/*
 * A WPF window that shows the payment records returned by DataService in a grid and acts on the
 * selected row. New and edit both open PaymentWindow as a modal dialog, the receipt button opens
 * ReceiptWindow for the selected payment, and delete asks for confirmation first. The grid is
 * reloaded from DataService after a dialog returns true or after a delete succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelviVex;

public partial class PaymentListWindow : Window
{
    public PaymentListWindow()
    {
        // InitializeComponent must run before LoadPayments because it creates PaymentDataGrid.
        InitializeComponent();
        LoadPayments();
    }

    private void LoadPayments()
    {
        // Assigns a fresh result on each call, so the grid shows the stored state and any earlier
        // selection is dropped.
        PaymentDataGrid.ItemsSource = DataService.LoadPayments();
    }

    private void NewPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new PaymentWindow
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool; only true counts as a saved change.
        var result = window.ShowDialog();

        // False or null, such as a cancel or a closed window, leaves the grid unchanged.
        if (result == true)
        {
            LoadPayments();
        }
    }

    private void CreateReceiptButton_Click(object sender, RoutedEventArgs e)
    {
        // The pattern check rejects both an empty selection and any row that is not a
        // PaymentRecord.
        if (PaymentDataGrid.SelectedItem is not PaymentRecord record)
        {
            MessageBox.Show(
                "領収書を作成する入金を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // The dialog's result is ignored and the grid is not reloaded, because a receipt does not
        // change the payment list.
        var window = new ReceiptWindow(record.Id, ReceiptSourceType.Payment)
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedPayment();
    }

    private void PaymentDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedPayment();
    }

    /// <summary>
    /// Shared by the edit button and double-click so both paths check selection and open the same
    /// edit dialog.
    /// </summary>
    private void OpenSelectedPayment()
    {
        if (PaymentDataGrid.SelectedItem is not PaymentRecord selectedPayment)
        {
            MessageBox.Show(
                "入金を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Opens the payment loaded for editing; the grid reloads when the dialog returns true.
        var window = new PaymentWindow(selectedPayment.Id, editMode: true)
        {
            Owner = this
        };

        var result = window.ShowDialog();

        if (result == true)
        {
            LoadPayments();
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (PaymentDataGrid.SelectedItem is not PaymentRecord record)
        {
            MessageBox.Show(
                "削除する入金を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // The prompt shows the payment number, customer company and amount; N0 gives group
        // separators and no decimals, so 150000 shows as "150,000" under a Japanese culture.
        var result = MessageBox.Show(
            "選択した入金を削除しますか？\n\n" +
            "入金番号：" + record.PaymentNumber + "\n" +
            "取引先：" + record.CustomerCompanyName + "\n" +
            "入金額：" + record.Amount.ToString("N0") + "円",
            "削除確認",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer except Yes, including closing the box, returns without deleting.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The reload and the success message follow the delete inside the try, so a failed
            // delete skips both and shows the exception message instead.
            DataService.DeletePayment(record.Id);
            LoadPayments();

            MessageBox.Show(
                "入金を削除しました。",
                "削除完了",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "入金の削除に失敗しました。\n\n" + ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
