/*
 * Shows the license state, the remaining trial days and the trial start and end dates from
 * LicenseService, and registers a key the user types in. The status is chosen from three cases in
 * order: licensed, trial active, trial ended. The key box is disabled only in the licensed case.
 * After a successful registration the whole display is reloaded, so the new state appears at once.
 */
using System;
using System.Windows;

namespace VelviVex
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();

            LoadLicenseInformation();
        }

        /// <summary>
        /// ライセンス情報を画面へ表示する
        /// </summary>
        private void LoadLicenseInformation()
        {
            // The dates are read before the status checks and are shown in every case, even when
            // licensed.
            DateTime? trialStartDate =
                LicenseService.GetTrialStartDate();

            DateTime? trialEndDate =
                LicenseService.GetTrialEndDate();

            if (LicenseService.IsLicensed())
            {
                txtLicenseStatus.Text =
                    "正規ライセンス";

                txtRemainingDays.Text =
                    "制限なし";

                txtLicenseKey.IsEnabled =
                    false;
            }
            else if (
                LicenseService.IsTrialActive())
            {
                // Reached when no valid license is stored and today lies within the trial, which
                // requires a readable start date.
                txtLicenseStatus.Text =
                    "試用期間中";

                txtRemainingDays.Text =
                    LicenseService
                        .GetRemainingTrialDays()
                        .ToString() + "日";

                txtLicenseKey.IsEnabled =
                    true;
            }
            else
            {
                // Also covers a missing or unreadable trial file, which shows as ended, with '-'
                // for both dates.
                txtLicenseStatus.Text =
                    "試用期間終了";

                txtRemainingDays.Text =
                    "0日";

                txtLicenseKey.IsEnabled =
                    true;
            }

            if (trialStartDate.HasValue)
            {
                // The literal characters in the pattern are copied as they are; the year has four
                // digits and month and day have no leading zero.
                txtTrialStartDate.Text =
                    trialStartDate
                        .Value
                        .ToString("yyyy年M月d日");
            }
            else
            {
                txtTrialStartDate.Text = "-";
            }

            if (trialEndDate.HasValue)
            {
                txtTrialEndDate.Text =
                    trialEndDate
                        .Value
                        .ToString("yyyy年M月d日");
            }
            else
            {
                txtTrialEndDate.Text = "-";
            }
        }

        /// <summary>
        /// ライセンス登録ボタン
        /// </summary>
        private void RegisterLicense_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Trimmed here and again inside LicenseService; whitespace-only input is rejected
            // before any file access.
            string licenseKey =
                txtLicenseKey.Text.Trim();

            if (string.IsNullOrWhiteSpace(
                licenseKey))
            {
                MessageBox.Show(
                    "ライセンスキーを入力してください。",
                    "ライセンス登録",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                txtLicenseKey.Focus();
                return;
            }

            try
            {
                bool success =
                    LicenseService.RegisterLicense(
                        licenseKey);

                // False means the key failed validation and nothing was written.
                if (!success)
                {
                    MessageBox.Show(
                        "ライセンスキーが正しくありません。",
                        "ライセンス登録",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtLicenseKey.SelectAll();
                    txtLicenseKey.Focus();
                    return;
                }

                MessageBox.Show(
                    "ライセンスを登録しました。\n\n" +
                    "お仕事管理くんを正規版として利用できます。",
                    "ライセンス登録完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Cleared before reloading, because the reload disables the box once the state is
                // licensed.
                txtLicenseKey.Clear();

                LoadLicenseInformation();
            }
            catch (Exception ex)
            {
                // Covers failures while writing the license file; the message is shown and the
                // display is not reloaded.
                MessageBox.Show(
                    "ライセンス登録中に" +
                    "エラーが発生しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 閉じるボタン
        /// </summary>
        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
