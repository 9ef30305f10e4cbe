using System.Drawing;
using System.Windows.Forms;

namespace GarnoRix
{
    partial class VelroVel
    {
        internal ListView listViewFiles;
        internal Button buttonAdd, buttonRemove, buttonStart;
        internal TextBox textBoxDestinationFolder, textBoxSiteID, textBoxPackagerKey, textBoxPackagerURL, textBoxLicenseURL, textBoxLog;
        internal CheckBox checkBoxDASH, checkBoxHLS, checkBoxAdaptive;
        Label labelDRMType;
        ProgressBar progressBar;
        OpenFileDialog openFileDialog;

        void InitializeComponent()
        {
            const AnchorStyles TopLeftRight = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            SuspendLayout();
            listViewFiles = new ListView { Location = new Point(12, 12), Size = new Size(620, 200), Anchor = TopLeftRight, View = View.Details, FullRowSelect = true, HideSelection = false };
            listViewFiles.Columns.Add("File name", 150);
            listViewFiles.Columns.Add("Path", 330);
            listViewFiles.Columns.Add("Status", 120);
            buttonAdd = new Button { Location = new Point(644, 12), Size = new Size(100, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = "Add files..." };
            buttonAdd.Click += buttonAdd_Click;
            buttonRemove = new Button { Location = new Point(644, 46), Size = new Size(100, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = "Remove" };
            buttonRemove.Click += buttonRemove_Click;
            openFileDialog = new OpenFileDialog { Multiselect = true, Title = "Add files" };
            Controls.AddRange(new Control[] { listViewFiles, buttonAdd, buttonRemove });

            TextBox[] settingBoxes = {
                textBoxDestinationFolder = new TextBox(), textBoxSiteID = new TextBox(), textBoxPackagerKey = new TextBox(),
                textBoxPackagerURL = new TextBox(), textBoxLicenseURL = new TextBox() };
            string[] settingNames = { "Destination folder", "Site ID", "Packager key", "Packager URL", "License URL" };
            for (int i = 0; i < settingBoxes.Length; i++)
            {
                Controls.Add(new Label { Location = new Point(12, 227 + 28 * i), Size = new Size(110, 20), Text = settingNames[i] });
                settingBoxes[i].Location = new Point(125, 224 + 28 * i);
                settingBoxes[i].Size = new Size(619, 23);
                settingBoxes[i].Anchor = TopLeftRight;
                Controls.Add(settingBoxes[i]);
            }

            checkBoxDASH = new CheckBox { Location = new Point(125, 366), Size = new Size(70, 24), Text = "DASH" };
            checkBoxHLS = new CheckBox { Location = new Point(200, 366), Size = new Size(70, 24), Text = "HLS" };
            checkBoxAdaptive = new CheckBox { Location = new Point(280, 366), Size = new Size(160, 24), Text = "Adaptive streaming" };
            buttonStart = new Button { Location = new Point(644, 364), Size = new Size(100, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = "Start" };
            buttonStart.Click += buttonStart_Click;
            labelDRMType = new Label { Location = new Point(12, 402), Size = new Size(110, 20), Text = "-" };
            progressBar = new ProgressBar { Location = new Point(125, 400), Size = new Size(619, 20), Anchor = TopLeftRight };
            textBoxLog = new TextBox { Location = new Point(12, 430), Size = new Size(732, 150), Anchor = TopLeftRight | AnchorStyles.Bottom, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            Controls.AddRange(new Control[] { checkBoxDASH, checkBoxHLS, checkBoxAdaptive, buttonStart, labelDRMType, progressBar, textBoxLog });

            ClientSize = new Size(756, 592);
            MinimumSize = new Size(600, 500);
            Text = "GarnoRix";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
