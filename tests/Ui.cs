/*
 * Test harness for the job tests: DeviceFixture joins two pseudo-terminals with socat and serves
 * the mainboard stand-in on the far end inside the test host; Ui opens a MainForm on the near end
 * and drives it through its own controls, pumping the message loop while it waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeviceStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvoNex.Tests
{
    /// <summary>
    /// Created once for the "device" collection; the serving thread it starts answers every test's
    /// requests.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        /// <summary>
        /// The port name the form opens; JobTests expects the form's refresh to list it.
        /// </summary>
        public const string Port = "/dev/ttyUSB9";
        private const string DevEnd = "/tmp/welvonex-test-device";
        /// <summary>
        /// Address 1 is the slave number in the tests' expected frames, such as "TX 01 04 ...".
        /// </summary>
        public readonly ModbusSlave Slave = new ModbusSlave(1);
        private readonly Process cable;
        private readonly SerialPort devPort;

        public DeviceFixture()
        {
            // 先删掉上次异常退出留下的链接
            File.Delete(Port); File.Delete(DevEnd);
            // socat joins two raw pseudo-terminals with echo off and links them to these two
            // paths.
            cable = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + DevEnd) { UseShellExecute = false });
            // Polls up to 50 × 100 ms for both links to appear; if they never do, Open below
            // fails.
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(DevEnd)); i++) Thread.Sleep(100);
            devPort = new SerialPort(DevEnd, 9600, Parity.None, 8, StopBits.One);
            try { devPort.Open(); }
            catch { StopCable(); throw; }
            // A background thread does not keep the test process alive if Stop is never reached.
            new Thread(() => Slave.Serve(devPort)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Slave.Stop();
            // Serve checks the stop flag between 20 ms reads, so this gives the loop time to leave
            // before the port closes.
            Thread.Sleep(100);
            devPort.Close();
            StopCable();
        }

        // SIGTERM lets socat remove its links
        private void StopCable()
        { Process.Start("kill", cable.Id.ToString()).WaitForExit(); cable.WaitForExit(2000); }
    }

    /// <summary>
    /// Ties the collection name used by JobTests to DeviceFixture, giving all of its tests one
    /// shared fixture.
    /// </summary>
    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture> { }

    /// <summary>
    /// One connected main window, reached through its private fields.
    /// </summary>
    internal class Ui : IDisposable
    {
        public readonly MainForm Main = new MainForm();

        /// <summary>
        /// Every 2 s closes any stray window; the ticks run only while messages are pumped.
        /// </summary>
        private readonly System.Windows.Forms.Timer guard = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Static because the static Modal sets it while an expected dialog is open, so the guard
        /// leaves that dialog alone.
        /// </summary>
        private static bool inModal;
        /// <summary>
        /// Title of the last stray window, turned into a failure in Dispose.
        /// </summary>
        private string unexpected;

        public Ui()
        {
            // 意外弹出的消息框会卡住测试：关掉它并记下，让测试失败
            guard.Tick += (s, e) =>
            {
                // Taken as an array first, because closing a form changes OpenForms during the
                // loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Main && f.Visible && !inModal).ToArray())
                { unexpected = f.Text; f.Close(); }
            };
            guard.Start();
            Main.Show();
            Combo("cmbPort").SelectedItem = DeviceFixture.Port;
            Click(Field<Button>("btnConnect"));
            Wait(() => Field<Label>("statusLbl").Text == "● 已连接");
        }

        public void Dispose()
        {
            // Clicks only while connected, since clicking a disconnected form's button would
            // reconnect.
            if (Field<Button>("btnConnect").Text == "断开连接") Click(Field<Button>("btnConnect"));
            Main.Close();
            guard.Dispose();
            Application.DoEvents();
            Assert.True(unexpected == null, "unexpected window: " + unexpected);
        }

        public T Field<T>(string name)
        { return Private<T>(Main, name); }
        public ComboBox Combo(string name) { return Field<ComboBox>(name); }
        public TextBox Text(string name) { return Field<TextBox>(name); }
        public string Log { get { return Field<RichTextBox>("logBox").Text; } }

        /// <summary>
        /// DoEvents runs the UI updates the click queued before the caller checks them.
        /// </summary>
        public static void Click(Button b) { b.PerformClick(); Application.DoEvents(); }

        /// <summary>
        /// Depth-first search by control text; gives the first match, or null when none has that
        /// text.
        /// </summary>
        public static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Text == text) return c;
                Control inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        public static void Wait(Func<bool> done, int ms = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Pumps the UI thread every 10 ms so the form's updates can land; after the timeout it
            // checks once more and fails.
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        // 排队一次读取并等待 03 区同时读取完成（它在主读取之后）
        public void Read(string fc, int start, int qty)
        {
            Combo("cmbFc").SelectedItem = fc;
            Text("entAddr").Text = start.ToString();
            Text("entQty").Text = qty.ToString();
            // Counted before the click so that successes from earlier reads cannot end the wait.
            int before = Count("读取成功(03)");
            Click(Field<Button>("btnRead"));
            Wait(() => Count("读取成功(03)") > before);
        }

        public void Write(string fc, int addr, string value)
        {
            Combo("cmbWfc").SelectedItem = fc;
            Text("entWAddr").Text = addr.ToString();
            Text("entWVal").Text = value;
            // A success or a device-refused write ends the wait.
            int before = Count("写入成功") + Count("写入失败");
            Click(Field<Button>("btnWrite"));
            Wait(() => Count("写入成功") + Count("写入失败") > before);
        }

        /// <summary>
        /// Counts log lines containing s, not occurrences; a line with two matches counts once.
        /// </summary>
        public int Count(string s)
        { return Log.Split('\n').Count(l => l.Contains(s)); }

        public string[] Column(string grid, int col)
        {
            DataGridView g = Field<DataGridView>(grid);
            // Cell values are cast to string, so a cell holding any other type throws.
            return g.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[col].Value).ToArray();
        }

        /// <summary>
        /// Runs open (which shows a modal window), hands the first new window to body, closes it,
        /// and returns; a failure inside body is raised afterwards.
        /// </summary>
        public static void Modal(Action open, Action<Form> body)
        {
            // Forms open before the call, so the dialog is the first visible form not in this
            // list.
            Form[] known = Application.OpenForms.Cast<Form>().ToArray();
            Exception error = null;
            bool seen = false;
            // This WinForms timer still ticks while open() is blocked in the dialog's own message
            // loop, which is how the body can run.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !known.Contains(x) && x.Visible);
                if (f == null) return;
                t.Stop();
                seen = true;
                // The error is kept, not thrown, since it would go into the dialog's loop; closing
                // the form ends that loop so open() returns.
                try { body(f); } catch (Exception ex) { error = ex; }
                f.Close();
            };
            t.Start();
            inModal = true;
            // The flag is reset and the timer disposed even when open throws.
            try { open(); } finally { inModal = false; t.Dispose(); }
            Assert.True(seen, "no window opened");
            if (error != null) throw new Exception("in modal window", error);
        }

        public static T Private<T>(object o, string name)
        { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
    }
}
