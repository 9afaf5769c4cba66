using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OfficeOpenXml;
using RegisTrace_v2.Data;
using RegisTrace_v2.Export;
using Xunit;

namespace Tests
{
    /// <summary>The reports are built by the exporters' own BuildAndSave (the save dialog and the opening are for a run).</summary>
    public class ReportTests
    {
        /// <summary>
        /// The second argument is the output path: callers pass null in that slot, and a fresh
        /// temporary path is put there before the call.
        /// </summary>
        private static List<string[]> BuildAndRead(System.Type exporter, params object[] args)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            args[1] = path;
            exporter.GetMethod("BuildAndSave", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var ws = package.Workbook.Worksheets[1];
                var rows = new List<string[]>();
                // Each row is padded to the sheet's full width, and Text gives the cell as
                // displayed, so whole-row checks compare formatted strings such as "66.7%".
                for (int r = 1; r <= ws.Dimension.End.Row; r++)
                    rows.Add(Enumerable.Range(1, ws.Dimension.End.Column).Select(c => ws.Cells[r, c].Text).ToArray());
                File.Delete(path);
                return rows;
            }
        }

        /// <summary>
        /// Finds the one row containing the label and returns the first non-empty cell after it;
        /// for example, a row of "Функция:", "", "FC03 …" yields "FC03 …". Single throws when no
        /// row, or more than one, holds the label.
        /// </summary>
        private static string After(List<string[]> rows, string label) =>
            rows.Single(r => r.Contains(label)).SkipWhile(c => c != label).First(c => c != label && c != "");

        [Fact]
        public void ScanReportOfTheWindowCountsFailedReadsAsErrors()
        {
            using (var form = Ui.OpenMainWindow())
            {
                Ui.ConnectAndScan(form, 3, 8, 3);
                // The grid itself is the data source, and null is the path slot that BuildAndRead
                // fills.
                var rows = BuildAndRead(typeof(ExcelExporter), form.dgvScan, null,
                    "TCP", "TCP 127.0.0.1:5020", "1", form.FunctionText(), form.RangeText());

                Assert.Equal("FC03 Read Holding Registers", After(rows, "Функция:"));
                Assert.Equal("8–10 (3)", After(rows, "Диапазон:"));
                Assert.Contains(new[] { "1", "8", "20", "0x0014", "✓ OK" }, rows);
                Assert.Contains(new[] { "3", "10", "XXX", "—", "✗ ERROR" }, rows);
                Assert.Equal("3", After(rows, "Всего регистров:"));
                Assert.Equal("1", After(rows, "Ошибки (XXX):"));
                // Two successes out of three registers give 66.7%, and the failed read counts as
                // an error.
                Assert.Equal("66.7%", After(rows, "Успех:"));
            }
        }

        [Fact]
        public void DecoderReportDecodesEachRegisterWithTheChosenByteOrder()
        {
            var results = new ScanResults();
            results.AddRegister(new RegisterData(0, 0x0000));
            results.AddRegister(new RegisterData(1, 0x3F80));
            results.AddRegister(new RegisterData(2, 0xFFFF));
            // A register built from a message instead of a value is an error entry.
            results.AddRegister(new RegisterData(3, "Timeout"));
            var rows = BuildAndRead(typeof(ExcelExporterDecoder), results, null,
                "CDAB", "TCP", "TCP 127.0.0.1:5020", "1", "FC03 Read Holding Registers", "0–3 (4)");

            Assert.Equal("CDAB", After(rows, "Endian:"));
            // Under CDAB the following register is the high word: Reg-1's 0x3F80 over Reg-0's
            // 0x0000 makes 0x3F800000, the float 1 shown in the fifth column.
            Assert.Contains(new[] { "1", "Reg-0", "0", "0", "1", "0x0000", "0000000000000000" }, rows);
            // 0xFFFF reads as 65535 unsigned and -1 signed; its partner Reg-3 failed, so the pair
            // column shows a dash.
            Assert.Contains(new[] { "3", "Reg-2", "65535", "-1", "—", "0xFFFF", "1111111111111111" }, rows);
            Assert.Contains(new[] { "4", "Reg-3", "XXX", "—", "—", "—", "—" }, rows);
            // Three registers hold values and one holds an error message, so the totals are three
            // OK and one XXX.
            Assert.Equal("3", After(rows, "Успешно (OK):"));
            Assert.Equal("1", After(rows, "Ошибки (XXX):"));
        }
    }
}
