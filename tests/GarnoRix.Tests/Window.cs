using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarnoRix.Tests
{
    /// <summary>
    /// The main window in a folder of its own, used as a person would: files added, settings typed,
    /// boxes checked, Start pressed. Each message box is answered by clicking its button (the
    /// duplicate question with Yes or No as Agree says), and its text is kept in Messages.
    /// </summary>
    sealed class Window : IDisposable
    {
        public readonly VelroVel Form;
        public readonly List<string> Messages = new List<string>();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "garnorix-" + Guid.NewGuid().ToString("N"));
        public bool Agree = true;
        readonly System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer { Interval = 50 };

        public Window()
        {
            GarnoRix.Properties.Settings.Default.Reset();
            Form = new VelroVel();
            Directory.CreateDirectory(Out(""));
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            answering.Tick += (sender, e) => AnswerMessageBoxes();
            answering.Start();
            Form.Show();
        }

        public string Out(string name) => Path.Combine(Folder, "out", name);
        public string Log => Form.textBoxLog.Text;
        public string Text(string name) => Form.resources.GetString(name);
        public VelroVel.PackStatus Status(int index) => Form.totalFileList[index].packagingStatus;
        public VelroVel.PackStatus[] Statuses => Form.totalFileList.Select(f => f.packagingStatus).ToArray();

        /// <summary>A two-second video with sound, made by ffmpeg ("x.avi" gives an AVI).</summary>
        public string Media(string name)
        {
            string path = Path.Combine(Folder, name);
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=15 "
                + "-f lavfi -i sine=duration=2 -shortest \"" + path + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            return path;
        }

        /// <summary>Adds the files, fills in the settings, presses Start and waits for the closing message.</summary>
        public void Start(bool dash = false, bool hls = false, bool adaptive = false, string siteId = "site-1", params string[] files)
        {
            Form.AddFiles(files);
            Form.textBoxDestinationFolder.Text = Out("");
            Form.textBoxSiteID.Text = siteId;
            Form.textBoxPackagerKey.Text = "packager-key";
            Form.textBoxLicenseURL.Text = "http://localhost/license";
            Form.checkBoxDASH.Checked = dash;
            Form.checkBoxHLS.Checked = hls;
            Form.checkBoxAdaptive.Checked = adaptive;
            int before = Messages.Count;
            Form.buttonStart.PerformClick();
            string[] closing = { Text("MsgNotifyFinish"), Text("MsgAlreadyDone"), Text("MsgNotifyASNeeds") };
            string crash = Text("MsgCrash").Split('{')[0];
            Until(() => Form.buttonStart.Enabled && Messages.Skip(before).Any(m => closing.Contains(m) || m.StartsWith(crash)));
        }

        /// <summary>Keeps the window answering until done holds, two minutes at the most.</summary>
        public void Until(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromMinutes(2))
                {
                    throw new TimeoutException("Not finished in time. Messages: " + string.Join(" | ", Messages) + "\nLog: " + Log);
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        void AnswerMessageBoxes()
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
            {
                string message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                string answer = message != Text("MsgDuplicationCheck") ? "OK" : Agree ? "Yes" : "No";
                Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
                if (button != null)
                {
                    Messages.Add(message);
                    button.PerformClick();
                }
            }
        }

        public void Dispose()
        {
            answering.Dispose();
            Form.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
