/*
 * Main menu window: its heading shows the stored company name, trimmed, then a full-width space
 * and the product name, or the product name alone when no company name is set, while the window
 * title always shows the product name alone. Each menu button opens a modal child window owned by
 * this one.
 */
using System.Windows;

namespace VelviVex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        LoadMainTitle();
    }

    private void LoadMainTitle()
    {
        var settings = DataService.LoadCompanySettings();

        var productName = "お仕事管理くん";

        if (settings != null &&
            !string.IsNullOrWhiteSpace(settings.CompanyName))
        {
            MainTitleTextBlock.Text =
                settings.CompanyName.Trim() + "　" + productName;
        }
        else
        {
            MainTitleTextBlock.Text = productName;
        }

        Title = productName;
    }

    private void BookkeepingMenu_Click(object sender, RoutedEventArgs e)
    {
        var bookkeepingWindow = new BookkeepingMenuWindow();
        bookkeepingWindow.Owner = this;
        bookkeepingWindow.ShowDialog();
    }

    private void DocumentMenu_Click(object sender, RoutedEventArgs e)
    {
        var documentWindow = new DocumentMenuWindow();
        documentWindow.Owner = this;
        documentWindow.ShowDialog();
    }

    private void SettingsMenu_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new SettingsMenuWindow();
        settingsWindow.Owner = this;
        settingsWindow.ShowDialog();

        // ShowDialog blocks until the settings window closes, so the heading is re-read here to
        // pick up any company name saved there.
        LoadMainTitle();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
