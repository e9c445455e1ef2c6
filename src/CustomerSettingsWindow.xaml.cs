/*
 * Implements an editor window for customers, with a list box filled from
 * DataService.LoadCustomers, a form of text boxes and two combo boxes, and New, Save, Delete and
 * Close buttons. The nullable selectedCustomerId ties these parts together. Selecting an entry
 * copies its fields into the form and sets the Id, and New and Delete clear it. Save uses the Id
 * to choose between updating a record and adding one. After each save or delete the list is
 * reloaded from storage, and the edited entry is found again by Id. Failures from data calls are
 * shown in message boxes and are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class CustomerSettingsWindow : Window
    {
        /// <summary>
        /// Id of the record the form is editing, or null when the form holds a new, unsaved
        /// customer.
        /// </summary>
        private long? selectedCustomerId = null;

        public CustomerSettingsWindow()
        {
            InitializeComponent();

            // Handlers are attached after InitializeComponent, once the named controls exist.
            Loaded += CustomerSettingsWindow_Loaded;
            CustomerListBox.SelectionChanged += CustomerListBox_SelectionChanged;
            NewButton.Click += NewButton_Click;
            SaveButton.Click += SaveButton_Click;
            DeleteButton.Click += DeleteButton_Click;
            CloseButton.Click += CloseButton_Click;
        }

        private void CustomerSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ClosingDayComboBox.SelectedIndex = 0;
            // ClearInput also resets the Id, so the window opens ready to add a customer.
            LoadCustomerList();
            ClearInput();
        }

        private void LoadCustomerList()
        {
            try
            {
                // The Id is captured before the items are cleared so that the same customer can be
                // selected again after the reload. Clearing raises SelectionChanged with no item,
                // which the handler ignores.
                long? currentId = selectedCustomerId;
                List<Customer> customers = DataService.LoadCustomers();

                CustomerListBox.Items.Clear();

                foreach (Customer customer in customers)
                {
                    CustomerListBox.Items.Add(customer);
                }

                if (currentId != null)
                {
                    foreach (object item in CustomerListBox.Items)
                    {
                        Customer? customer = item as Customer;

                        if (customer != null && customer.Id == currentId.Value)
                        {
                            // Setting SelectedItem raises SelectionChanged, which refills the form
                            // from the freshly loaded record. Matching is done by Id, not by
                            // object reference.
                            CustomerListBox.SelectedItem = customer;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported here and not rethrown, so callers such as Save carry on
                // after a failed reload.
                MessageBox.Show(
                    "取引先一覧の読み込み中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void CustomerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Customer? customer = CustomerListBox.SelectedItem as Customer;

            // A null selection, as after Items.Clear or New, leaves the form and
            // selectedCustomerId unchanged.
            if (customer == null)
            {
                return;
            }

            selectedCustomerId = customer.Id;

            CompanyNameTextBox.Text = customer.CompanyName;
            DepartmentNameTextBox.Text = customer.DepartmentName;
            ContactNameTextBox.Text = customer.ContactName;
            PostalCodeTextBox.Text = customer.PostalCode;
            AddressTextBox.Text = customer.Address;
            PhoneTextBox.Text = customer.Phone;
            FaxTextBox.Text = customer.Fax;
            EmailTextBox.Text = customer.Email;
            PaymentTermsTextBox.Text = customer.PaymentTerms;
            NoteTextBox.Text = customer.Note;

            // Index 0 is the fallback when the stored honorific matches no item's text. For
            // example, an empty or unknown value shows the first item, and a later Save writes
            // that item's text back.
            HonorificComboBox.SelectedIndex = 0;

            foreach (object item in HonorificComboBox.Items)
            {
                ComboBoxItem? comboItem = item as ComboBoxItem;

                if (comboItem != null)
                {
                    string text = comboItem.Content?.ToString() ?? "";

                    if (text == customer.Honorific)
                    {
                        HonorificComboBox.SelectedItem = comboItem;
                        break;
                    }
                }
            }

            // The closing day uses the same lookup, comparing the stored string with each item's
            // Content as text.
            ClosingDayComboBox.SelectedIndex = 0;

            foreach (object item in ClosingDayComboBox.Items)
            {
                ComboBoxItem? comboItem = item as ComboBoxItem;

                if (comboItem != null)
                {
                    string text = comboItem.Content?.ToString() ?? "";

                    if (text == customer.ClosingDay)
                    {
                        ClosingDayComboBox.SelectedItem = comboItem;
                        break;
                    }
                }
            }
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection alone does not reset the Id, because the selection handler
            // ignores null. ClearInput resets it, so the next Save adds a record.
            CustomerListBox.SelectedItem = null;
            ClearInput();
            CompanyNameTextBox.Focus();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name is trimmed, so a name of only spaces is rejected below.
                string companyName = CompanyNameTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(companyName))
                {
                    MessageBox.Show(
                        "会社名を入力してください。",
                        "入力確認",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    CompanyNameTextBox.Focus();
                    return;
                }

                string honorific = GetSelectedComboBoxText(HonorificComboBox);
                string closingDay = GetSelectedComboBoxText(ClosingDayComboBox);

                // A new customer is built with Id 0, and AddCustomer returns the Id actually
                // assigned.
                Customer customer = new Customer
                {
                    Id = selectedCustomerId ?? 0,
                    CompanyName = companyName,
                    DepartmentName = DepartmentNameTextBox.Text.Trim(),
                    ContactName = ContactNameTextBox.Text.Trim(),
                    Honorific = honorific,
                    PostalCode = PostalCodeTextBox.Text.Trim(),
                    Address = AddressTextBox.Text.Trim(),
                    Phone = PhoneTextBox.Text.Trim(),
                    Fax = FaxTextBox.Text.Trim(),
                    Email = EmailTextBox.Text.Trim(),
                    ClosingDay = closingDay,
                    PaymentTerms = PaymentTermsTextBox.Text.Trim(),
                    Note = NoteTextBox.Text.Trim()
                };

                if (selectedCustomerId != null)
                {
                    DataService.UpdateCustomer(customer);
                }
                else
                {
                    long newId = DataService.AddCustomer(customer);
                    // Storing the new Id makes the reload below select the new entry, and it turns
                    // later saves into updates.
                    selectedCustomerId = newId;
                }

                // LoadCustomerList catches its own errors, so a failed reload never reaches the
                // catch below and the success message still appears.
                LoadCustomerList();

                MessageBox.Show(
                    "取引先を保存しました。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "取引先の保存中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted without a record loaded from the list.
            if (selectedCustomerId == null)
            {
                MessageBox.Show(
                    "削除する取引先を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "選択している取引先を削除しますか？",
                "削除確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                DataService.DeleteCustomer(selectedCustomerId.Value);

                // The Id is cleared before the reload so that LoadCustomerList does not look for
                // the deleted record.
                selectedCustomerId = null;

                LoadCustomerList();
                ClearInput();

                MessageBox.Show(
                    "取引先を削除しました。",
                    "削除完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                // On failure, selectedCustomerId and the form keep their values, so the same
                // record can be deleted on a retry.
                MessageBox.Show(
                    "取引先の削除中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Puts the form back into new-customer state, setting each combo box to its first item.
        /// </summary>
        private void ClearInput()
        {
            selectedCustomerId = null;

            CompanyNameTextBox.Clear();
            DepartmentNameTextBox.Clear();
            ContactNameTextBox.Clear();
            PostalCodeTextBox.Clear();
            AddressTextBox.Clear();
            PhoneTextBox.Clear();
            FaxTextBox.Clear();
            EmailTextBox.Clear();
            PaymentTermsTextBox.Clear();
            NoteTextBox.Clear();

            HonorificComboBox.SelectedIndex = 0;
            ClosingDayComboBox.SelectedIndex = 0;
        }

        private static string GetSelectedComboBoxText(ComboBox comboBox)
        {
            // Gives the selected item's Content as text. It returns an empty string when nothing
            // is selected or the item is not a ComboBoxItem.
            ComboBoxItem? selectedItem = comboBox.SelectedItem as ComboBoxItem;

            if (selectedItem != null)
            {
                return selectedItem.Content?.ToString() ?? "";
            }

            return "";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
