/*
 * Acts as a hub that opens estimate, delivery, invoice, payment and receipt windows, either the
 * entry form or its list, as modal dialogs owned by this menu, and closes itself on request. Each
 * handler blocks in ShowDialog until the opened window closes, so from here only one document
 * window runs at a time.
 */
using System.Windows;

namespace VelviVex;

public partial class DocumentMenuWindow : Window
{
    public DocumentMenuWindow()
    {
        InitializeComponent();
    }

    private void Estimate_Click(object sender, RoutedEventArgs e)
    {
        // Owner is set before ShowDialog so the dialog belongs to this menu and stays above it.
        // The call returns only when the dialog closes, and its result is ignored.
        new EstimateWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void EstimateList_Click(object sender, RoutedEventArgs e)
    {
        new EstimateListWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void Delivery_Click(object sender, RoutedEventArgs e)
    {
        new DeliveryWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void DeliveryList_Click(object sender, RoutedEventArgs e)
    {
        new DeliveryListWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void Invoice_Click(object sender, RoutedEventArgs e)
    {
        new InvoiceWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void InvoiceList_Click(object sender, RoutedEventArgs e)
    {
        new InvoiceListWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void Payment_Click(object sender, RoutedEventArgs e)
    {
        new PaymentWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void PaymentList_Click(object sender, RoutedEventArgs e)
    {
        new PaymentListWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void Receipt_Click(object sender, RoutedEventArgs e)
    {
        new ReceiptWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void ReceiptList_Click(object sender, RoutedEventArgs e)
    {
        new ReceiptListWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
