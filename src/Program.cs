/*
 * Checks the license at startup and picks the window to run: after the status is logged, Licensed
 * or Expiring opens Form1 directly and any other status goes through LicenseForm first.
 */
using System;
using System.Windows.Forms;
using RegisTrace_v2.License;

namespace RegisTrace_v2 {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var status = LicenseManager.GetStatus();
            LicenseLogger.LogLaunch(
                LicenseManager.MachineId, status,
                LicenseManager.CurrentLicenseType,
                LicenseManager.ExpiryDate);

            if (status == LicenseStatus.Licensed ||
                status == LicenseStatus.Expiring) {
                Application.Run(new Form1());
            } else {
                using (var lf = new LicenseForm()) {
                    var dr = lf.ShowDialog();
                    // Form1 opens only if the dialog returned OK with demo mode chosen; any other
                    // outcome exits.
                    if (dr == DialogResult.OK && lf.ContinueDemo)
                        Application.Run(new Form1());
                    else
                        Application.Exit();
                }
            }
        }
    }
}
