/*
 * Holds the files to package and the settings typed into the window, and hands both to a QuaneRex
 * packager that runs on background threads. buttonStart_Click saves the settings, disables the
 * buttons and starts one to three passes, each later pass given the previous thread. The packager
 * reads totalFileList and reports back through the public methods below. Each of those methods
 * that touches a control goes through OnMainThread, so the control changes happen on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GarnoRix.Properties;

namespace GarnoRix
{
    /// <summary>
    /// The main window: the list of files to package, the packaging settings and the log. The
    /// packaging itself runs in QuaneRex on worker threads, which call back into this form.
    /// </summary>
    public partial class VelroVel : Form
    {
        /// <summary>
        /// Each Failed_ value names the passes that failed. The tests show that a file failing NCG
        /// and then DASH ends as Failed_NCG_DASH. Plain Failed covers both an NCG-only failure and
        /// a failure of all three passes.
        /// </summary>
        public enum PackStatus { Ready, Waiting, Start, Succeed, Failed, Failed_NCG, Failed_DASH, Failed_HLS, Failed_NCG_DASH, Failed_NCG_HLS, Failed_DASH_HLS }

        public enum DRMType { NCG, DASH, HLS }

        public class FileListForPackaging
        {
            public string fileName;
            public string fullPath;
            public PackStatus packagingStatus;
            /// <summary>
            /// packagingStatus is what the list shows and what the tests read. packResult is the
            /// earlier outcome that UpdateFailedStatus combines with a new failure.
            /// </summary>
            public PackStatus packResult;
        }

        /// <summary>
        /// Message texts are looked up by name, such as MsgDuplicationCheck. ShowMessageBox
        /// compares against that exact text to choose its buttons.
        /// </summary>
        public ComponentResourceManager resources = new ComponentResourceManager(typeof(VelroVel));
        public List<FileListForPackaging> totalFileList = new List<FileListForPackaging>();
        // The media tools lie beside GarnoRix.exe; the scripts' paths are quoted for an argument string.
        public string _fragmentFile, _mpegDashFile, _hlsFile;

        public VelroVel()
        {
            InitializeComponent();
            // The tools are found beside the assembly rather than in the current directory, which
            // the tests set elsewhere.
            string toolFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _fragmentFile = Path.Combine(toolFolder, "mp4fragment.exe");
            _mpegDashFile = "\"" + Path.Combine(toolFolder, "mp4-dash.py") + "\"";
            _hlsFile = "\"" + Path.Combine(toolFolder, "mp4-hls.py") + "\"";

            // Values loaded here go back into Settings only in buttonStart_Click. The first test
            // checks that a new window shows them again.
            textBoxDestinationFolder.Text = Settings.Default.DestinationFolder;
            textBoxSiteID.Text = Settings.Default.SiteID;
            textBoxPackagerKey.Text = Settings.Default.PackagerKey;
            textBoxPackagerURL.Text = Settings.Default.PackagerURL;
            textBoxLicenseURL.Text = Settings.Default.LicenseURL;
            checkBoxDASH.Checked = Settings.Default.IsCheckedDASH;
            checkBoxHLS.Checked = Settings.Default.IsCheckedHLS;
        }

        public void AddFiles(string[] paths)
        {
            // Paths are not checked for duplicates. Each new entry starts as Ready, the enum's
            // first value.
            foreach (string path in paths)
            {
                totalFileList.Add(new FileListForPackaging { fileName = Path.GetFileName(path), fullPath = path });
            }
            RefreshFileListView();
        }

        void buttonAdd_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                AddFiles(openFileDialog.FileNames);
            }
        }

        void buttonRemove_Click(object sender, EventArgs e)
        {
            // Works through the selection from the end, so with rows 1 and 3 selected, row 3 is
            // removed before removing row 1 shifts it. This relies on row i matching
            // totalFileList[i].
            for (int i = listViewFiles.SelectedIndices.Count - 1; i >= 0; i--)
            {
                totalFileList.RemoveAt(listViewFiles.SelectedIndices[i]);
            }
            RefreshFileListView();
        }

        /// <summary>
        /// Saves the settings and starts the passes: NCG always, then DASH and HLS when checked,
        /// each thread handed the one before it to wait for.
        /// </summary>
        void buttonStart_Click(object sender, EventArgs e)
        {
            Settings.Default.DestinationFolder = textBoxDestinationFolder.Text;
            Settings.Default.SiteID = textBoxSiteID.Text;
            Settings.Default.PackagerKey = textBoxPackagerKey.Text;
            Settings.Default.PackagerURL = textBoxPackagerURL.Text;
            Settings.Default.LicenseURL = textBoxLicenseURL.Text;
            Settings.Default.IsCheckedDASH = checkBoxDASH.Checked;
            Settings.Default.IsCheckedHLS = checkBoxHLS.Checked;
            Settings.Default.Save();

            // This prevents editing the list or starting a second run until OnEndPackaging
            // re-enables the buttons. SetProgressStop clears the wait cursor separately.
            buttonStart.Enabled = buttonAdd.Enabled = buttonRemove.Enabled = false;
            UseWaitCursor = true;

            QuaneRex packager = new QuaneRex();
            packager._mainForm = this;
            // The NCG pass always runs and has no predecessor. Background threads do not keep the
            // process alive after the window closes.
            Thread previous = new Thread(packager.PackagingNcg) { IsBackground = true };
            previous.Start();
            if (checkBoxDASH.Checked)
            {
                // The cast gives the conditional a common delegate type. With DASH and HLS both
                // checked, DASH gets the NCG thread and HLS gets the DASH thread. With only HLS
                // checked, HLS gets the NCG thread.
                previous = StartPass(checkBoxAdaptive.Checked ? packager.PackagingDashAdaptiveStreaming : (ParameterizedThreadStart)packager.PackagingDash, previous);
            }
            if (checkBoxHLS.Checked)
            {
                StartPass(checkBoxAdaptive.Checked ? packager.PackagingHlsAdaptiveStreaming : (ParameterizedThreadStart)packager.PackagingHls, previous);
            }
        }

        static Thread StartPass(ParameterizedThreadStart pass, Thread previous)
        {
            // The previous thread reaches the pass as its object argument.
            Thread thread = new Thread(pass) { IsBackground = true };
            thread.Start(previous);
            return thread;
        }

        void OnMainThread(QuaneRex.MainThreadDelegate action)
        {
            // Invoke blocks the worker until the action has run on the UI thread, so a caller can
            // use any result the action produced.
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        public void AddLog(string text)
        {
            OnMainThread(() => textBoxLog.AppendText(text));
        }

        public void SetProgressPackaging(int packaged)
        {
            OnMainThread(() =>
            {
                // Maximum is at least 1 for an empty list. Value is clamped: with 3 files,
                // packaged = 5 shows 3.
                progressBar.Maximum = Math.Max(totalFileList.Count, 1);
                progressBar.Value = Math.Min(packaged, progressBar.Maximum);
            });
        }

        public void SetProgressStop()
        {
            OnMainThread(() => UseWaitCursor = false);
        }

        public void SetDRMLabel(string type)
        {
            OnMainThread(() => labelDRMType.Text = type);
        }

        /// <summary>Shows a message; the duplicate question asks Yes or No. True when the user agrees.</summary>
        public bool ShowMessageBox(string message)
        {
            // Because Invoke waits, agreed is set before the return below.
            bool agreed = false;
            OnMainThread(() =>
            {
                // Any other message gets an OK box, and pressing OK also counts as agreement.
                bool question = message == resources.GetString("MsgDuplicationCheck");
                DialogResult result = MessageBox.Show(this, message, Text, question ? MessageBoxButtons.YesNo : MessageBoxButtons.OK);
                agreed = result == DialogResult.Yes || result == DialogResult.OK;
            });
            return agreed;
        }

        public void RefreshFileListView()
        {
            // The rows are rebuilt from totalFileList in order, which keeps row i matching list
            // index i.
            OnMainThread(() =>
            {
                listViewFiles.BeginUpdate();
                listViewFiles.Items.Clear();
                foreach (FileListForPackaging file in totalFileList)
                {
                    listViewFiles.Items.Add(new ListViewItem(new[] { file.fileName, file.fullPath, file.packagingStatus.ToString() }));
                }
                listViewFiles.EndUpdate();
            });
        }

        public void OnEndPackaging()
        {
            // The test helper waits for buttonStart to be enabled again before it treats a run as
            // finished.
            OnMainThread(() => buttonStart.Enabled = buttonAdd.Enabled = buttonRemove.Enabled = true);
        }

        /// <summary>The index may equal the list's count when the error came after the last file.</summary>
        public void CrashMessage(int index)
        {
            // For 2 files, index 2 shows "-". MsgCrash carries a {0} placeholder for the file
            // name.
            string file = index < totalFileList.Count ? totalFileList[index].fileName : "-";
            ShowMessageBox(string.Format(resources.GetString("MsgCrash"), file));
        }
    }
}
