/*
 * Edits the company settings. On load it copies a stored CompanySettings into the text boxes, and
 * on save it builds a new one from the trimmed text and passes it to DataService. The handlers are
 * attached in the constructor in code. Load and save failures are both caught and shown in a
 * message box, so the window never throws to its caller.
 */
using System;
using System.Windows;

namespace VelviVex
{
    public partial class CompanySettingsWindow : Window
    {
        public CompanySettingsWindow()
        {
            InitializeComponent();

            // Data is read on Loaded rather than in the constructor, so it runs once the window is
            // being shown.
            Loaded += CompanySettingsWindow_Loaded;
            SaveButton.Click += SaveButton_Click;
            CloseButton.Click += CloseButton_Click;
        }

        private void CompanySettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CompanySettings? settings = DataService.LoadCompanySettings();

                // Null means nothing has been saved yet (first start), so the fields stay empty.
                if (settings == null)
                {
                    return;
                }

                CompanyNameTextBox.Text = settings.CompanyName;
                PostalCodeTextBox.Text = settings.PostalCode;
                AddressTextBox.Text = settings.Address;
                Address2TextBox.Text = settings.Address2;
                PhoneTextBox.Text = settings.Phone;
                FaxTextBox.Text = settings.Fax;
                EmailTextBox.Text = settings.Email;
                InvoiceRegistrationNumberTextBox.Text = settings.InvoiceRegistrationNumber;
                BankNameTextBox.Text = settings.BankName;
                BankBranchNameTextBox.Text = settings.BankBranchName;
                BankAccountTypeTextBox.Text = settings.BankAccountType;
                BankAccountNumberTextBox.Text = settings.BankAccountNumber;
                BankAccountHolderTextBox.Text = settings.BankAccountHolder;
            }
            catch (Exception ex)
            {
                // A read failure leaves any boxes filled before the exception as they are, and the
                // window stays usable.
                MessageBox.Show(
                    "会社設定の読み込み中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every field is trimmed, so surrounding spaces are not passed on, and an empty
                // box becomes an empty string. The record is built entirely from the boxes, not
                // merged with what was loaded.
                CompanySettings settings = new CompanySettings
                {
                    CompanyName = CompanyNameTextBox.Text.Trim(),
                    PostalCode = PostalCodeTextBox.Text.Trim(),
                    Address = AddressTextBox.Text.Trim(),
                    Address2 = Address2TextBox.Text.Trim(),
                    Phone = PhoneTextBox.Text.Trim(),
                    Fax = FaxTextBox.Text.Trim(),
                    Email = EmailTextBox.Text.Trim(),
                    InvoiceRegistrationNumber = InvoiceRegistrationNumberTextBox.Text.Trim(),
                    BankName = BankNameTextBox.Text.Trim(),
                    BankBranchName = BankBranchNameTextBox.Text.Trim(),
                    BankAccountType = BankAccountTypeTextBox.Text.Trim(),
                    BankAccountNumber = BankAccountNumberTextBox.Text.Trim(),
                    BankAccountHolder = BankAccountHolderTextBox.Text.Trim()
                };

                DataService.SaveCompanySettings(settings);

                MessageBox.Show(
                    "会社設定を保存しました。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // Closes only after a successful save; on an error the window stays open with the
                // typed values.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "会社設定の保存中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
