/*
 * Shows a print preview of one year's annual summary and prints it. The preview is rebuilt from
 * the constructor's entries and year when the window finishes loading and whenever an orientation
 * radio button is checked. PrintService builds a flow document, converts it to a fixed document
 * for the viewer, and the viewer is fitted to one page across. UpdatePageDisplay then syncs the
 * page counter and the previous/next buttons with the viewer's current page, and runs again after
 * each page move.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace VelviVex
{
    public partial class AnnualSummaryPrintPreviewWindow : Window
    {
        private readonly List<BookEntry> entries;
        private readonly int selectedYear;
        /// <summary>
        /// Set on every rebuild. Printing does not reuse it and builds a fresh document instead.
        /// </summary>
        private FlowDocument currentDocument;
        private FixedDocument previewDocument;

        public AnnualSummaryPrintPreviewWindow(List<BookEntry> entries, int selectedYear)
        {
            InitializeComponent();
            this.entries = entries;
            this.selectedYear = selectedYear;
            Loaded += AnnualSummaryPrintPreviewWindow_Loaded;
        }

        private void AnnualSummaryPrintPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void Orientation_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent applies the XAML, before entries and
            // selectedYear are assigned. Waiting until the window is loaded leaves the first build
            // to the Loaded handler.
            if (!IsLoaded)
            {
                return;
            }

            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // IsChecked is nullable, so comparing it with true treats an unset landscape button as
            // portrait.
            bool isLandscape = rbLandscape.IsChecked == true;

            currentDocument =
                PrintService.CreateAnnualSummaryDocument(
                    entries,
                    selectedYear,
                    isLandscape);

            previewDocument =
                PrintService.CreatePreviewDocument(currentDocument);

            documentViewer.Document = previewDocument;

            // Called after the new document is assigned so the fit applies to that document.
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

            int totalPages = previewDocument.Pages.Count;

            int currentPage = documentViewer.MasterPageNumber;

            // Both values are clamped to at least 1, so an empty document shows "1 / 1 ページ" with
            // both navigation buttons disabled.
            if (currentPage < 1)
            {
                currentPage = 1;
            }

            if (totalPages < 1)
            {
                totalPages = 1;
            }

            txtPage.Text =
                $"{currentPage} / {totalPages} ページ";

            btnPrevious.IsEnabled =
                currentPage > 1;

            btnNext.IsEnabled =
                currentPage < totalPages;
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            documentViewer.PreviousPage();
            UpdatePageDisplay();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            documentViewer.NextPage();
            UpdatePageDisplay();
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Builds a new document from the same entries, year and current orientation instead of
            // printing the preview, and also passes the orientation to PrintDocument.
            bool isLandscape = rbLandscape.IsChecked == true;

            PrintService.PrintDocument(
                PrintService.CreateAnnualSummaryDocument(
                    entries,
                    selectedYear,
                    isLandscape),
                isLandscape);
        }

        private void documentViewer_Loaded(object sender, RoutedEventArgs e)
        {
            documentViewer.FitToMaxPagesAcross(1);
            UpdatePageDisplay();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
