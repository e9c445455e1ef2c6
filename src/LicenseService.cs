/*
 * Decides whether the app runs with full features. It does so when a stored license key passes an
 * offline SHA-256 check or when a 30-day trial, counted from a recorded first-run date, is still
 * running. Both states live in small text files in a folder under the user's local application
 * data, and every path lookup creates that folder if needed. Initialize must run to record the
 * trial start; until it does, the trial reads as inactive. Keys are normalized, split into a
 * prefix, a number and an 8-hex-digit signature, and the signature is recomputed from the secret
 * and the number; the stored key is checked again on each IsLicensed call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelviVex
{
    public static class LicenseService
    {
        /// <summary>
        /// 試用期間の日数
        /// 正式版では30日とする
        /// </summary>
        private const int TrialDays = 30;

        /// <summary>
        /// ライセンス保存フォルダ名
        /// </summary>
        private const string LicenseFolderName =
            "RalrofenBusinessLicense";

        /// <summary>
        /// 試用開始日ファイル
        /// </summary>
        private const string TrialFileName =
            "trial.dat";

        /// <summary>
        /// 登録済みライセンスファイル
        /// </summary>
        private const string LicenseFileName =
            "license.dat";

        /// <summary>
        /// 正規ライセンス検証用の非公開文字列
        /// 
        /// この値を変更すると、
        /// 既存の有効なライセンスキーは使用できなくなります。
        /// 
        /// 正式購入者へ配布するライセンスキー生成ツールにも
        /// 同じ値を使用してください。
        /// 
        /// 公開リポジトリにそのままコミットしないことを推奨します。
        /// </summary>
        private const string LicenseSecret =
            "YOUR_LICENSE_SECRET";

        /// <summary>
        /// ライセンス保存フォルダのパスを取得する
        /// </summary>
        private static string GetLicenseFolder()
        {
            string baseFolder =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);

            string folder =
                Path.Combine(
                    baseFolder,
                    LicenseFolderName);

            // CreateDirectory does nothing if the folder already exists, so each lookup can make
            // sure of it without a separate check.
            Directory.CreateDirectory(folder);

            return folder;
        }

        /// <summary>
        /// 試用開始日ファイルのパスを取得する
        /// </summary>
        private static string GetTrialFilePath()
        {
            return Path.Combine(
                GetLicenseFolder(),
                TrialFileName);
        }

        /// <summary>
        /// ライセンスファイルのパスを取得する
        /// </summary>
        private static string GetLicenseFilePath()
        {
            return Path.Combine(
                GetLicenseFolder(),
                LicenseFileName);
        }

        /// <summary>
        /// 初回起動時に試用開始日を記録する
        /// </summary>
        public static void Initialize()
        {
            string path = GetTrialFilePath();

            // An existing file is never overwritten, so the trial start stays at the first run.
            if (File.Exists(path))
                return;

            // The invariant culture and a fixed pattern keep the file parseable by the
            // TryParseExact in GetTrialStartDate whatever the user's culture.
            string today =
                DateTime.Today.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture);

            File.WriteAllText(
                path,
                today);
        }

        /// <summary>
        /// 試用開始日を取得する
        /// </summary>
        public static DateTime? GetTrialStartDate()
        {
            try
            {
                string path = GetTrialFilePath();

                if (!File.Exists(path))
                    return null;

                string text =
                    File.ReadAllText(path).Trim();

                // A missing, malformed or unreadable file yields null, which the callers treat as
                // no trial.
                bool success =
                    DateTime.TryParseExact(
                        text,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime startDate);

                if (!success)
                    return null;

                return startDate.Date;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 試用期間の終了日を取得する
        /// </summary>
        public static DateTime? GetTrialEndDate()
        {
            DateTime? startDate =
                GetTrialStartDate();

            if (!startDate.HasValue)
                return null;

            // The start day counts as day 1, so the end date is 29 days later and is itself day
            // 30.
            return startDate.Value
                .AddDays(TrialDays - 1);
        }

        /// <summary>
        /// 試用期間中であるか
        /// </summary>
        public static bool IsTrialActive()
        {
            DateTime? startDate =
                GetTrialStartDate();

            DateTime? endDate =
                GetTrialEndDate();

            if (!startDate.HasValue ||
                !endDate.HasValue)
            {
                return false;
            }

            DateTime today =
                DateTime.Today;

            // Both bounds are inclusive; a start date later than today also counts as inactive.
            return
                today >= startDate.Value &&
                today <= endDate.Value;
        }

        /// <summary>
        /// 試用期間の残り日数を取得する
        /// 試用開始日を1日目として計算する
        /// </summary>
        public static int GetRemainingTrialDays()
        {
            DateTime? endDate =
                GetTrialEndDate();

            if (!endDate.HasValue)
                return 0;

            // On the last day this is 0 + 1 = 1, and on the first day 29 + 1 = 30; the day after
            // the end gives -1 + 1 = 0, and later days are clamped to 0.
            int remainingDays =
                (endDate.Value - DateTime.Today).Days + 1;

            return Math.Max(0, remainingDays);
        }

        /// <summary>
        /// ライセンスキーを内部比較用の形式へ正規化する
        /// </summary>
        private static string NormalizeLicenseKey(
            string licenseKey)
        {
            // Outer whitespace is trimmed and inner spaces are removed, but not tabs; case is
            // folded so lowercase input matches.
            return licenseKey
                .Trim()
                .ToUpperInvariant()
                .Replace(" ", "");
        }

        /// <summary>
        /// ライセンス番号から検証コードを作成する
        /// 
        /// 注意：
        /// これは一般的なインターネット認証ではありません。
        /// 本アプリ専用のオフライン検証です。
        /// </summary>
        private static string CreateValidationCode(
            string licenseNumber)
        {
            // Any change to this layout of secret, separator and number changes every expected
            // signature.
            string source =
                LicenseSecret + "|" + licenseNumber;

            byte[] bytes =
                Encoding.UTF8.GetBytes(source);

            byte[] hash =
                SHA256.HashData(bytes);

            string hex =
                Convert.ToHexString(hash);

            // Only the first 8 hex characters (32 bits) of the digest are kept; ToHexString
            // produces uppercase.
            return hex.Substring(0, 8);
        }

        /// <summary>
        /// ライセンスキーが正しい形式で、
        /// 正式配布用の秘密文字列で検証できるか確認する
        /// 
        /// 形式：
        /// RALROFEN-ABCD2345-6F2A91C0
        /// </summary>
        public static bool ValidateLicenseKey(
            string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            string normalized =
                NormalizeLicenseKey(licenseKey);

            string[] parts =
                normalized.Split('-');

            // An extra hyphen anywhere gives more than three parts and fails here.
            if (parts.Length != 3)
                return false;

            if (parts[0] != "RALROFEN")
                return false;

            string number = parts[1];
            string sign = parts[2];

            if (number.Length != 8)
                return false;

            if (sign.Length != 8)
                return false;

            // IsLetterOrDigit also accepts non-ASCII Unicode letters and digits.
            foreach (char c in number)
            {
                if (!char.IsLetterOrDigit(c))
                    return false;
            }

            foreach (char c in sign)
            {
                // Checked before hashing, so a malformed signature fails without computing a
                // digest.
                if (!Uri.IsHexDigit(c))
                    return false;
            }

            string expectedSign =
                CreateValidationCode(number);

            // Case is ignored here, although normalization has already uppercased the signature.
            return string.Equals(
                sign,
                expectedSign,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ライセンスキーを登録する
        /// </summary>
        public static bool RegisterLicense(
            string licenseKey)
        {
            if (!ValidateLicenseKey(licenseKey))
                return false;

            // The normalized form is what gets stored, so IsLicensed later checks exactly what
            // passed here.
            string normalized =
                NormalizeLicenseKey(licenseKey);

            string path =
                GetLicenseFilePath();

            // Write failures are not caught here; they reach the caller, which in LicenseWindow
            // shows them as an error.
            File.WriteAllText(
                path,
                normalized);

            return true;
        }

        /// <summary>
        /// ライセンス登録済みであるか
        /// 登録済みライセンス番号自体も正式配布用文字列で再検証する
        /// </summary>
        public static bool IsLicensed()
        {
            try
            {
                string path =
                    GetLicenseFilePath();

                if (!File.Exists(path))
                    return false;

                string value =
                    File.ReadAllText(path).Trim();

                // Because the key is checked again here, a stored key stops counting if the secret
                // changes or the file is edited.
                return ValidateLicenseKey(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 正規利用可能であるか
        /// ライセンス登録済み、または試用期間中ならtrue
        /// </summary>
        public static bool CanUseFullFeatures()
        {
            // Short-circuits, so the trial file is not read when a valid license is stored.
            return
                IsLicensed() ||
                IsTrialActive();
        }
    }
}
