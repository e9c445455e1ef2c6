/*
 * Serves as a settings hub. Each button handler opens one settings, backup or license window as a
 * modal dialog owned by this window, and the close button dismisses the menu.
 */
using System.Windows;

namespace VelviVex;

public partial class SettingsMenuWindow : Window
{
    public SettingsMenuWindow()
    {
        InitializeComponent();
    }

    private void CompanySettings_Click(object sender, RoutedEventArgs e)
    {
        // Setting Owner before ShowDialog keeps the child window above this menu and ties it to
        // the menu's lifetime.
        var w = new CompanySettingsWindow { Owner = this };
        // ShowDialog blocks until the child closes, so only one child window can be open at a
        // time.
        w.ShowDialog();
    }

    private void CustomerSettings_Click(object sender, RoutedEventArgs e)
    {
        var w = new CustomerSettingsWindow { Owner = this };
        w.ShowDialog();
    }

    private void ProductSettings_Click(object sender, RoutedEventArgs e)
    {
        var w = new ProductSettingsWindow { Owner = this };
        w.ShowDialog();
    }

    private void ItemSettings_Click(object sender, RoutedEventArgs e)
    {
        var w = new ItemSettingsWindow { Owner = this };
        w.ShowDialog();
    }

    private void PaymentMethodSettings_Click(object sender, RoutedEventArgs e)
    {
        var w = new PaymentMethodSettingsWindow { Owner = this };
        w.ShowDialog();
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        var w = new BackupWindow { Owner = this };
        w.ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        var w = new LicenseWindow { Owner = this };
        w.ShowDialog();
    }

    /// <summary>
    /// This is the only handler that doesn't open a child window.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
