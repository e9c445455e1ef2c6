/*
 * Shows a print preview of the stored book entries and filter texts, and prints them.
 * UpdatePreview asks PrintService for a FlowDocument in the chosen orientation, converts it to a
 * FixedDocument and shows it in the viewer, then refreshes the page label and navigation buttons.
 * It runs once when the window loads and again each time the orientation changes after that.
 * Printing passes the same inputs and orientation back to PrintService.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace VelviVex
{
    public partial class PrintPreviewWindow : Window
    {
        private readonly List<BookEntry> entries;
        private readonly string yearText;
        private readonly string monthText;
        private readonly string typeText;
        private readonly string itemText;
        private FlowDocument currentDocument;

        public PrintPreviewWindow(List<BookEntry> entries, string yearText, string monthText,
            string typeText, string itemText)
        {
            InitializeComponent();

            this.entries = entries;
            this.yearText = yearText;
            this.monthText = monthText;
            this.typeText = typeText;
            this.itemText = itemText;

            // Landscape is the default; a Checked event raised here comes before load and is
            // ignored by Orientation_Checked.
            rbLandscape.IsChecked = true;

            Loaded += PrintPreviewWindow_Loaded;
        }

        private void PrintPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void Orientation_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events before load are skipped, so the first preview is built only once, by
            // the Loaded handler.
            if (!IsLoaded)
            {
                return;
            }

            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // IsChecked is nullable; only true means landscape, so null or false gives portrait.
            bool isLandscape = rbLandscape.IsChecked == true;

            currentDocument = PrintService.CreateHistoryDocument(
                entries,
                yearText,
                monthText,
                typeText,
                itemText,
                isLandscape);

            FixedDocument fixedDocument = PrintService.CreatePreviewDocument(currentDocument);

            documentViewer.Document = fixedDocument;
            // Scales the view so one page fills the viewer's width.
            documentViewer.FitToMaxPagesAcross(1);

            UpdatePageDisplay();
        }

        private void UpdatePageDisplay()
        {
            if (documentViewer.Document == null)
            {
                return;
            }

            int pageCount = documentViewer.Document.DocumentPaginator.PageCount;
            int currentPage = documentViewer.MasterPageNumber;

            // Both values are clamped to at least 1, so a document with no pages shows "1 / 1"
            // with both buttons disabled.
            if (currentPage < 1)
            {
                currentPage = 1;
            }

            if (pageCount < 1)
            {
                pageCount = 1;
            }

            txtPage.Text = $"{currentPage} / {pageCount} ページ";

            btnPrevious.IsEnabled = currentPage > 1;
            btnNext.IsEnabled = currentPage < pageCount;
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // The viewer moves to the page on its next layout, so the label is refreshed after it.
            documentViewer.PreviousPage();
            Dispatcher.BeginInvoke(new Action(UpdatePageDisplay), DispatcherPriority.Background);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            documentViewer.NextPage();
            // Deferred at Background priority for the same reason as in btnPrevious_Click.
            Dispatcher.BeginInvoke(new Action(UpdatePageDisplay), DispatcherPriority.Background);
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            // The printed document is built again from the stored inputs, not taken from
            // currentDocument.
            bool isLandscape = rbLandscape.IsChecked == true;

            PrintService.PrintHistoryDocument(
                entries,
                yearText,
                monthText,
                typeText,
                itemText,
                isLandscape);
        }

        private void documentViewer_Loaded(object sender, RoutedEventArgs e)
        {
            documentViewer.FitToMaxPagesAcross(1);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
