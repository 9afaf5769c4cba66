using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using RegisTrace_v2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>What stubs/with-devices.sh gives the device stand-ins.</summary>
    static class Device
    {
        public const string Ip = "127.0.0.1";
        public const int Port = 5020;
        public const string RtuPort = "/tmp/modbus-rtu0";
        public static readonly ushort[] Coils = { 1, 0, 1, 1, 0, 0, 0, 1, 0, 1 };
        public static readonly ushort[] Inputs = { 0, 1, 1, 0, 1, 0, 0, 0, 1, 1 };
        public static readonly ushort[] Holding = { 16256, 0, 1234, 65535, 4660, 22136, 0, 10, 20, 30 };
        public static readonly ushort[] InputRegisters = { 11, 22, 33, 44, 55, 66, 77, 88, 99, 100 };

        /// <summary>Writes one holding register with FC06, as another master on the bus would.</summary>
        public static void WriteHolding(ushort address, ushort value)
        {
            using (var client = new TcpClient(Ip, Port))
            {
                byte[] frame = { 0, 1, 0, 0, 0, 6, 1, 6, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
                var stream = client.GetStream();
                stream.Write(frame, 0, frame.Length);
                stream.Read(new byte[12], 0, 12);
            }
        }
    }

    /// <summary>
    /// As under Application.Run, awaits in the window's handlers come back to the window's thread.
    /// (Mono's WindowsFormsSynchronizationContext posts to the first thread that made one, and xunit
    /// runs tests on several threads.)
    /// </summary>
    class WindowContext : System.Threading.SynchronizationContext
    {
        private readonly Control _window;

        public WindowContext(Control window)
        {
            _window = window;
        }

        public override void Post(System.Threading.SendOrPostCallback d, object state) => _window.BeginInvoke(d, state);
    }

    static class Ui
    {
        /// <summary>Runs the message loop until the condition holds.</summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>Runs the action and closes each message box it opens; returns their texts.</summary>
        public static List<string> MessagesOf(Action action)
        {
            var texts = new List<string>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    texts.Add(box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text);
                    box.Close();
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return texts;
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>The main window, shown, with the TCP stand-in typed into its connection fields.</summary>
        public static Form1 OpenMainWindow()
        {
            var form = new Form1();
            form.Show();
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowContext(form));
            // The opening animation keeps one shared timer: it must end before another window opens.
            WaitUntil(() => form.Opacity == 1);
            form.txtIp.Text = Device.Ip;
            form.numPort.Value = Device.Port;
            return form;
        }

        public static void ConnectAndScan(Form1 form, int function, int start, int count)
        {
            form.btnConnect.PerformClick();
            form.cmbFunction.SelectedIndex = function - 1;
            form.numStart.Value = start;
            form.numCount.Value = count;
            form.btnScan.PerformClick();
            WaitUntil(() => form.lblStatus.Text.StartsWith("Успешно"));
        }
    }
}
