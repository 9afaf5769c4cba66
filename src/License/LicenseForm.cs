/*
 * Shows the current license state, the computer's ID for copying, and a field for an activation
 * key, then closes with a result the caller reads. The constructor builds the controls first, then
 * UpdateStatus picks what to show from LicenseManager.GetStatus(), then a one-second countdown
 * keeps the trial time current. Once the status turns Expired, the countdown hands control back to
 * UpdateStatus. The form closes with DialogResult.OK and ContinueDemo set to true on three paths:
 * the demo button, a successful activation, and the two-second auto-close when a license is
 * active. The exit button closes with Cancel instead.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace RegisTrace_v2.License
{
    public class LicenseForm : Form
    {
        #region Цвета
        private static readonly Color ColFormBack    = Color.FromArgb(232, 246, 255);
        private static readonly Color ColHeaderBack  = Color.FromArgb( 25,  90, 165);
        private static readonly Color ColHeaderText  = Color.White;
        private static readonly Color ColNavy        = Color.FromArgb( 15,  40,  90);
        private static readonly Color ColGray        = Color.FromArgb( 90, 110, 140);
        private static readonly Color ColFieldBack   = Color.White;
        private static readonly Color ColFieldText   = Color.FromArgb( 15,  40,  90);
        private static readonly Color ColBorder      = Color.FromArgb(160, 200, 230);
        #endregion

        #region Компоненты
        private Panel    pnlHeader;
        private Label    lblTitle, lblSubtitle;
        private Label    lblStatus, lblTimeLeft;
        private TextBox  txtMachineId;
        private Button   btnCopyId;
        private TextBox  txtLicenseKey;
        private Button   btnActivate, btnDemo, btnExit;
        private Timer    timerCountdown;
        #endregion

        /// <summary>
        /// This is set to true on every path that closes with OK: the demo button, a successful
        /// activation and the licensed auto-close. It stays false when the exit button closes the
        /// form.
        /// </summary>
        public bool ContinueDemo { get; private set; } = false;

        /// <summary>
        /// The order matters here. UpdateStatus writes to labels and buttons that only exist after
        /// InitializeUI, and the countdown starts only once the first status has been drawn.
        /// </summary>
        public LicenseForm()
        {
            InitializeUI();
            UpdateStatus();
            StartCountdown();
        }

        #region Построение формы

        private void InitializeUI()
        {
            Text            = "RegisTrace v2 — Лицензия";
            // Size and MinimumSize are equal, and the dialog is fixed with no maximize box.
            // Together these keep the window at one size, which the absolute control positions
            // below depend on.
            Size            = new Size(530, 510);
            MinimumSize     = new Size(530, 510);
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            BackColor       = ColFormBack;
            Font            = new Font("Segoe UI", 10f);

            // ── Header ─────────────────────────────────────────────────────────
            pnlHeader = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 80,
                BackColor = ColHeaderBack
            };
            Controls.Add(pnlHeader);

            lblTitle = new Label
            {
                Text      = "🔐  RegisTrace v2",
                Font      = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = ColHeaderText,
                Location  = new Point(0, 12),
                Size      = new Size(530, 38),
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlHeader.Controls.Add(lblTitle);

            lblSubtitle = new Label
            {
                Text      = "Управление лицензией",
                Font      = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(180, 215, 255),
                Location  = new Point(0, 50),
                Size      = new Size(530, 22),
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlHeader.Controls.Add(lblSubtitle);

            // y is a running vertical offset. It starts just below the 80-pixel header and grows
            // after each row by that row's height plus a small gap.
            int y = 100;
            int margin = 24;
            // W is the common content width. It is the client width minus a 24-pixel margin on
            // each side, so every full-width control lines up between the same edges.
            int W = ClientSize.Width - margin * 2;

            // ── Статус + таймер ────────────────────────────────────────────────
            lblStatus = new Label
            {
                Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
                Location  = new Point(margin, y), Size = new Size(W, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblStatus);
            y += 54;

            lblTimeLeft = new Label
            {
                Font      = new Font("Consolas", 13f, FontStyle.Bold),
                Location  = new Point(margin, y), Size = new Size(W, 26),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTimeLeft);
            y += 34;

            // ── Разделитель ────────────────────────────────────────────────────
            var hr1 = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                BackColor   = ColBorder,
                Location    = new Point(margin, y), Size = new Size(W, 2)
            };
            Controls.Add(hr1); y += 14;

            // ── Machine ID ─────────────────────────────────────────────────────
            var lblIdHint = new Label
            {
                Text      = "ID вашего компьютера — отправьте разработчику:",
                Font      = new Font("Segoe UI", 9f), ForeColor = ColGray,
                Location  = new Point(margin, y), Size = new Size(W, 20)
            };
            Controls.Add(lblIdHint); y += 22;

            // The ID box is W - 84 wide and the copy button is 80 wide at margin + W - 80. This
            // leaves a 4-pixel gap and aligns the button's right edge with the key field below.
            txtMachineId = new TextBox
            {
                Text        = LicenseManager.MachineId,
                ReadOnly    = true,
                Font        = new Font("Consolas", 13f, FontStyle.Bold),
                ForeColor   = ColHeaderBack,
                BackColor   = ColFieldBack,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign   = HorizontalAlignment.Center,
                Location    = new Point(margin, y),
                Size        = new Size(W - 84, 32)
            };
            Controls.Add(txtMachineId);

            btnCopyId = MakeButton("📋 Copy",
                Color.FromArgb(70, 130, 200),
                new Point(margin + W - 80, y),
                new Size(80, 32));

            // Clipboard exceptions are swallowed. The button then shows a confirmation, and a
            // one-shot 1.5-second timer restores the caption, stopping and disposing itself inside
            // its own tick.
            btnCopyId.Click += (s, e) =>
            {
                try { Clipboard.SetText(txtMachineId.Text); } catch { }
                btnCopyId.Text = "✅ OK!";
                var t = new System.Windows.Forms.Timer { Interval = 1500 };
                t.Tick += (_, __) => { btnCopyId.Text = "📋 Copy"; t.Stop(); t.Dispose(); };
                t.Start();
            };
            Controls.Add(btnCopyId);
            y += 44;

            // ── Ключ активации ─────────────────────────────────────────────────
            var lblKeyHint = new Label
            {
                Text      = "Введите ключ активации:",
                Font      = new Font("Segoe UI", 9f), ForeColor = ColGray,
                Location  = new Point(margin, y), Size = new Size(W, 20)
            };
            Controls.Add(lblKeyHint); y += 22;

            // MaxLength 23 fits the 20 key characters plus the three dashes that
            // TxtKey_TextChanged inserts between groups of five.
            txtLicenseKey = new TextBox
            {
                Font        = new Font("Consolas", 13f),
                ForeColor   = ColNavy,
                BackColor   = ColFieldBack,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign   = HorizontalAlignment.Center,
                Location    = new Point(margin, y),
                Size        = new Size(W, 32),
                MaxLength   = 23
            };
            txtLicenseKey.TextChanged += TxtKey_TextChanged;
            Controls.Add(txtLicenseKey);
            y += 48;

            // ── Кнопки ─────────────────────────────────────────────────────────
            const int btnW = 148, btnH = 42, gap = 10;
            int totalW = btnW * 3 + gap * 2;
            // The three buttons are centred as a block. totalW = 148 * 3 + 10 * 2 = 464, and
            // startX is half of whatever client width is left over.
            int startX = (ClientSize.Width - totalW) / 2;

            btnActivate = MakeButton("✅ Активировать",
                Color.FromArgb(30, 130, 65),
                new Point(startX, y), new Size(btnW, btnH));
            btnActivate.Click += BtnActivate_Click;
            Controls.Add(btnActivate);

            btnDemo = MakeButton("⏱ Демо-режим",
                ColHeaderBack,
                new Point(startX + btnW + gap, y), new Size(btnW, btnH));
            btnDemo.Click += (s, e) =>
            {
                ContinueDemo = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(btnDemo);

            btnExit = MakeButton("❌ Выход",
                Color.FromArgb(165, 40, 40),
                new Point(startX + (btnW + gap) * 2, y), new Size(btnW, btnH));
            btnExit.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(btnExit);

            // With this set, pressing Enter in the key field runs BtnActivate_Click.
            AcceptButton = btnActivate;
        }

        #endregion

        #region Логика статусов

        /// <summary>
        /// The status, license type and expiry are read fresh from LicenseManager on every call.
        /// Licensed and Expiring share one branch, Trial and Expired each have their own, and a
        /// status outside these cases changes nothing on the form.
        /// </summary>
        private void UpdateStatus()
        {
            var status  = LicenseManager.GetStatus();
            var type    = LicenseManager.CurrentLicenseType;
            var expiry  = LicenseManager.ExpiryDate;

            switch (status)
            {
                case LicenseStatus.Licensed:
                case LicenseStatus.Expiring:
                    if (type == LicenseType.Permanent)
                    {
                        lblStatus.Text      = "✅ Постоянная лицензия активна";
                        lblStatus.ForeColor = Color.FromArgb(20, 130, 60);
                        lblTimeLeft.Text    = "PERMANENT";
                        lblTimeLeft.ForeColor = Color.FromArgb(20, 130, 60);
                    }
                    else
                    {
                        // Only whole dates are compared, and a missing expiry counts as 0. The +1
                        // in the Expiring text counts today as well: an expiry of today gives
                        // daysLeft 0 and shows "1", and tomorrow shows "2".
                        double daysLeft = expiry.HasValue
                            ? (expiry.Value.Date - DateTime.Today).TotalDays : 0;
                        if (status == LicenseStatus.Expiring)
                        {
                            lblStatus.Text = $"⚠️ Лицензия истекает через {(int)daysLeft + 1} дн.";
                            lblStatus.ForeColor   = Color.FromArgb(200, 100, 0);
                            lblTimeLeft.ForeColor = Color.FromArgb(200, 100, 0);
                        }
                        else
                        {
                            lblStatus.Text        = "✅ Месячная лицензия активна";
                            lblStatus.ForeColor   = Color.FromArgb(20, 130, 60);
                            lblTimeLeft.ForeColor = Color.FromArgb(20, 100, 180);
                        }
                        lblTimeLeft.Text = expiry.HasValue
                            ? $"Действует до: {expiry.Value:dd.MM.yyyy}" : "";
                    }

                    // Скрываем кнопки — авто-запуск
                    btnDemo.Visible     = false;
                    txtLicenseKey.Visible = false;
                    btnActivate.Visible = false;

                    // With a valid license, the key input and demo button are hidden and this
                    // timer closes the form with OK after two seconds. The exit button stays
                    // visible, so the user can still cancel within that window.
                    var t = new System.Windows.Forms.Timer { Interval = 2000 };
                    t.Tick += (s, e) => { t.Stop(); ContinueDemo = true; DialogResult = DialogResult.OK; Close(); };
                    t.Start();
                    break;

                case LicenseStatus.Trial:
                    lblStatus.Text      = "⏱ Демо-режим";
                    lblStatus.ForeColor = Color.FromArgb(180, 110, 0);
                    // The demo button is enabled again here, since the Expired case may have
                    // disabled it.
                    btnDemo.Enabled     = true;
                    UpdateTimeLeft();
                    break;

                case LicenseStatus.Expired:
                    lblStatus.Text      = "⛔ Демо истекло — введите ключ активации";
                    lblStatus.ForeColor = Color.FromArgb(180, 30, 30);
                    lblTimeLeft.Text    = "00:00";
                    lblTimeLeft.ForeColor = Color.FromArgb(180, 30, 30);
                    // Once the demo has expired, the demo button is disabled and greyed out,
                    // leaving only activation or exit.
                    btnDemo.Enabled     = false;
                    btnDemo.BackColor   = Color.FromArgb(160, 185, 205);
                    break;
            }
        }

        /// <summary>
        /// Only the Minutes and Seconds parts of the remaining time are shown. For example, 4 min
        /// 30 s reads "04:30" and gets the darker warning colour because TotalMinutes is 4.5, which
        /// is under 5.
        /// </summary>
        private void UpdateTimeLeft()
        {
            var remaining = LicenseManager.TrialTimeRemaining;
            if (remaining > TimeSpan.Zero)
            {
                lblTimeLeft.Text = $"Осталось: {remaining.Minutes:D2}:{remaining.Seconds:D2}";
                lblTimeLeft.ForeColor = remaining.TotalMinutes < 5
                    ? Color.FromArgb(200, 60, 0)
                    : Color.FromArgb(180, 110, 0);
            }
            else
            {
                // A remaining time of zero or less disables the demo button here, but the status
                // label is left as it is. The full Expired view only appears when the countdown
                // tick sees GetStatus report Expired.
                lblTimeLeft.Text      = "00:00";
                lblTimeLeft.ForeColor = Color.FromArgb(180, 30, 30);
                btnDemo.Enabled       = false;
            }
        }

        /// <summary>
        /// The timer is stopped before UpdateStatus runs on Expired, so the Expired view is drawn
        /// once rather than every second. Every other tick only refreshes the remaining time.
        /// </summary>
        private void StartCountdown()
        {
            timerCountdown = new System.Windows.Forms.Timer { Interval = 1000 };
            timerCountdown.Tick += (s, e) =>
            {
                if (LicenseManager.GetStatus() == LicenseStatus.Expired)
                {
                    timerCountdown.Stop();
                    UpdateStatus();
                }
                else UpdateTimeLeft();
            };
            timerCountdown.Start();
        }

        #endregion

        #region Активация

        /// <summary>
        /// The key is trimmed first, and an empty key triggers a warning without calling
        /// LicenseManager at all.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e)
        {
            string key = txtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("Введите ключ активации!", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLicenseKey.Focus();
                return;
            }

            // On success, the message depends on the new license type. For a monthly license, the
            // ?. makes the date part empty when no expiry is set.
            if (LicenseManager.Activate(key))
            {
                string msg = LicenseManager.CurrentLicenseType == LicenseType.Permanent
                    ? "✅ Постоянная лицензия активирована!\nСпасибо!"
                    : "✅ Месячная лицензия активирована!\nДействует до: "
                      + LicenseManager.ExpiryDate?.ToString("dd.MM.yyyy");
                MessageBox.Show(msg, "Активация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // This closes the form the same way as the licensed auto-close, so the caller sees
                // OK with ContinueDemo set.
                ContinueDemo = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(
                    "❌ Неверный ключ активации!\n\n" +
                    "Убедитесь что ключ выдан для этого компьютера.\n" +
                    "Скопируйте Machine ID и отправьте разработчику.",
                    "Ошибка активации", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Selecting all of the rejected key means the next thing typed replaces it
                // entirely.
                txtLicenseKey.SelectAll();
                txtLicenseKey.Focus();
            }
        }

        /// <summary>Авто-форматирование ключа XXXXX-XXXXX-XXXXX-XXXXX</summary>
        private void TxtKey_TextChanged(object sender, EventArgs e)
        {
            // The method strips dashes, uppercases the text, keeps at most 20 characters, and puts
            // a dash before every fifth character. For example, "abcde12" becomes "ABCDE-12".
            int  cursor   = txtLicenseKey.SelectionStart;
            string raw    = txtLicenseKey.Text.Replace("-", "").ToUpperInvariant();
            if (raw.Length > 20) raw = raw.Substring(0, 20);
            var  sb       = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(raw[i]);
            }
            // The handler detaches itself while setting Text, because that assignment raises
            // TextChanged again and would otherwise re-enter this method.
            txtLicenseKey.TextChanged -= TxtKey_TextChanged;
            txtLicenseKey.Text = sb.ToString();
            // The caret moves one past its old place, capped at the text length, to step over a
            // newly inserted dash. Typing a sixth character at the end gives "ABCDE1" with the
            // caret at 6, which becomes "ABCDE-1" with the caret at 7.
            txtLicenseKey.SelectionStart = Math.Min(txtLicenseKey.Text.Length, cursor + 1);
            txtLicenseKey.TextChanged += TxtKey_TextChanged;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a flat, borderless button with bold white text and a hand cursor. The caller
        /// attaches the Click handler and adds the button to Controls.
        /// </summary>
        private Button MakeButton(string text, Color back, Point loc, Size size)
        {
            var btn = new Button
            {
                Text      = text,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = back,
                FlatStyle = FlatStyle.Flat,
                Location  = loc,
                Size      = size,
                Cursor    = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        #endregion

        /// <summary>
        /// The countdown is stopped and disposed before closing completes, so no further tick calls
        /// UpdateStatus or UpdateTimeLeft on the closing form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            timerCountdown?.Stop();
            timerCountdown?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
