/*
 * Writes the scan results shown in a WinForms grid to a styled .xlsx workbook using EPPlus, then
 * opens the file in the program associated with .xlsx. Export checks that the grid has data, asks
 * the user for a path and calls BuildAndSave. BuildAndSave passes a 1-based row cursor through the
 * title, connection-info, data-table and statistics writers. Each writer fills rows starting at
 * the cursor and returns the next free row, so the order of these calls sets the vertical layout
 * of the sheet. The data table and the statistics read the same grid cells and use the same "XXX"
 * test, so the counts agree with the rows marked as errors.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RegisTrace_v2.Export
{
    /// <summary>
    /// Holds no state of its own; the only shared data are the static readonly colours that every
    /// writer method uses.
    /// </summary>
    public static class ExcelExporter
    {
        // ═══════════════════════════════════════
        //  ПУБЛИЧНЫЙ МЕТОД — вызывается из кнопок «Отчёт»
        // ═══════════════════════════════════════
        public static void Export(DataGridView dgv,
                                   string mode,
                                   string address,
                                   string slaveId,
                                   string function,
                                   string rangeText)
        {
            // A grid holding only the new-row placeholder counts as empty too.
            if (dgv == null || dgv.Rows.Count == 0 || dgv.Rows.Count == 1 && dgv.Rows[0].IsNewRow)
            {
                MessageBox.Show("Таблица пустая! Сначала выполните сканирование.",
                    "Экспорт", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The timestamp uses hyphens instead of colons because colons are not allowed in
            // Windows file names, and year-month-day order makes saved reports sort by time.
            string defaultName = "СканРегистров_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".xlsx";

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "Excel файлы (*.xlsx)|*.xlsx";
                dlg.FileName = defaultName;
                dlg.Title = "Сохранить отчёт сканирования";

                // On cancel the method returns without building anything, so no file is written.
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                // One try block covers both saving and opening the file, so if the save succeeds
                // but launching a viewer fails, the file stays on disk and the error box is still
                // shown.
                try
                {
                    BuildAndSave(dgv, dlg.FileName, mode, address, slaveId, function, rangeText);
                    // UseShellExecute has to be true for Process.Start to open a document with its
                    // associated application rather than try to run it as an executable; on .NET
                    // Core and later it defaults to false.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dlg.FileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка экспорта:\n" + ex.Message,
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ═══════════════════════════════════════
        //  ПОСТРОЕНИЕ И СОХРАНЕНИЕ
        // ═══════════════════════════════════════
        private static void BuildAndSave(DataGridView dgv,
                                          string filePath,
                                          string mode,
                                          string address,
                                          string slaveId,
                                          string function,
                                          string rangeText)
        {
            // The whole workbook is built in memory and reaches disk only at SaveAs; the using
            // block disposes the package afterwards.
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet ws = package.Workbook.Worksheets.Add("Scan Report");

                // There are five widths, one for each table column (number, register, value, HEX,
                // state); every section below spans columns 1 to 5.
                ws.Column(1).Width = 9;
                ws.Column(2).Width = 15;
                ws.Column(3).Width = 20;
                ws.Column(4).Width = 16;
                ws.Column(5).Width = 10;

                // EPPlus rows and columns are 1-based. Trace of the cursor: the title uses rows
                // 1–3 and returns 4, connection info uses 4–10 and returns 11, the table header is
                // row 11 and data starts at 12.
                int row = 1;

                row = WriteTitle(ws, row);
                row = WriteConnectionInfo(ws, row, mode, address, slaveId, function, rangeText);
                row = WriteDataTable(ws, row, dgv);
                row = WriteStatistics(ws, row, dgv);

                package.SaveAs(new FileInfo(filePath));
            }
        }

        // ═══════════════════════════════════════
        //  ЗАГОЛОВОК ОТЧЁТА
        // ═══════════════════════════════════════
        private static readonly Color TitleBack = Color.FromArgb(20, 40, 20);
        /// <summary>
        /// Dark green fills with light text; the same colours are used by the title, info, table
        /// and statistics writers.
        /// </summary>
        private static readonly Color TitleText = Color.FromArgb(0, 255, 100);
        private static readonly Color SubtitleText = Color.FromArgb(120, 180, 120);
        private static readonly Color InfoLabelText = Color.FromArgb(150, 150, 150);
        private static readonly Color InfoValueText = Color.FromArgb(100, 220, 100);
        private static readonly Color InfoBack = Color.FromArgb(15, 25, 15);
        private static readonly Color HeaderBack = Color.FromArgb(0, 80, 0);
        private static readonly Color HeaderText = Color.White;
        private static readonly Color RowEvenBack = Color.FromArgb(10, 18, 10);
        private static readonly Color RowOddBack = Color.FromArgb(20, 32, 20);
        private static readonly Color DataTextOK = Color.FromArgb(0, 230, 0);
        private static readonly Color DataTextXXX = Color.FromArgb(255, 60, 60);
        private static readonly Color AddrText = Color.FromArgb(80, 160, 255);
        private static readonly Color StatOkColor = Color.FromArgb(0, 200, 0);
        private static readonly Color StatErrColor = Color.FromArgb(255, 80, 80);
        private static readonly Color StatTotalColor = Color.FromArgb(255, 255, 100);
        private static readonly Color BorderColor = Color.FromArgb(60, 100, 60);

        /// <summary>
        /// Writes three rows: the merged title, the merged date and time line, and an 8-point black
        /// spacer. It returns row + 3.
        /// </summary>
        private static int WriteTitle(ExcelWorksheet ws, int row)
        {
            ExcelRange t = ws.Cells[row, 1, row, 5];
            t.Merge = true;
            t.Value = "⬢  RegisTrace v2 — Отчёт сканирования";
            t.Style.Font.Size = 22;
            t.Style.Font.Bold = true;
            t.Style.Font.Color.SetColor(TitleText);
            t.Style.Fill.PatternType = ExcelFillStyle.Solid;
            t.Style.Fill.BackgroundColor.SetColor(TitleBack);
            t.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            t.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            ws.Row(row).Height = 48;
            row++;

            ExcelRange dt = ws.Cells[row, 1, row, 5];
            dt.Merge = true;
            dt.Value = string.Format("Дата: {0:dd.MM.yyyy}    Время: {1:HH:mm:ss}",
                DateTime.Now, DateTime.Now);
            dt.Style.Font.Size = 14;
            dt.Style.Font.Color.SetColor(SubtitleText);
            dt.Style.Fill.PatternType = ExcelFillStyle.Solid;
            dt.Style.Fill.BackgroundColor.SetColor(TitleBack);
            dt.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 28;
            row++;

            // A thin black row filled across columns 1–5 separates sections; every section writer
            // ends with one.
            PaintRowBackground(ws, row, 5, Color.Black);
            ws.Row(row).Height = 8;
            row++;

            return row;
        }

        // ═══════════════════════════════════════
        //  ПАРАМЕТРЫ ПОДКЛЮЧЕНИЯ
        // ═══════════════════════════════════════
        private static int WriteConnectionInfo(ExcelWorksheet ws, int row,
            string mode, string address, string slaveId,
            string function, string rangeText)
        {
            // Writes seven rows: the section header, one row for each of the five connection
            // parameters, and a spacer.
            ExcelRange title = ws.Cells[row, 1, row, 5];
            title.Merge = true;
            title.Value = "ПАРАМЕТРЫ ПОДКЛЮЧЕНИЯ";
            title.Style.Font.Size = 14;
            title.Style.Font.Bold = true;
            title.Style.Font.Color.SetColor(Color.FromArgb(180, 220, 180));
            title.Style.Fill.PatternType = ExcelFillStyle.Solid;
            title.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(10, 30, 10));
            title.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 30;
            row++;

            row = WriteInfoRow(ws, row, "Режим:", mode);
            row = WriteInfoRow(ws, row, "Адрес:", address);
            row = WriteInfoRow(ws, row, "Slave ID:", slaveId);
            row = WriteInfoRow(ws, row, "Функция:", function);
            row = WriteInfoRow(ws, row, "Диапазон:", rangeText);

            PaintRowBackground(ws, row, 5, Color.Black);
            ws.Row(row).Height = 8;
            row++;

            return row;
        }

        /// <summary>
        /// The background is painted across all five columns before any text is written, so the row
        /// looks full width. Column A and column E stay empty, the label goes in B, and the value
        /// is merged across C:D.
        /// </summary>
        private static int WriteInfoRow(ExcelWorksheet ws, int row,
            string label, string value)
        {
            PaintRowBackground(ws, row, 5, InfoBack);

            ExcelRange lab = ws.Cells[row, 2];
            lab.Value = label;
            lab.Style.Font.Size = 14;
            lab.Style.Font.Color.SetColor(InfoLabelText);
            lab.Style.Font.Name = "Consolas";

            ExcelRange val = ws.Cells[row, 3, row, 4];
            val.Merge = true;
            val.Value = value;
            val.Style.Font.Size = 14;
            val.Style.Font.Bold = true;
            val.Style.Font.Color.SetColor(InfoValueText);
            val.Style.Font.Name = "Consolas";

            ws.Row(row).Height = 26;
            row++;
            return row;
        }

        // ═══════════════════════════════════════
        //  ТАБЛИЦА ДАННЫХ
        // ═══════════════════════════════════════
        private static int WriteDataTable(ExcelWorksheet ws, int row, DataGridView dgv)
        {
            // The header order has to match the column widths set in BuildAndSave and the column
            // numbers passed to WriteDataCell below.
            string[] headers = { "№", "Регистр", "Значение", "HEX", "Состояние" };

            for (int col = 1; col <= headers.Length; col++)
            {
                ExcelRange cell = ws.Cells[row, col];
                cell.Value = headers[col - 1];
                cell.Style.Font.Bold = true;
                cell.Style.Font.Size = 14;
                cell.Style.Font.Name = "Consolas";
                cell.Style.Font.Color.SetColor(HeaderText);
                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor.SetColor(HeaderBack);
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                cell.Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                cell.Style.Border.Bottom.Color.SetColor(Color.LimeGreen);
            }
            ws.Row(row).Height = 32;
            row++;

            int rowNum = 1;
            // rowNum numbers only real rows because the new-row placeholder is skipped; it also
            // picks the row's stripe colour.
            foreach (DataGridViewRow dgvRow in dgv.Rows)
            {
                if (dgvRow.IsNewRow) continue;

                // The default layout reads the address from grid column 1, the value from column 2
                // and the status from column 3. Column 0 is not read.
                string cAddr = GetCellText(dgvRow, 1);
                string cValue = GetCellText(dgvRow, 2);
                string cStatus = GetCellText(dgvRow, 3);
                // For a grid with fewer than four columns, the address and value move to columns 0
                // and 1, and the status comes from the value. Example: cells "100", "XXX" give the
                // status "XXX".
                if (dgvRow.Cells.Count < 4)
                {
                    cAddr = GetCellText(dgvRow, 0);
                    cValue = GetCellText(dgvRow, 1);
                    cStatus = cValue == "XXX" ? "XXX" : "OK";
                }

                // A row counts as an error if either the value or the status is exactly "XXX"
                // (case-sensitive ordinal comparison).
                bool isXXX = (cValue == "XXX" || cStatus == "XXX");
                // rowNum starts at 1, so the first data row gets RowOddBack and the colours then
                // alternate.
                Color rowBack = (rowNum % 2 == 0) ? RowEvenBack : RowOddBack;

                WriteDataCell(ws, row, 1, rowNum.ToString(), Color.Gray, rowBack);
                WriteDataCell(ws, row, 2, cAddr, AddrText, rowBack);

                Color valueColor = isXXX ? DataTextXXX : DataTextOK;
                WriteDataCell(ws, row, 3, cValue, valueColor, rowBack);

                string hexVal = "—";
                // HEX is filled only when the value parses as a ushort (0 to 65535). For example
                // "1234" becomes "0x04D2", while "-1", "70000", "XXX" or an empty cell give a
                // dash.
                if (ushort.TryParse(cValue, out ushort word))
                    hexVal = "0x" + word.ToString("X4");
                WriteDataCell(ws, row, 4, hexVal, Color.FromArgb(180, 180, 220), rowBack);

                string statusText = isXXX ? "✗ ERROR" : "✓ OK";
                Color statusColor = isXXX ? DataTextXXX : DataTextOK;
                WriteDataCell(ws, row, 5, statusText, statusColor, rowBack);

                // WriteDataCell sets only font and fill, so the thin bottom border that separates
                // data rows is added here.
                for (int col = 1; col <= 5; col++)
                {
                    ws.Cells[row, col].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                    ws.Cells[row, col].Style.Border.Bottom.Color.SetColor(BorderColor);
                }

                ws.Row(row).Height = 25;
                rowNum++;
                row++;
            }

            // After N data rows, rowNum is N + 1 and row is first + N, so this gives first − 1,
            // the header row. Example: header 11, data rows 12–14, so row = 15 and rowNum = 4,
            // which gives 11. The outer border therefore covers the header too, and it is drawn
            // only when at least one data row exists.
            int tableStartRow = row - rowNum;
            if (rowNum > 1)
            {
                ExcelRange tableRange = ws.Cells[tableStartRow, 1, row - 1, 5];
                tableRange.Style.Border.BorderAround(
                    ExcelBorderStyle.Medium, BorderColor);
            }

            PaintRowBackground(ws, row, 5, Color.Black);
            ws.Row(row).Height = 8;
            row++;

            return row;
        }

        // ═══════════════════════════════════════
        //  СТАТИСТИКА
        // ═══════════════════════════════════════
        private static int WriteStatistics(ExcelWorksheet ws, int row, DataGridView dgv)
        {
            // A second pass over the grid, separate from WriteDataTable, counts rows with the same
            // column choices.
            int total = 0, ok = 0, xxx = 0;

            foreach (DataGridViewRow dgvRow in dgv.Rows)
            {
                if (dgvRow.IsNewRow) continue;
                total++;
                string cValue = GetCellText(dgvRow, 2);
                string cStatus = GetCellText(dgvRow, 3);
                // In a grid with fewer than four columns, index 3 is out of range and GetCellText
                // returns an empty string, so only the value decides. This gives the same result
                // as the status derived in WriteDataTable.
                if (dgvRow.Cells.Count < 4) cValue = GetCellText(dgvRow, 1);
                if (cValue == "XXX" || cStatus == "XXX") xxx++; else ok++;
            }

            ExcelRange br = ws.Cells[row, 1, row, 5];
            br.Merge = true;
            br.Value = "СТАТИСТИКА";
            br.Style.Font.Size = 14;
            br.Style.Font.Bold = true;
            br.Style.Font.Color.SetColor(Color.FromArgb(180, 220, 180));
            br.Style.Fill.PatternType = ExcelFillStyle.Solid;
            br.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(10, 30, 10));
            br.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 30;
            row++;

            row = WriteStatRow(ws, row, "Всего регистров:", total.ToString(), StatTotalColor);
            row = WriteStatRow(ws, row, "Успешно (OK):", ok.ToString(), StatOkColor);
            row = WriteStatRow(ws, row, "Ошибки (XXX):", xxx.ToString(), StatErrColor);

            // An empty grid gives 0 instead of dividing by zero. Example: 9 OK out of 10 gives
            // 90.0%.
            double success = total > 0 ? (double)ok / total * 100.0 : 0;
            string successStr = string.Format("{0:0.0}%", success);
            // The colour depends on the unrounded value: at least 90 is green, at least 50 is
            // yellow, anything lower is red. Example: 2249 of 2500 is 89.96, which prints as
            // "90.0%" but is coloured yellow.
            Color successColor = success >= 90 ? StatOkColor :
                                success >= 50 ? StatTotalColor : StatErrColor;
            row = WriteStatRow(ws, row, "Успех:", successStr, successColor);

            PaintRowBackground(ws, row, 5, Color.Black);
            ws.Row(row).Height = 8;
            row++;

            // The footer is the last row written; the row it returns is not used by BuildAndSave.
            ExcelRange footer = ws.Cells[row, 1, row, 5];
            footer.Merge = true;
            footer.Value = string.Format("RegisTrace v2 • {0:dd.MM.yyyy HH:mm:ss}", DateTime.Now);
            footer.Style.Font.Size = 11;
            footer.Style.Font.Italic = true;
            footer.Style.Font.Color.SetColor(Color.FromArgb(80, 80, 80));
            footer.Style.Fill.PatternType = ExcelFillStyle.Solid;
            footer.Style.Fill.BackgroundColor.SetColor(Color.Black);
            footer.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            row++;

            return row;
        }

        /// <summary>
        /// Has the same layout as WriteInfoRow, except that the value sits only in column C without
        /// a merge, uses a font one point larger, and takes its colour from the caller so the
        /// statistics can be colour-coded.
        /// </summary>
        private static int WriteStatRow(ExcelWorksheet ws, int row,
            string label, string value, Color valueColor)
        {
            PaintRowBackground(ws, row, 5, InfoBack);

            ExcelRange lab = ws.Cells[row, 2];
            lab.Value = label;
            lab.Style.Font.Size = 14;
            lab.Style.Font.Name = "Consolas";
            lab.Style.Font.Color.SetColor(InfoLabelText);

            ExcelRange val = ws.Cells[row, 3];
            val.Value = value;
            val.Style.Font.Size = 15;
            val.Style.Font.Bold = true;
            val.Style.Font.Name = "Consolas";
            val.Style.Font.Color.SetColor(valueColor);

            ws.Row(row).Height = 28;
            row++;
            return row;
        }

        // ═══════════════════════════════════════
        //  ВСПОМОГАТЕЛЬНЫЕ
        // ═══════════════════════════════════════
        private static void WriteDataCell(ExcelWorksheet ws, int row, int col,
            string text, Color textColor, Color backColor)
        {
            // Each data cell sets its own solid fill, so data rows do not need PaintRowBackground.
            ExcelRange cell = ws.Cells[row, col];
            cell.Value = text;
            cell.Style.Font.Size = 14;
            cell.Style.Font.Name = "Consolas";
            cell.Style.Font.Color.SetColor(textColor);
            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(backColor);
            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        }

        private static void PaintRowBackground(ExcelWorksheet ws, int row,
            int maxCol, Color color)
        {
            // The solid pattern type is set before the colour because EPPlus accepts a fill
            // background colour only once a pattern type is set.
            for (int col = 1; col <= maxCol; col++)
            {
                ws.Cells[row, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                ws.Cells[row, col].Style.Fill.BackgroundColor.SetColor(color);
            }
        }

        /// <summary>
        /// Returns an empty string for an out-of-range index or a null value. Callers can then
        /// compare strings directly, and the narrow-grid fallback can read index 3 without a bounds
        /// check.
        /// </summary>
        private static string GetCellText(DataGridViewRow row, int colIndex)
        {
            if (colIndex < 0 || colIndex >= row.Cells.Count)
                return "";
            return row.Cells[colIndex].Value?.ToString() ?? "";
        }
    }
}
