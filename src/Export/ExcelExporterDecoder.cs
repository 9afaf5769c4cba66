/*
 * Builds a styled Excel report of register scan results with EPPlus, asks the user where to save
 * it, and then opens the saved file. Export checks the input and shows the save dialog, then hands
 * off to BuildAndSave, which creates one seven-column worksheet. BuildAndSave calls the section
 * writers in a fixed order: title, connection parameters, data table, statistics. Each writer
 * takes the first free row and returns the row after the last one it filled, so the returned value
 * threads the layout from one section to the next. Any exception from building, saving or opening
 * the file is caught and shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using RegisTrace_v2.Data;
using RegisTrace_v2.Utils;

namespace RegisTrace_v2.Export
{
    /// <summary>
    /// Holds no mutable state: apart from the column count and the colour constants, all work
    /// happens on the worksheet passed between the private writers.
    /// </summary>
    public static class ExcelExporterDecoder
    {
        /// <summary>
        /// Sets the width of every merged band and every painted separator row; it must stay equal
        /// to the seven headers in WriteDataTable and the seven column widths set in BuildAndSave.
        /// </summary>
        private const int TOTAL_COLS = 7;

        // ─── Цветовая схема — тёмно-зелёная тема декодера ─────────────────────
        private static readonly Color TitleBack = Color.FromArgb(34, 85, 51);      // Тёмно-зелёный для заголовков
        private static readonly Color TitleText = Color.FromArgb(240, 255, 240);
        private static readonly Color SubtitleText = Color.FromArgb(180, 220, 180);

        /// <summary>
        /// Serves as the background for info rows, statistics rows and the closing signature line.
        /// </summary>
        private static readonly Color InfoBack = Color.FromArgb(248, 250, 248);  // Светло-зелёный фон
        private static readonly Color InfoLabelText = Color.FromArgb(90, 90, 90);     // Серый
        private static readonly Color InfoValueText = Color.FromArgb(20, 90, 45);     // Тёмно-зелёный

        private static readonly Color HeaderBack = Color.FromArgb(55, 130, 85);    // Средний зелёный
        private static readonly Color HeaderText = Color.White;

        // ─── ТАБЛИЦЫ ДАННЫХ ─────────────────────────────────────────────────
        private static readonly Color RowEvenBack = Color.White;
        /// <summary>
        /// Data rows are striped by their 1-based number, so the first row (number 1, odd) gets
        /// this tint and the second row is white.
        /// </summary>
        private static readonly Color RowOddBack = Color.FromArgb(242, 246, 243);  // Зелёный оттенок
        private static readonly Color DataText = Color.FromArgb(30, 30, 30);
        private static readonly Color AddrText = Color.FromArgb(10, 70, 160);      // Оставляем синим
        private static readonly Color HexText = Color.FromArgb(100, 50, 150);     // Оставляем фиолетовым
        private static readonly Color FloatText = Color.FromArgb(160, 80, 0);       // Оставляем оранжевым
        private static readonly Color DWordText = Color.FromArgb(80, 30, 140);     // Оставляем фиолетовым
        private static readonly Color BinaryText = Color.FromArgb(40, 40, 40);      // Бинарные данные
        private static readonly Color ErrorText = Color.FromArgb(180, 30, 30);
        private static readonly Color BorderColor = Color.FromArgb(180, 210, 185);    // Светло-зелёный
        private static readonly Color SepColor = Color.FromArgb(210, 230, 215);    // Зелёный фон разделителей

        /// <summary>
        /// The statistics colours also colour the success percentage: 90% and above uses the OK
        /// colour, 50% up to 90% uses the total colour, and anything lower uses the error colour.
        /// </summary>
        private static readonly Color StatOkColor = Color.FromArgb(20, 130, 60);      // Зелёный
        private static readonly Color StatErrColor = Color.FromArgb(180, 30, 30);     // Красный
        private static readonly Color StatTotalColor = Color.FromArgb(30, 80, 160);    // Синий

        // ─── ТОЧКА ВХОДА ─────────────────────────────────────────────────────────

        public static void Export(
            ScanResults results,
            string endian,
            string mode,
            string address,
            string slaveId,
            string function,
            string rangeText)
        {
            // Stops before any dialog when there is nothing to export; the check uses TotalCount,
            // while the table itself is filled from AllRegisters.
            if (results == null || results.TotalCount == 0)
            {
                MessageBox.Show(
                    "Нет данных для экспорта!\nСначала выполните сканирование.",
                    "Экспорт декодера",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            // Uses hyphens and an underscore instead of colons and spaces because colons are not
            // allowed in Windows file names.
            string ts = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string defaultFile = $"ДекодерРегистров_{ts}.xlsx";

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "Excel файлы (*.xlsx)|*.xlsx";
                dlg.FileName = defaultFile;
                dlg.Title = "Сохранить отчёт декодера";

                // If the user cancels the dialog, no workbook is built and no file is written.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // A single try block covers both saving and opening. If the save succeeds but
                // opening fails, for example because no application is registered for .xlsx, the
                // file stays on disk and the user still sees the error box.
                try
                {
                    BuildAndSave(results, dlg.FileName,
                        endian, mode, address, slaveId, function, rangeText);

                    // UseShellExecute lets the shell open the .xlsx with its registered
                    // application; on .NET Core and later the default is false, and starting a
                    // document path would then fail.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dlg.FileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Ошибка экспорта:\n{ex.Message}",
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ─── СБОРКА EXCEL ────────────────────────────────────────────────────────

        private static void BuildAndSave(
            ScanResults results,
            string filePath,
            string endian,
            string mode,
            string address,
            string slaveId,
            string function,
            string rangeText)
        {
            // The workbook is built in memory and only reaches disk at SaveAs; the using block
            // disposes the package whether or not saving succeeds.
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet ws = package.Workbook.Worksheets.Add("Decoder Report");

                // Widths are in Excel character units and match the seven data-table headers,
                // column by column.
                ws.Column(1).Width = 6;   // №
                ws.Column(2).Width = 14;  // Адрес
                ws.Column(3).Width = 12;  // Word
                ws.Column(4).Width = 12;  // Int16
                ws.Column(5).Width = 16;  // Float32
                ws.Column(6).Width = 10;  // HEX
                ws.Column(7).Width = 22;  // Binary

                // Running row cursor: each writer receives it and returns the next free row, so
                // reordering these calls reorders the sheet sections.
                int row = 1;

                // ── Заголовок ────────────────────────────────────────────────────
                row = WriteTitle(ws, row);
                row = WriteConnectionInfo(ws, row, mode, address, slaveId, function, rangeText, endian);
                row = WriteDataTable(ws, row, results, endian);
                row = WriteStatistics(ws, row, results);

                package.SaveAs(new FileInfo(filePath));
            }
        }

        // ─── ЗАГОЛОВОК ───────────────────────────────────────────────────────────

        private static int WriteTitle(ExcelWorksheet ws, int row)
        {
            // Merges columns A through G so the title spans the full table width.
            var r = ws.Cells[row, 1, row, TOTAL_COLS];
            r.Merge = true;
            r.Value = "ДЕКОДЕР РЕГИСТРОВ";
            r.Style.Font.Size = 29;
            r.Style.Font.Bold = true;
            r.Style.Font.Color.SetColor(TitleText);
            r.Style.Fill.PatternType = ExcelFillStyle.Solid;
            r.Style.Fill.BackgroundColor.SetColor(TitleBack);
            r.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            r.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            // Row heights are in points; the large heights keep the 29 pt title and the 17 pt
            // subtitle from being clipped.
            ws.Row(row).Height = 48;
            row++;

            // Строка с датой и временем
            var sub = ws.Cells[row, 1, row, TOTAL_COLS];
            sub.Merge = true;
            sub.Value = $"Дата: {DateTime.Now:dd.MM.yyyy}    Время: {DateTime.Now:HH:mm:ss}";
            sub.Style.Font.Size = 17;
            sub.Style.Font.Color.SetColor(SubtitleText);
            sub.Style.Fill.PatternType = ExcelFillStyle.Solid;
            sub.Style.Fill.BackgroundColor.SetColor(TitleBack);
            sub.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 26;
            row++;

            // Пустая строка-разделитель
            PaintRow(ws, row, TOTAL_COLS, SepColor);
            ws.Row(row).Height = 4;
            row++;

            return row;
        }

        // ─── ИНФОРМАЦИЯ О ПОДКЛЮЧЕНИИ ──────────────────────────────────────────

        private static int WriteConnectionInfo(
            ExcelWorksheet ws,
            int row,
            string mode,
            string address,
            string slaveId,
            string function,
            string rangeText,
            string endian)
        {
            // Заголовок секции
            var header = ws.Cells[row, 1, row, TOTAL_COLS];
            header.Merge = true;
            header.Value = "ПАРАМЕТРЫ ПОДКЛЮЧЕНИЯ";
            header.Style.Font.Size = 16;
            header.Style.Font.Bold = true;
            header.Style.Font.Color.SetColor(TitleText);
            header.Style.Fill.PatternType = ExcelFillStyle.Solid;
            header.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(80, 150, 100));
            header.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 22;
            row++;

            // Each call uses exactly one row, so this section takes the header row plus six info
            // rows plus one separator.
            row = WriteInfoRow(ws, row, "Режим:", mode);
            row = WriteInfoRow(ws, row, "Адрес:", address);
            row = WriteInfoRow(ws, row, "Slave ID:", slaveId);
            row = WriteInfoRow(ws, row, "Функция:", function);
            row = WriteInfoRow(ws, row, "Диапазон:", rangeText);
            row = WriteInfoRow(ws, row, "Endian:", endian);

            PaintRow(ws, row, TOTAL_COLS, SepColor);
            ws.Row(row).Height = 4;
            row++;

            return row;
        }

        /// <summary>
        /// The label goes in merged A:B, right-aligned; the value goes in merged C:E; F:G carry
        /// only the row background.
        /// </summary>
        private static int WriteInfoRow(ExcelWorksheet ws, int row, string label, string value)
        {
            // The whole row is painted first so the background covers all seven columns, including
            // the unmerged F:G.
            PaintRow(ws, row, TOTAL_COLS, InfoBack);

            var lbl = ws.Cells[row, 1, row, 2];
            lbl.Merge = true;
            lbl.Value = label;
            lbl.Style.Font.Size = 14;
            lbl.Style.Font.Bold = true;
            lbl.Style.Font.Name = "Consolas";
            lbl.Style.Font.Color.SetColor(InfoLabelText);
            lbl.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            var val = ws.Cells[row, 3, row, 5];
            val.Merge = true;
            val.Value = value;
            val.Style.Font.Size = 14;
            val.Style.Font.Name = "Consolas";
            val.Style.Font.Color.SetColor(InfoValueText);

            ws.Row(row).Height = 20;
            row++;
            return row;
        }

        // ─── ТАБЛИЦА ДАННЫХ ─────────────────────────────────────────────────────

        private static int WriteDataTable(
            ExcelWorksheet ws,
            int row,
            ScanResults results,
            string endian)
        {
            // Заголовок таблицы
            string[] headers = { "№", "Регистр", "Word", "Int16", "Float32", "HEX", "Binary (16-bit)" };
            // Header cells are styled one by one rather than merged, because each one labels its
            // own column.
            for (int c = 0; c < headers.Length; c++)
            {
                var h = ws.Cells[row, c + 1];
                h.Value = headers[c];
                h.Style.Font.Size = 14;
                h.Style.Font.Bold = true;
                h.Style.Font.Name = "Consolas";
                h.Style.Font.Color.SetColor(HeaderText);
                h.Style.Fill.PatternType = ExcelFillStyle.Solid;
                h.Style.Fill.BackgroundColor.SetColor(HeaderBack);
                h.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                h.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                h.Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                h.Style.Border.Bottom.Color.SetColor(BorderColor);
            }
            ws.Row(row).Height = 28;
            row++;

            // Данные
            var allRegisters = new List<RegisterData>(results.AllRegisters);
            // Numbering starts at 1, counts every register including error rows, and also decides
            // the row striping.
            int number = 1;

            for (int i = 0; i < allRegisters.Count; i++)
            {
                RegisterData reg = allRegisters[i];
                // A register counts as failed if it is flagged or has no value; such rows show XXX
                // under Word and dashes in every other value column.
                bool isError = reg.HasError || !reg.Value.HasValue;
                Color rowBack = (number % 2 == 0) ? RowEvenBack : RowOddBack;

                WriteCell(ws, row, 1, number.ToString(), Color.Black, rowBack, bold: true);

                if (isError)
                {
                    WriteCell(ws, row, 2, $"Reg-{reg.Address}", Color.FromArgb(220, 100, 140), rowBack, bold: true);
                    WriteCell(ws, row, 3, "XXX", ErrorText, rowBack);
                    WriteCell(ws, row, 4, "—", ErrorText, rowBack);
                    WriteCell(ws, row, 5, "—", ErrorText, rowBack);
                    WriteCell(ws, row, 6, "—", ErrorText, rowBack);
                    WriteCell(ws, row, 7, "—", ErrorText, rowBack);
                }
                else
                {
                    ushort wordVal = reg.Value.Value;
                    short int16Val = ModbusCodec.ToInt16(wordVal);

                    // Float32 использует соседний регистр
                    bool hasNext = (i + 1) < allRegisters.Count &&
                                   !allRegisters[i + 1].HasError &&
                                   allRegisters[i + 1].Value.HasValue;

                    string floatStr = "—";

                    if (hasNext)
                    {
                        ushort nextVal = allRegisters[i + 1].Value.Value;

                        // Float32
                        float floatVal = ModbusCodec.ToFloat32(wordVal, nextVal, endian);
                        // NaN and infinity are shown as a dash. Finite values use six significant
                        // digits, so 3.14159265 becomes "3.14159".
                        floatStr = (float.IsNaN(floatVal) || float.IsInfinity(floatVal))
                            ? "—"
                            : floatVal.ToString("G6");
                    }

                    WriteCell(ws, row, 2, $"Reg-{reg.Address}", Color.FromArgb(220, 100, 140), rowBack, bold: true);
                    WriteCell(ws, row, 3, wordVal.ToString(), DataText, rowBack);
                    WriteCell(ws, row, 4, int16Val.ToString(), DataText, rowBack);

                    // The two dash cases can be told apart by colour: silver means there was no
                    // usable neighbour, and the float colour means the combined value was not
                    // finite.
                    if (hasNext)
                    {
                        WriteCell(ws, row, 5, floatStr, FloatText, rowBack);
                    }
                    else
                    {
                        WriteCell(ws, row, 5, "—", Color.Silver, rowBack);
                    }

                    WriteCell(ws, row, 6, ModbusCodec.ToHexString(wordVal), HexText, rowBack);

                    // Convert.ToString in base 2 drops leading zeros, so padding restores the full
                    // 16 bits: 5 gives "101", which becomes "0000000000000101".
                    string binStr = Convert.ToString(wordVal, 2).PadLeft(16, '0');
                    WriteCell(ws, row, 7, binStr, BinaryText, rowBack);
                }

                // Нижняя линия
                for (int c = 1; c <= TOTAL_COLS; c++)
                {
                    ws.Cells[row, c].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                    ws.Cells[row, c].Style.Border.Bottom.Color.SetColor(BorderColor);
                }

                ws.Row(row).Height = 22;
                number++;
                row++;
            }

            // Рамка вокруг таблицы
            int tableStart = row - (number - 1);
            if (number > 1)
            {
                ws.Cells[tableStart, 1, row - 1, TOTAL_COLS].Style.Border.BorderAround(
                    ExcelBorderStyle.Medium, BorderColor);
            }

            // Пустая строка-разделитель
            PaintRow(ws, row, TOTAL_COLS, SepColor);
            ws.Row(row).Height = 4;
            row++;

            return row;
        }

        // ─── СТАТИСТИКА ────────────────────────────────────────────────────────

        private static int WriteStatistics(ExcelWorksheet ws, int row, ScanResults results)
        {
            // The counts come straight from ScanResults rather than from the rows written to the
            // table.
            int total = results.TotalCount;
            int success = results.SuccessCount;
            int errors = results.ErrorCount;

            // Заголовок секции
            var header = ws.Cells[row, 1, row, TOTAL_COLS];
            header.Merge = true;
            header.Value = "СТАТИСТИКА";
            header.Style.Font.Size = 16;
            header.Style.Font.Bold = true;
            header.Style.Font.Color.SetColor(TitleText);
            header.Style.Fill.PatternType = ExcelFillStyle.Solid;
            header.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(80, 150, 100));
            header.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 22;
            row++;

            row = WriteStatRow(ws, row, "Всего регистров:", total.ToString(), StatTotalColor);
            row = WriteStatRow(ws, row, "Успешно (OK):", success.ToString(), StatOkColor);
            row = WriteStatRow(ws, row, "Ошибки (XXX):", errors.ToString(), StatErrColor);

            // The total > 0 guard avoids division by zero. For example, 45 successes out of 50
            // give 90.0% (OK colour), 30 out of 50 give 60.0% (total colour), and 20 out of 50
            // give 40.0% (error colour).
            double percent = total > 0 ? (success / (double)total) * 100.0 : 0.0;
            Color pctColor = percent >= 90 ? StatOkColor : (percent >= 50 ? StatTotalColor : StatErrColor);
            // The "0.0" format always shows one decimal, so a 100% success rate prints as
            // "100.0%".
            row = WriteStatRow(ws, row, "Успех:", $"{percent:0.0}%", pctColor);

            PaintRow(ws, row, TOTAL_COLS, SepColor);
            ws.Row(row).Height = 4;
            row++;

            // Подпись
            var sig = ws.Cells[row, 1, row, TOTAL_COLS];
            sig.Merge = true;
            sig.Value = $"RegisTrace v2  •  {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
            sig.Style.Font.Size = 13;
            sig.Style.Font.Italic = true;
            sig.Style.Font.Color.SetColor(InfoLabelText);
            sig.Style.Fill.PatternType = ExcelFillStyle.Solid;
            sig.Style.Fill.BackgroundColor.SetColor(InfoBack);
            sig.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Row(row).Height = 18;
            row++;

            return row;
        }

        /// <summary>
        /// Unlike WriteInfoRow, the value sits in the single cell C without merging, in a larger
        /// bold font whose colour the caller chooses.
        /// </summary>
        private static int WriteStatRow(ExcelWorksheet ws, int row, string label, string value, Color valueColor)
        {
            PaintRow(ws, row, TOTAL_COLS, InfoBack);

            var lbl = ws.Cells[row, 1, row, 2];
            lbl.Merge = true;
            lbl.Value = label;
            lbl.Style.Font.Size = 16;
            lbl.Style.Font.Name = "Consolas";
            lbl.Style.Font.Color.SetColor(InfoLabelText);
            lbl.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            var val = ws.Cells[row, 3];
            val.Value = value;
            val.Style.Font.Size = 17;
            val.Style.Font.Bold = true;
            val.Style.Font.Name = "Consolas";
            val.Style.Font.Color.SetColor(valueColor);

            ws.Row(row).Height = 24;
            row++;
            return row;
        }

        // ─── ВСПОМОГАТЕЛЬНЫЕ ────────────────────────────────────────────────────

        private static void WriteCell(
            ExcelWorksheet ws,
            int row, int col,
            string text,
            Color textColor,
            Color backColor,
            bool bold = false)
        {
            var cell = ws.Cells[row, col];
            cell.Value = text;
            cell.Style.Font.Size = 14;
            cell.Style.Font.Bold = bold;
            cell.Style.Font.Name = "Consolas";
            cell.Style.Font.Color.SetColor(textColor);
            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(backColor);
            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Sets only a solid fill on columns 1 through maxCol and leaves values and merges alone.
        /// It draws the separator rows and lays down the background before the merged label and
        /// value ranges are written.
        /// </summary>
        private static void PaintRow(ExcelWorksheet ws, int row, int maxCol, Color color)
        {
            for (int c = 1; c <= maxCol; c++)
            {
                ws.Cells[row, c].Style.Fill.PatternType = ExcelFillStyle.Solid;
                ws.Cells[row, c].Style.Fill.BackgroundColor.SetColor(color);
            }
        }
    }
}
