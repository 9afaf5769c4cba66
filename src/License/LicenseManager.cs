/*
 * Manages a timed trial and license keys bound to this machine's hardware. A machine ID is a
 * truncated SHA-256 of CPU, baseboard and disk identifiers read through WMI. Keys are a truncated
 * HMAC-SHA256 of that ID plus the license kind and, for monthly keys, a yyyyMM month, so a key
 * only matches the machine it was made for. State is kept in per-user registry values under a
 * subkey whose name is also derived from the machine ID. Results are cached in static fields that
 * the properties fill lazily. Activate updates both the registry and the cache, and ResetCache
 * forces everything to be read again. Successful activations are passed to LicenseLogger.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RegisTrace_v2.License
{
    public static class LicenseManager
    {
        /// <summary>
        /// HMAC key bytes used by BuildKey; changing this value changes every generated key, so
        /// keys issued before would stop matching.
        /// </summary>
        private const string LICENSE_SECRET = "YOUR_LICENSE_SECRET";
        /// <summary>
        /// The trial is measured from the stored install timestamp, not from the process start.
        /// </summary>
        private static readonly TimeSpan TRIAL_DURATION = TimeSpan.FromMinutes(30);

        // Реестр маскируется под системный параметр (не "RegisTrace" в открытую)
        private const string REG_PATH = @"SOFTWARE\Microsoft\DeviceSettings";
        private const string REG_INSTALL_DATE = "InstallTimestamp";
        private const string REG_MACHINE_HASH = "DeviceToken";
        private const string REG_LICENSE_KEY = "ServiceKey";
        private const string REG_LICENSE_TYPE = "ServiceType";   // "PERM" или "MONTH"
        private const string REG_LICENSE_MONTH = "ServiceMonth";  // "202505" — для месячного ключа

        /// <summary>
        /// Null means not computed yet. _licenseType and _expiryDate have no getters of their own;
        /// CheckSavedLicense or Activate fills them as side effects.
        /// </summary>
        private static string _machineId = null;
        private static DateTime? _installDate = null;
        private static bool? _isLicensed = null;
        private static LicenseType? _licenseType = null;
        private static DateTime? _expiryDate = null;

        // ─── Публичные свойства ───────────────────────────────────────────

        public static string MachineId
        {
            get
            {
                // Computed on first access, so the three WMI queries run once until ResetCache
                // clears the field.
                if (_machineId == null)
                    _machineId = GenerateMachineId();
                return _machineId;
            }
        }

        /// <summary>Дата начала триала (UTC)</summary>
        public static DateTime InstallDate
        {
            get
            {
                // The first read writes the timestamp to the registry if it is absent, so the
                // trial starts on first access rather than at install.
                if (!_installDate.HasValue)
                    _installDate = GetOrSetInstallDate();
                return _installDate.Value;
            }
        }

        /// <summary>Сколько времени осталось до конца триала</summary>
        public static TimeSpan TrialTimeRemaining
        {
            get
            {
                // If the install was 10 minutes ago, 30 - 10 gives 20 minutes remaining. Anything
                // past 30 minutes is clamped to zero.
                var elapsed = DateTime.UtcNow - InstallDate;
                var remaining = TRIAL_DURATION - elapsed;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        /// <summary>Есть ли активная лицензия</summary>
        public static bool IsLicensed
        {
            get
            {
                // Reading IsLicensed is what fills _licenseType and _expiryDate, which the two
                // properties below rely on.
                if (!_isLicensed.HasValue)
                    _isLicensed = CheckSavedLicense();
                return _isLicensed.Value;
            }
        }

        /// <summary>Тип текущей лицензии</summary>
        public static LicenseType CurrentLicenseType { get { var _ = IsLicensed; return _licenseType.GetValueOrDefault(); } }

        /// <summary>Дата истечения месячной лицензии (null для постоянной)</summary>
        public static DateTime? ExpiryDate { get { var _ = IsLicensed; return _expiryDate; } }

        /// <summary>Текущий статус лицензии</summary>
        public static LicenseStatus GetStatus()
        {
            if (IsLicensed)
            {
                if (_licenseType.GetValueOrDefault() == LicenseType.Monthly && _expiryDate.HasValue)
                {
                    // The whole-day difference is taken between dates. With an expiry on the 31st,
                    // today the 28th gives 3, so the status is Expiring; the 27th gives 4, so it
                    // is Licensed.
                    double daysLeft = (_expiryDate.Value.Date - DateTime.Today).TotalDays;
                    if (daysLeft < 0) return LicenseStatus.Expired;
                    if (daysLeft <= 3) return LicenseStatus.Expiring;
                }
                return LicenseStatus.Licensed;
            }
            // Without a license, the status depends only on whether trial time remains.
            return TrialTimeRemaining > TimeSpan.Zero ? LicenseStatus.Trial : LicenseStatus.Expired;
        }

        // ─── Активация ────────────────────────────────────────────────────

        public static bool Activate(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            // Normalizing lets a key typed in lowercase, with or without dashes or spaces, match
            // the generated form.
            string normalizedInput = NormalizeKey(key);

            // Проверяем постоянный ключ
            string permKey = NormalizeKey(GeneratePermanentKey(MachineId));
            // The permanent key is checked before any monthly key.
            if (normalizedInput == permKey)
            {
                SaveLicense(LicenseType.Permanent, GeneratePermanentKey(MachineId), null);
                _isLicensed = true;
                _licenseType = LicenseType.Permanent;
                _expiryDate = null;
                LicenseLogger.LogActivation(MachineId, LicenseType.Permanent, null);
                return true;
            }

            // Проверяем месячные ключи — перебираем текущий и следующие 13 месяцев
            for (int offset = 0; offset <= 13; offset++)
            {
                // Offsets 0 through 13 cover 14 months. Starting in January, keys from this
                // January through February of next year are accepted. Past months and months
                // further ahead are rejected.
                DateTime monthDate = DateTime.Today.AddMonths(offset);
                string yyyyMM = monthDate.ToString("yyyyMM");
                string monthlyKey = NormalizeKey(GenerateMonthlyKey(MachineId, yyyyMM));

                if (normalizedInput == monthlyKey)
                {
                    // The expiry is midnight of the last day of that month. Because the checks
                    // compare against DateTime.Today, the license lasts through that whole day.
                    int daysInMonth = DateTime.DaysInMonth(monthDate.Year, monthDate.Month);
                    DateTime expiry = new DateTime(monthDate.Year, monthDate.Month, daysInMonth);

                    SaveLicense(LicenseType.Monthly, GenerateMonthlyKey(MachineId, yyyyMM), yyyyMM);
                    _isLicensed = true;
                    _licenseType = LicenseType.Monthly;
                    _expiryDate = expiry;
                    LicenseLogger.LogActivation(MachineId, LicenseType.Monthly, expiry);
                    return true;
                }
            }

            // No match means nothing is saved or cached, and no activation is logged.
            return false;
        }

        /// <summary>Сбросить кэш</summary>
        public static void ResetCache()
        {
            // After a reset, the next property access repeats the WMI and registry reads.
            _machineId = null;
            _installDate = null;
            _isLicensed = null;
            _licenseType = null;
            _expiryDate = null;
        }

        // ─── Генерация ключей ─────────────────────────────────────────────

        public static string GeneratePermanentKey(string machineId)
        {
            // Dashes are removed and the text is uppercased, so the key depends only on the ID's
            // characters, not on its formatting.
            string id = machineId.Replace("-", "").ToUpperInvariant();
            return BuildKey(id + "|PERM");
        }

        public static string GenerateMonthlyKey(string machineId, string yyyyMM)
        {
            string id = machineId.Replace("-", "").ToUpperInvariant();
            return BuildKey(id + "|MONTH|" + yyyyMM);
        }

        private static string BuildKey(string input)
        {
            // The first 10 hash bytes become 20 uppercase hex characters, split into four groups
            // of five.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LICENSE_SECRET)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder();
                for (int i = 0; i < 10; i++)
                    sb.Append(hash[i].ToString("X2"));
                string raw = sb.ToString(); // 20 hex-символов
                // Формат: XXXXX-XXXXX-XXXXX-XXXXX
                return $"{raw.Substring(0, 5)}-{raw.Substring(5, 5)}-{raw.Substring(10, 5)}-{raw.Substring(15, 5)}";
            }
        }

        /// <summary>
        /// Null input gives an empty string, so the comparisons never have to handle null.
        /// </summary>
        private static string NormalizeKey(string key) =>
            key?.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "") ?? "";

        // ─── Machine ID (UUID) ─────────────────────────────────────────────

        private static string GenerateMachineId()
        {
            // The fixed fallback text keeps the ID deterministic when WMI returns nothing for a
            // component.
            string cpuId = GetWmiValue("Win32_Processor", "ProcessorId") ?? "UNKNOWN_CPU";
            string boardId = GetWmiValue("Win32_BaseBoard", "SerialNumber") ?? "UNKNOWN_BOARD";
            string diskId = GetWmiValue("Win32_DiskDrive", "SerialNumber") ?? "UNKNOWN_DISK";

            // The components are joined with "|". The first 8 bytes of the SHA-256 give 16 hex
            // characters, grouped as XXXX-XXXX-XXXX-XXXX.
            string raw = cpuId + "|" + boardId + "|" + diskId;
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++)
                    sb.Append(hash[i].ToString("X2"));
                string hex = sb.ToString();
                return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
            }
        }

        private static string GetWmiValue(string wmiClass, string wmiProperty)
        {
            try
            {
                // The first instance is returned whose value is non-empty and is not one of the
                // listed filler strings that firmware often reports. A query error or no usable
                // value returns null.
                using (var searcher = new ManagementObjectSearcher($"SELECT {wmiProperty} FROM {wmiClass}"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        object val = mo[wmiProperty];
                        if (val != null)
                        {
                            string s = val.ToString().Trim();
                            if (!string.IsNullOrEmpty(s) && s != "To Be Filled By O.E.M." &&
                                s != "Default string" && s != "None")
                                return s;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // ─── Реестр (маскированный под системный параметр) ───────────────

        private static DateTime GetOrSetInstallDate()
        {
            try
            {
                // The stored value is UTC ticks as a string. If it is missing or unparsable, the
                // current time is written instead, together with the machine ID.
                string regKey = REG_PATH + @"\" + GetRegistrySubKey();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey, false))
                {
                    if (key != null)
                    {
                        object val = key.GetValue(REG_INSTALL_DATE);
                        if (val != null && long.TryParse(val.ToString(), out long ticks))
                            return new DateTime(ticks, DateTimeKind.Utc);
                    }
                }
                DateTime now = DateTime.UtcNow;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH + @"\" + GetRegistrySubKey()))
                {
                    key.SetValue(REG_INSTALL_DATE, now.Ticks.ToString(), RegistryValueKind.String);
                    key.SetValue(REG_MACHINE_HASH, MachineId, RegistryValueKind.String);
                }
                return now;
            }
            catch
            {
                // If the registry fails, the current time is returned. InstallDate caches it, so
                // the trial restarts with each new process.
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The license is valid only if the stored key equals the key recomputed for the current
        /// MachineId. The license type and expiry are set as side effects.
        /// </summary>
        private static bool CheckSavedLicense()
        {
            try
            {
                string regKey = REG_PATH + @"\" + GetRegistrySubKey();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey, false))
                {
                    // A missing subkey or missing values mean no license, and the caller falls
                    // back to the trial.
                    if (key == null) return false;

                    object savedKey  = key.GetValue(REG_LICENSE_KEY);
                    object savedType = key.GetValue(REG_LICENSE_TYPE);

                    if (savedKey == null || savedType == null) return false;

                    string normalized = NormalizeKey(savedKey.ToString());
                    string stype = savedType.ToString();

                    if (stype == "PERM")
                    {
                        bool valid = normalized == NormalizeKey(GeneratePermanentKey(MachineId));
                        if (valid)
                        {
                            _licenseType = LicenseType.Permanent;
                            _expiryDate  = null;
                        }
                        return valid;
                    }

                    if (stype == "MONTH")
                    {
                        object savedMonth = key.GetValue(REG_LICENSE_MONTH);
                        if (savedMonth == null) return false;
                        string yyyyMM = savedMonth.ToString();
                        // The stored month is part of the HMAC input, so editing the month makes
                        // the stored key fail to match.
                        if (normalized != NormalizeKey(GenerateMonthlyKey(MachineId, yyyyMM))) return false;

                        // Парсим дату
                        if (DateTime.TryParseExact(yyyyMM, "yyyyMM", null,
                            System.Globalization.DateTimeStyles.None, out DateTime monthDate))
                        {
                            int daysInMonth = DateTime.DaysInMonth(monthDate.Year, monthDate.Month);
                            DateTime expiry = new DateTime(monthDate.Year, monthDate.Month, daysInMonth);
                            _licenseType = LicenseType.Monthly;
                            _expiryDate  = expiry;
                            // An expired monthly key still records its type and expiry date but
                            // reports not licensed.
                            return DateTime.Today <= expiry.Date;
                        }
                        return false;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Activate caches the license even if this write fails silently, so the license then lasts
        /// only for the current process. For a permanent key, an older month value is left in
        /// place, and the PERM branch ignores it.
        /// </summary>
        private static void SaveLicense(LicenseType type, string key, string yyyyMM)
        {
            try
            {
                string regKey = REG_PATH + @"\" + GetRegistrySubKey();
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(regKey))
                {
                    rk.SetValue(REG_LICENSE_KEY, NormalizeKey(key), RegistryValueKind.String);
                    rk.SetValue(REG_LICENSE_TYPE, type == LicenseType.Permanent ? "PERM" : "MONTH", RegistryValueKind.String);
                    if (yyyyMM != null)
                        rk.SetValue(REG_LICENSE_MONTH, yyyyMM, RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>
        /// The name is SHA-256 of "RT2_" plus MachineId, with the first 16 bytes as lowercase hex
        /// laid out like a braced GUID in groups of 8-4-4-4-12. A change in hardware therefore
        /// points to a different, empty subkey.
        /// </summary>
        private static string GetRegistrySubKey()
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes("RT2_" + MachineId));
                var sb = new StringBuilder();
                for (int i = 0; i < 16; i++)
                    sb.Append(hash[i].ToString("x2"));
                string hex = sb.ToString();
                return $"{{{hex.Substring(0,8)}-{hex.Substring(8,4)}-{hex.Substring(12,4)}-{hex.Substring(16,4)}-{hex.Substring(20,12)}}}";
            }
        }
    }
}
