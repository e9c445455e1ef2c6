/*
 * Acts as a hub dialog: each button opens one settings window as a modal child owned by this
 * window, and the close button dismisses the hub itself.
 */
using System.Windows;

namespace VelviVex;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        // Handlers are attached after InitializeComponent has created the named buttons; attaching
        // earlier would find those fields still null.
        CompanySettingsButton.Click += CompanySettings_Click;
        CustomerSettingsButton.Click += CustomerSettings_Click;
        ProductSettingsButton.Click += ProductSettings_Click;
        ItemSettingsButton.Click += ItemSettings_Click;
        PaymentMethodButton.Click += PaymentMethod_Click;
        CloseButton.Click += Close_Click;
    }

    private void CompanySettings_Click(object sender, RoutedEventArgs e)
    {
        // Owner makes the child stay on top of this window and minimize along with it.
        var window = new CompanySettingsWindow
        {
            Owner = this
        };

        // ShowDialog blocks until the child closes, so only one settings window is open from this
        // hub at a time.
        window.ShowDialog();
    }

    private void CustomerSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void ProductSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProductSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void ItemSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new ItemSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void PaymentMethod_Click(object sender, RoutedEventArgs e)
    {
        var window = new PaymentMethodSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
