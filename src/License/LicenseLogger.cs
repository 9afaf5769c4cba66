/*
 * Appends readable license events to a per-day text log in the user's roaming application data
 * folder. Both logging methods build the path the same way: they create the folder, then name the
 * file from today's date and the start of the machine ID. So activations and launches on one
 * machine and day share a file. An activation writes a framed multi-line block, while a launch
 * writes one line. Any exception is swallowed, so logging failures never reach the caller.
 */
using System;
using System.IO;
using System.Text;

namespace RegisTrace_v2.License
{
    public static class LicenseLogger
    {
        private static string LogFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RegisTrace");

        /// <summary>
        /// Dashes are stripped and at most the first eight characters are kept, so
        /// "A1B2-C3D4-E5F6-0718" gives a name like yyyy-MM-dd_A1B2C3D4.txt. Math.Min keeps
        /// Substring in range for IDs shorter than eight characters.
        /// </summary>
        private static string LogFileName(string machineId)
        {
            // Один файл в день, но с machine ID для различия на разных ПК
            string shortId = machineId.Replace("-", "").Substring(0, Math.Min(8, machineId.Replace("-", "").Length));
            return $"{DateTime.Now:yyyy-MM-dd}_{shortId}.txt";
        }

        public static void LogActivation(string machineId, LicenseType type, DateTime? expiryDate)
        {
            try
            {
                Directory.CreateDirectory(LogFolder);
                string logFile = Path.Combine(LogFolder, LogFileName(machineId));

                var sb = new StringBuilder();
                sb.AppendLine("═══════════════════════════════════════════");
                sb.AppendLine("  RegisTrace v2 — Активация лицензии");
                sb.AppendLine("═══════════════════════════════════════════");
                sb.AppendLine($"  Дата/Время : {DateTime.Now:dd.MM.yyyy  HH:mm:ss}");
                sb.AppendLine($"  Machine ID : {machineId}");
                sb.AppendLine($"  Тип        : {(type == LicenseType.Permanent ? "ПОСТОЯННАЯ" : "МЕСЯЧНАЯ")}");
                // An expiry line with a date appears only for a monthly license that has a date. A
                // monthly license without one falls through to the open-ended text, the same as a
                // permanent one.
                if (type == LicenseType.Monthly && expiryDate.HasValue)
                    sb.AppendLine($"  Истекает   : {expiryDate.Value:dd.MM.yyyy}");
                else
                    sb.AppendLine($"  Истекает   : —  (бессрочно)");
                sb.AppendLine("═══════════════════════════════════════════");
                sb.AppendLine();

                File.AppendAllText(logFile, sb.ToString(), Encoding.UTF8);
            }
            catch { /* Не мешаем работе программы из-за ошибок логирования */ }
        }

        public static void LogLaunch(string machineId, LicenseStatus status, LicenseType type, DateTime? expiryDate)
        {
            try
            {
                Directory.CreateDirectory(LogFolder);
                string logFile = Path.Combine(LogFolder, LogFileName(machineId));

                // A missing expiry date prints as empty parentheses, because expiryDate?.ToString
                // yields null and interpolation writes null as nothing. Status values with no case
                // map to the unknown text.
                string statusText = status switch
                {
                    LicenseStatus.Licensed  => type == LicenseType.Permanent ? "PERMANENT" : $"MONTH (до {expiryDate?.ToString("dd.MM.yyyy")})",
                    LicenseStatus.Expiring  => $"ИСТЕКАЕТ (до {expiryDate?.ToString("dd.MM.yyyy")})",
                    LicenseStatus.Trial     => $"ДЕМО",
                    LicenseStatus.Expired   => "ИСТЕКЛО",
                    _                       => "НЕИЗВЕСТНО"
                };

                string line = $"[ЗАПУСК]  {DateTime.Now:dd.MM.yyyy HH:mm:ss}  |  {machineId}  |  {statusText}";
                File.AppendAllText(logFile, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns the same computed path the loggers use, but it does not create the folder.
        /// </summary>
        public static string GetLogFolder() => LogFolder;
    }
}
