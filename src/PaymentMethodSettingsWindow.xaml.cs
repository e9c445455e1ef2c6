/*
 * A WPF window that lists payment method names from DataService and lets the user add or delete
 * them. An added name is trimmed and must not be blank, a delete needs confirmation, and the list
 * is reloaded from DataService after each change that succeeds.
 */
using System;
using System.Windows;

namespace VelviVex;

public partial class PaymentMethodSettingsWindow : Window
{
    public PaymentMethodSettingsWindow()
    {
        InitializeComponent();
        LoadPaymentMethods();
    }

    private void LoadPaymentMethods()
    {
        PaymentMethodListBox.ItemsSource = DataService.LoadPaymentMethods();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming first means input of only spaces becomes empty and is rejected, and the stored
        // name has no surrounding spaces.
        var paymentMethodName = PaymentMethodTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(paymentMethodName))
        {
            MessageBox.Show(
                "支払・入金方法の名称を入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            PaymentMethodTextBox.Focus();
            return;
        }

        try
        {
            DataService.AddPaymentMethod(paymentMethodName);

            // The box is cleared and refocused only after the add succeeds; on failure the typed
            // text stays so it can be corrected.
            PaymentMethodTextBox.Clear();
            LoadPaymentMethods();
            PaymentMethodTextBox.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "支払・入金方法の追加中にエラーが発生しました。\n\n" + ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The list items are plain strings, so the selected name itself is the key passed to
        // DeletePaymentMethod.
        if (PaymentMethodListBox.SelectedItem is not string paymentMethodName)
        {
            MessageBox.Show(
                "削除する支払・入金方法を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var result = MessageBox.Show(
            "「" + paymentMethodName + "」を削除します。\n\n削除してよろしいですか？",
            "支払・入金方法の削除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer except Yes returns without deleting.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            DataService.DeletePaymentMethod(paymentMethodName);
            // The list is reloaded only when the delete succeeds; a failure leaves the current
            // list and shows the exception message.
            LoadPaymentMethods();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "支払・入金方法の削除中にエラーが発生しました。\n\n" + ex.Message,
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
