/*
 * Shows a paged preview of one year's summary for a single type and item, and prints it in
 * portrait or landscape. The constructor only stores the entries and selections. The document is
 * built on Loaded and rebuilt whenever the orientation radio buttons change: each time
 * PrintService produces a FlowDocument, which is turned into a FixedDocument for the
 * DocumentViewer. The page label and the previous/next buttons are recomputed from the viewer
 * after every rebuild and page move. Printing builds its own FlowDocument from the same inputs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VelviVex
{
    public partial class ItemSummaryPrintPreviewWindow : Window
    {
        private readonly List<BookEntry> entries;

        private readonly int selectedYear;

        private readonly string selectedType;

        private readonly string selectedItem;

        private FlowDocument currentDocument;

        private FixedDocument previewDocument;

        public ItemSummaryPrintPreviewWindow(
            List<BookEntry> entries,
            int selectedYear,
            string selectedType,
            string selectedItem)
        {
            InitializeComponent();

            this.entries = entries;
            this.selectedYear = selectedYear;
            this.selectedType = selectedType;
            this.selectedItem = selectedItem;

            // Building waits for Loaded, so the radio buttons and the viewer exist and their
            // initial state is set.
            Loaded += ItemSummaryPrintPreviewWindow_Loaded;
        }

        private void ItemSummaryPrintPreviewWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void Orientation_Checked(
            object sender,
            RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still initializing, before the viewer is ready;
            // the Loaded handler builds the first preview in that case.
            if (!IsLoaded)
                return;

            UpdatePreview();
        }

        private void UpdatePreview()
        {
            bool isLandscape = rbLandscape.IsChecked == true;

            currentDocument =
                PrintService.CreateItemSummaryDocument(
                    entries,
                    selectedYear,
                    selectedType,
                    selectedItem,
                    isLandscape);

            previewDocument =
                PrintService.CreatePreviewDocument(
                    currentDocument);

            documentViewer.Document = previewDocument;

            // Scales the view so that one whole page fits across, for either orientation.
            documentViewer.FitToMaxPagesAcross(1);

            UpdatePageDisplay();
        }

        private void UpdatePageDisplay()
        {
            if (previewDocument == null)
            {
                txtPage.Text = "0 / 0 ページ";
                btnPrevious.IsEnabled = false;
                btnNext.IsEnabled = false;
                return;
            }

            int totalPages =
                previewDocument.Pages.Count;

            // The viewer's page number can be below 1 before a page has been laid out, hence the
            // clamp below.
            int currentPage =
                documentViewer.MasterPageNumber;

            if (currentPage < 1)
                currentPage = 1;

            // An empty document still shows 1 / 1, with both buttons disabled because 1 is neither
            // above 1 nor below 1.
            if (totalPages < 1)
                totalPages = 1;

            txtPage.Text =
                currentPage + " / " + totalPages + " ページ";

            btnPrevious.IsEnabled =
                currentPage > 1;

            btnNext.IsEnabled =
                currentPage < totalPages;
        }

        private void btnPrevious_Click(
            object sender,
            RoutedEventArgs e)
        {
            documentViewer.PreviousPage();

            UpdatePageDisplay();
        }

        private void btnNext_Click(
            object sender,
            RoutedEventArgs e)
        {
            documentViewer.NextPage();

            UpdatePageDisplay();
        }

        private void btnPrint_Click(
            object sender,
            RoutedEventArgs e)
        {
            bool isLandscape = rbLandscape.IsChecked == true;

            // Built from the same inputs and orientation as the preview, as a separate document
            // from the one attached to the viewer.
            FlowDocument printDocument =
                PrintService.CreateItemSummaryDocument(
                    entries,
                    selectedYear,
                    selectedType,
                    selectedItem,
                    isLandscape);

            PrintService.PrintDocument(
                printDocument,
                isLandscape);
        }

        private void documentViewer_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            // Applies the fit and the page label again once the viewer itself has finished
            // loading.
            documentViewer.FitToMaxPagesAcross(1);

            UpdatePageDisplay();
        }

        private void btnClose_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
