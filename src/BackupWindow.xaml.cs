/*
 * Lets the user copy the local SQLite ledger database to a chosen file, or replace it from such a
 * copy. Both actions use the same fixed path under the user's local application data folder. A
 * restore first checks the chosen file in read-only mode, then asks for confirmation. It then
 * saves a timestamped safety copy of the current database in the same folder and overwrites the
 * database, copying the safety copy back if that overwrite throws. Each file copy is preceded by
 * clearing all SQLite connection pools, and failures are reported in message boxes rather than
 * rethrown to the caller.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace VelviVex
{
    /// <summary>
    /// BackupWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class BackupWindow : System.Windows.Window
    {
        public BackupWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Recomputes the path on each call and neither creates the folder nor checks that the file
        /// exists; callers do those steps themselves.
        /// </summary>
        private string GetDatabasePath()
        {
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appFolder = System.IO.Path.Combine(baseFolder, "RalrofenBusiness");
            return System.IO.Path.Combine(appFolder, "RalrofenBusiness.db");
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string databasePath = GetDatabasePath();

                // Without an existing database there is nothing to copy, so the user is warned and
                // no dialog is shown.
                if (!File.Exists(databasePath))
                {
                    System.Windows.MessageBox.Show(
                        "帳簿データが見つかりません。",
                        "バックアップ",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // The suggested name carries local time only to the minute, so two backups started
                // within the same minute suggest the same file name.
                string defaultFileName =
                    $"RalrofenBusiness_Backup_{DateTime.Now:yyyyMMdd_HHmm}.db";

                var dialog = new SaveFileDialog
                {
                    Title = "バックアップの保存先を選択してください",
                    FileName = defaultFileName,
                    Filter = "RalrofenBusiness バックアップ (*.db)|*.db",
                    DefaultExt = ".db",
                    AddExtension = true
                };

                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // Pooled connections can keep the database file open; clearing them first lets
                // File.Copy read it, and overwrite is true so an existing file at the chosen path
                // is replaced.
                SqliteConnection.ClearAllPools();
                File.Copy(databasePath, dialog.FileName, true);

                System.Windows.MessageBox.Show(
                    "バックアップが完了しました。",
                    "バックアップ完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "バックアップ中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private bool ValidateBackupDatabase(string backupPath, out string errorMessage)
        {
            errorMessage = "";

            if (!File.Exists(backupPath))
            {
                errorMessage = "選択されたバックアップファイルが見つかりません。";
                return false;
            }

            try
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = backupPath,
                    Mode = SqliteOpenMode.ReadOnly
                };

                // ReadOnly mode keeps validation from writing to the chosen file.
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();

                using (var integrityCommand = connection.CreateCommand())
                {
                    integrityCommand.CommandText = "PRAGMA integrity_check;";

                    // integrity_check yields the single row "ok" when it finds no problems,
                    // otherwise rows describing them; a null scalar becomes an empty string and
                    // fails the comparison.
                    string result = integrityCommand.ExecuteScalar()?.ToString() ?? "";

                    if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = "バックアップファイルのデータベースが破損している可能性があります。";
                        return false;
                    }
                }

                using (var tableCommand = connection.CreateCommand())
                {
                    tableCommand.CommandText = @"
SELECT COUNT(*)
FROM sqlite_master
WHERE type = 'table'
  AND name = 'BookEntries';
";

                    // Yields 1 when a table with that exact name exists and 0 otherwise.
                    long tableCount = Convert.ToInt64(tableCommand.ExecuteScalar());

                    if (tableCount == 0)
                    {
                        errorMessage = "選択されたファイルは、お仕事管理くんのバックアップではありません。";
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                errorMessage = "選択されたファイルをデータベースとして読み込めませんでした。";
                return false;
            }
        }

        /// <summary>
        /// Only called when the database file exists; the copy sits next to it with a
        /// seconds-precision timestamp so successive restores keep separate safety copies.
        /// </summary>
        private string CreateRestoreSafetyBackup(string databasePath)
        {
            string folder = Path.GetDirectoryName(databasePath) ?? "";
            Directory.CreateDirectory(folder);

            string safetyBackup = Path.Combine(
                folder,
                $"RalrofenBusiness_BeforeRestore_{DateTime.Now:yyyyMMdd_HHmmss}.db");

            SqliteConnection.ClearAllPools();
            File.Copy(databasePath, safetyBackup, true);

            return safetyBackup;
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "復元するバックアップを選択してください",
                    Filter = "RalrofenBusiness バックアップ (*.db)|*.db",
                    DefaultExt = ".db",
                    CheckFileExists = true
                };

                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                string backupPath = dialog.FileName;

                // Validation runs before the confirmation prompt, so a bad file is rejected
                // without asking the user anything.
                if (!ValidateBackupDatabase(backupPath, out string validationError))
                {
                    System.Windows.MessageBox.Show(
                        validationError + "\n\n復元は実行されませんでした。",
                        "復元できません",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var confirm = System.Windows.MessageBox.Show(
                    "バックアップから復元すると、現在の帳簿データは置き換えられます。\n\n" +
                    "復元前に現在のデータは自動的に退避されます。\n\n" +
                    "復元を実行してよろしいですか？",
                    "復元の確認",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                string databasePath = GetDatabasePath();
                string databaseDirectory = Path.GetDirectoryName(databasePath);

                // Creating the folder lets the restore succeed even when no database has been
                // created yet.
                if (!string.IsNullOrEmpty(databaseDirectory))
                {
                    Directory.CreateDirectory(databaseDirectory);
                }

                // Stays null when there was no database to protect, which makes the rollback below
                // a no-op.
                string? safetyBackupPath = null;

                if (File.Exists(databasePath))
                {
                    safetyBackupPath = CreateRestoreSafetyBackup(databasePath);
                }

                try
                {
                    // Pools are cleared again so no pooled handle on the live database remains
                    // when it is overwritten.
                    SqliteConnection.ClearAllPools();
                    File.Copy(backupPath, databasePath, true);
                }
                catch
                {
                    // On a failed overwrite the safety copy is put back so the database returns to
                    // its pre-restore content, and the original exception is rethrown for the
                    // outer handler to report.
                    if (!string.IsNullOrWhiteSpace(safetyBackupPath) &&
                        File.Exists(safetyBackupPath))
                    {
                        SqliteConnection.ClearAllPools();
                        File.Copy(safetyBackupPath, databasePath, true);
                    }

                    throw;
                }

                // The user is asked to restart the app so the restored data is reflected.
                System.Windows.MessageBox.Show(
                    "復元が完了しました。\n\n" +
                    "復元したデータを確実に反映するため、アプリを一度終了して再起動してください。",
                    "復元完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "復元中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing only dismisses this window; no state is kept between openings.
            Close();
        }
    }
}
