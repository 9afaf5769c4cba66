using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RegisTrace_v2;
using RegisTrace_v2.Monitor;
using RegisTrace_v2.Settings;
using RegisTrace_v2.UI;
using Xunit;

namespace Tests
{
    /// <summary>The jobs of the main window, driven through its own controls against the device stand-ins.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Calls the protected OnKeyDown with Enter, so the control's KeyDown handlers run as if
        /// the key had been pressed.
        /// </summary>
        private static void PressEnter(Control control) =>
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new KeyEventArgs(Keys.Enter) });

        /// <summary>
        /// Returns null when the cell holds no value, so a comparison with a string fails instead
        /// of throwing.
        /// </summary>
        private static string Cell(DataGridView grid, int row, int column) => grid.Rows[row].Cells[column].Value?.ToString();

        [Fact]
        public void ScanShowsRowsProgressAndSummaryAndHandsTheResultsToTheDecoder()
        {
            using (var form = Ui.OpenMainWindow())
            {
                int rowsWhenProgress = -1;
                // Records the grid's row count at the moment progress first shows 1/10.
                form.lblProgress.TextChanged += (s, e) => { if (form.lblProgress.Text == "1/10 (10.0%)") rowsWhenProgress = form.dgvScan.Rows.Count; };
                Ui.ConnectAndScan(form, 3, 0, 10);

                // One row when progress reads 1/10 shows that rows are added as each register
                // arrives, not all at once at the end.
                Assert.Equal(1, rowsWhenProgress);
                Assert.Equal("Успешно: 10/10 (100.0%), Ошибок: 0", form.lblStatus.Text);
                Assert.Equal(Device.Holding.Select(v => v.ToString()), form.dgvScan.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[2].Value));
                Assert.Equal(100, form.progressScan.Value);
                Assert.Equal("10/10 (100.0%)", form.lblProgress.Text);
                // Ten decoder rows show that the finished scan was handed to the decoder tab.
                Assert.Equal(10, form.dgvDecoder.Rows.Count);

                form.dgvScan.Rows[2].Selected = true;
                // Selecting a scan row puts that register's address, value and status in the
                // status line.
                Assert.Equal("Reg[2] = 1234 (OK)", form.lblStatus.Text);
            }
        }

        [Fact]
        public void DecoderDecodesTheChosenRowInEachByteOrderAndFindsAnAddress()
        {
            using (var form = Ui.OpenMainWindow())
            {
                // Eleven registers are read so that address 10, past the device, is a failed row.
                Ui.ConnectAndScan(form, 3, 0, 11);
                form.tabMain.SelectedIndex = 1;

                // Row 0 holds 0x3F80 and row 1 holds 0: ABCD gives the float 1.
                Assert.Equal(new[] { "0x3F80", "16256", "16256", "1065353216", "1065353216", "1" },
                    new[] { form.lblHex, form.lblU16, form.lblI16, form.lblU32, form.lblI32, form.lblF32 }.Select(l => l.Text));
                // 0x3F80 is 0011 1111 1000 0000 in binary, so bits 7 through 13 are the lit ones.
                Assert.Equal(new[] { 7, 8, 9, 10, 11, 12, 13 },
                    Enumerable.Range(0, 16).Where(i => form.bitLabels[i].BackColor == Color.LimeGreen));
                // Bit 0 is drawn to the right of bit 15, so the row reads most significant bit
                // first.
                Assert.True(form.bitLabels[0].Left > form.bitLabels[15].Left);

                form.cmbEndian.SelectedItem = "CDAB";
                // CDAB takes the next row as the high word: 0 over 0x3F80 gives 0x00003F80, which
                // is 16256.
                Assert.Equal("16256", form.lblU32.Text);

                form.txtAddress.Text = "4";
                PressEnter(form.txtAddress);
                // Address 4 holds 0x1234 and its partner at address 5 holds 0x5678.
                Assert.Equal("0x1234", form.lblHex.Text);
                Assert.Equal("1450709556", form.lblU32.Text); // 0x56781234
                form.cmbEndian.SelectedItem = "ABCD";
                Assert.Equal("305419896", form.lblU32.Text);  // 0x12345678

                form.txtAddress.Text = "3";
                PressEnter(form.txtAddress);
                // Address 3 holds 65535, which is -1 as a signed 16-bit value.
                Assert.Equal("-1", form.lblI16.Text);

                // The last register has no readable partner; the one past the device failed.
                form.txtAddress.Text = "9";
                PressEnter(form.txtAddress);
                // Address 9 is the device's last register; its partner at 10 failed, so the 32-bit
                // float has nothing to combine.
                Assert.Equal("—", form.lblF32.Text);
                form.txtAddress.Text = "10";
                PressEnter(form.txtAddress);
                Assert.Equal("ERR", form.lblHex.Text);
                // A failed row shows ERR and greys out every bit label.
                Assert.All(form.bitLabels, l => Assert.Equal(Color.FromArgb(100, 100, 100), l.BackColor));

                // A decoder built without an address box decodes the first row all the same.
                var labels = Enumerable.Range(0, 22).Select(i => new Label()).ToArray();
                // The six value labels come first, in the order hex, U16, I16, U32, I32 and F32,
                // followed by the sixteen bit labels; no address box is passed.
                new DecoderManager(new DataGridView(), new ComboBox(), null, labels[0], labels[1], labels[2], labels[3], labels[4], labels[5], labels.Skip(6).ToArray())
                    .LoadData(Ui.Field<RegisTrace_v2.Data.ScanResults>(form, "_results"));
                Assert.Equal("0x3F80", labels[0].Text);
            }
        }

        [Fact]
        public void MonitorPollsLogsFramesShowsChangesAndEditsItsRows()
        {
            using (var form = Ui.OpenMainWindow())
            {
                Ui.ConnectAndScan(form, 3, 0, 10);
                form.tabMain.SelectedIndex = 2;
                form.btnMonAdd.PerformClick();
                // Adding from the scan copies all ten scanned rows, and column 4 holds the last
                // value read.
                Assert.Equal(10, form.dgvMonitor.Rows.Count);
                Assert.Equal("30", Cell(form.dgvMonitor, 9, 4));

                form.dgvMonitor.Rows[9].Cells[2].Value = "Давление";
                // Setting the cell does not raise the end-edit handler, so it is called directly
                // to commit the new name as a user edit would.
                typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form.dgvMonitor, new object[] { new DataGridViewCellEventArgs(2, 9) });

                form.btnMonStart.PerformClick();
                string frames() => string.Join("\n", form.lvFrames.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
                // Waiting until a poll has reached address 9 makes sure 30 is recorded as the
                // previous value before the write.
                Ui.WaitUntil(() => frames().Contains("Addr=9"));
                Device.WriteHolding(9, 75);
                try
                {
                    // The change column shows the difference and its percentage of the old value:
                    // 75 minus 30 is +45, and 45 divided by 30 is +150.0%.
                    Ui.WaitUntil(() => Cell(form.dgvMonitor, 9, 5) == "+45 (+150.0%)");
                    Assert.Equal(Color.FromArgb(255, 255, 200), form.dgvMonitor.Rows[9].Cells[0].Style.BackColor);
                    Assert.Equal(Color.FromArgb(0, 140, 0), form.dgvMonitor.Rows[9].Cells[4].Style.ForeColor);
                    // A Modbus TCP request: transaction 1, protocol 0, length 6, unit 1, FC03,
                    // address 0 and quantity 1.
                    Assert.Contains("Запрос: FC03 Slave=1 Addr=0 Qty=1  [00 01 00 00 00 06 01 03 00 00 00 01]", frames());
                    // The reply carries two data bytes, 3F 80, which is 16256.
                    Assert.Contains("Ответ: FC03 Slave=1 Bytes=2 Val=16256  [00 01 00 00 00 05 01 03 02 3F 80]", frames());

                    form.btnMonStop.PerformClick();
                    Ui.WaitUntil(() => !Ui.Field<MonitorManager>(form, "_monitor").IsMonitoring);
                    Device.WriteHolding(9, 30);
                    // After the stop, 1.5 s of waiting plus a pass of the message loop would show
                    // any further poll; the value staying at 75 proves that polling stopped.
                    System.Threading.Thread.Sleep(1500);
                    Application.DoEvents();
                    Assert.Equal("75", Cell(form.dgvMonitor, 9, 4));

                    form.dgvMonitor.CurrentCell = form.dgvMonitor.Rows[9].Cells[0];
                    // A single read updates only the current row: 30 minus 75 is -45, and 45
                    // divided by 75 is 60.0%.
                    form.btnMonRead.PerformClick();
                    Ui.WaitUntil(() => Cell(form.dgvMonitor, 9, 4) == "30");
                    Assert.Equal("-45 (-60.0%)", Cell(form.dgvMonitor, 9, 5));
                    // The read keeps the name that was entered earlier.
                    Assert.Equal("Давление", Cell(form.dgvMonitor, 9, 2));
                }
                finally
                {
                    // Restoring the register in finally keeps the value 30 that other tests
                    // expect, even if an assertion above fails.
                    Device.WriteHolding(9, 30);
                }

                form.dgvMonitor.CurrentCell = form.dgvMonitor.Rows[0].Cells[0];
                form.btnMonDelete.PerformClick();
                Assert.Equal(9, form.dgvMonitor.Rows.Count);
                // With row 0 deleted, the first row is address 1, whose holding value is 0.
                Assert.Equal(new[] { "1", "0" }, new[] { Cell(form.dgvMonitor, 0, 0), Cell(form.dgvMonitor, 0, 4) });

                form.btnMonClear.PerformClick();
                Assert.Equal(0, form.dgvMonitor.Rows.Count);
                // Clearing empties the frame log as well as the rows.
                Assert.Empty(form.lvFrames.Items);

                // Reloading from a grid with no address rows while polling leaves the window responsive.
                form.btnMonAdd.PerformClick();
                form.btnMonStart.PerformClick();
                Ui.WaitUntil(() => form.lvFrames.Items.Count > 2);
                var monitor = Ui.Field<MonitorManager>(form, "_monitor");
                // A four-column grid with no rows loaded while polling runs; the stop that follows
                // must still be able to end monitoring.
                monitor.LoadFromDecoder(new DataGridView { ColumnCount = 4 }, false);
                System.Threading.Thread.Sleep(300);
                Application.DoEvents();
                form.btnMonStop.PerformClick();
                Ui.WaitUntil(() => !monitor.IsMonitoring);
            }
        }

        [Fact]
        public void MonitorReadsOneRowOverRtuWithItsCrc()
        {
            using (var form = Ui.OpenMainWindow())
            {
                // The scan uses TCP; switching the mode and port afterwards makes the monitor's
                // single read go over RTU.
                Ui.ConnectAndScan(form, 1, 0, 3);
                form.cmbMode.SelectedItem = ModbusMode.RTU;
                form.cmbComPort.Text = Device.RtuPort;
                form.tabMain.SelectedIndex = 2;
                form.btnMonAdd.PerformClick();
                // Rows copied from a coil scan are named by their bit.
                Assert.Equal("Bit 0", Cell(form.dgvMonitor, 0, 2));

                form.dgvMonitor.CurrentCell = form.dgvMonitor.Rows[0].Cells[0];
                form.btnMonRead.PerformClick();
                // One read produces exactly two log entries, the request and its reply.
                Ui.WaitUntil(() => form.lvFrames.Items.Count == 2);
                // An RTU request frame: slave 1, FC01, address 0, quantity 1, followed by two CRC
                // bytes.
                Assert.Equal("Запрос: FC01 Slave=1 Addr=0 Qty=1  [01 01 00 00 00 01 FD CA]", form.lvFrames.Items[0].SubItems[2].Text);
                Assert.Equal("Ответ: FC01 Slave=1 Bytes=2 Val=ON  [01 01 02 00 01 78 3C]", form.lvFrames.Items[1].SubItems[2].Text);
                // The coil value of 1 is shown as ON.
                Assert.Equal("ON", Cell(form.dgvMonitor, 0, 4));
            }
        }

        [Fact]
        public void WindowOpensWithTheAnimationAndDrawsItsOwnTabs()
        {
            using (var form = new Form1())
            {
                form.Show();
                // Right after Show, the animation is still running, so the window is smaller and
                // not yet opaque.
                Assert.True(form.Width < 1200 && form.Opacity < 1);
                // A second window opened mid-way ends the first one's animation at its full size.
                using (var second = new Form1())
                {
                    second.Show();
                    // The shared animation timer jumps the first window straight to its final size
                    // and full opacity.
                    Assert.Equal(new Size(1200, 760), form.Size);
                    Assert.Equal(1, form.Opacity);
                    Ui.WaitUntil(() => second.Opacity == 1, 3000);
                    Assert.Equal(new Size(1200, 760), second.Size);
                }

                Assert.Equal(TabDrawMode.OwnerDrawFixed, form.tabMain.DrawMode);
                Assert.Equal(new[] { "Сканер", "Декодер", "Монитор" }, form.tabMain.TabPages.Cast<TabPage>().Select(p => p.Text));
                var onDrawItem = typeof(TabControl).GetMethod("OnDrawItem", BindingFlags.NonPublic | BindingFlags.Instance);
                using (var bitmap = new Bitmap(200, 200))
                using (var g = Graphics.FromImage(bitmap))
                {
                    // Each tab is painted into its own 44×130 rectangle, at x = 0 for tab 0 and x
                    // = 50 for tab 1, on a bitmap, without a real paint pass.
                    foreach (int index in new[] { 0, 1 })
                        onDrawItem.Invoke(form.tabMain, new object[]
                        {
                            new DrawItemEventArgs(g, form.tabMain.Font, new Rectangle(index * 50, 0, 44, 130), index, DrawItemState.None)
                        });
                    // The corner of tab 0 is painted dark green.
                    Assert.Equal(Color.FromArgb(30, 50, 30).ToArgb(), bitmap.GetPixel(2, 2).ToArgb());
                    // The last pixel column of tab 0's rectangle, at mid-height, is lime green.
                    Assert.Equal(Color.LimeGreen.ToArgb(), bitmap.GetPixel(43, 60).ToArgb());
                    // The corner of tab 1 is painted a darker grey than tab 0.
                    Assert.Equal(Color.FromArgb(25, 25, 25).ToArgb(), bitmap.GetPixel(52, 2).ToArgb());
                }
            }
        }
    }
}
