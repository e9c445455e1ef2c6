/*
 * Lists stored estimates in a grid and lets the user open one, delete one, or turn the selected
 * one into a delivery document. Each action first checks that a row is selected. Creating or
 * removing data asks for confirmation first, then calls DataService. Exceptions from conversion
 * and deletion are shown in a message box. The grid is refilled from DataService after an estimate
 * is opened or deleted, so it shows what was saved.
 */
using System;
using System.Windows;

namespace VelviVex;

public partial class EstimateListWindow : Window
{
    public EstimateListWindow()
    {
        InitializeComponent();
        LoadEstimates();
    }

    private void LoadEstimates()
    {
        // Replaces the whole ItemsSource with a fresh load rather than updating rows in place, so
        // the previous selection is lost.
        EstimateDataGrid.ItemsSource = DataService.LoadEstimates();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The pattern fails both when nothing is selected (null) and when the row is not a
        // SalesDocument, so either case shows the prompt and returns.
        if (EstimateDataGrid.SelectedItem is not SalesDocument document)
        {
            MessageBox.Show(
                "開く見積書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        new EstimateWindow(document.Id)
        {
            Owner = this
        }.ShowDialog();

        // Reloads after the editor closes, because it may have saved changes to this estimate.
        LoadEstimates();
    }

    private void ConvertToDelivery_Click(object sender, RoutedEventArgs e)
    {
        if (EstimateDataGrid.SelectedItem is not SalesDocument estimateDocument)
        {
            MessageBox.Show(
                "納品書へ変換する見積書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var result = MessageBox.Show(
            $"次の見積書から納品書を作成します。\n\n見積番号：{estimateDocument.DocumentNumber}\n取引先：{estimateDocument.CustomerCompanyName}\n\n納品書を作成してよろしいですか？",
            "納品書へ変換",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Passes today's date along with the estimate Id, and the returned document is then
            // opened in DeliveryWindow.
            var deliveryDocument = DataService.CreateDeliveryFromEstimate(
                estimateDocument.Id,
                DateTime.Today);

            new DeliveryWindow(deliveryDocument)
            {
                Owner = this
            }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"納品書への変換中にエラーが発生しました。\n\n{ex.Message}",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (EstimateDataGrid.SelectedItem is not SalesDocument document)
        {
            MessageBox.Show(
                "削除する見積書を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var result = MessageBox.Show(
            $"次の見積書を削除します。\n\n見積番号：{document.DocumentNumber}\n\n削除した見積書は元に戻せません。\n削除してよろしいですか？",
            "見積書の削除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            DataService.DeleteEstimate(document.Id);

            MessageBox.Show(
                "見積書を削除しました。",
                "削除完了",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Refreshes only after a successful delete. If DeleteEstimate throws, the grid keeps
            // its current rows.
            LoadEstimates();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"見積書の削除中にエラーが発生しました。\n\n{ex.Message}",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
