/*
 * Runs DRM packaging over the file list held by the VelroVel form stored in _mainForm. NCG output
 * is produced through the PallyConPackagerCLI library, while DASH and HLS output comes from an
 * external fragmenting tool and python scripts fed with keys fetched from the packaging server.
 * Each Packaging method reads Settings.Default, walks form1.totalFileList, sets each item's
 * packagingStatus and packResult, and reports through the form's log, progress and message-box
 * methods. The DASH and HLS methods take a previous worker thread and Join it before starting, so
 * a caller can chain NCG, DASH and HLS. When a later stage is checked, an earlier stage leaves
 * items at PackStatus.Waiting and keeps any failure in packResult, which UpdateFailedStatus merges
 * into a combined failure code.
 */
using System;

using System.Text;

using System.Threading;

using System.Diagnostics;
using System.IO;

using GarnoRix.Properties;
using PallyConPackagerRuntimeComponent;
using PallyConPackagerRuntimeComponent.Interface;
using static GarnoRix.VelroVel;

namespace GarnoRix
{
    /// <summary>
    /// Keeps no state besides _mainForm. The Packaging methods read it with "as" and do nothing
    /// when it is not a VelroVel, while the helpers cast it directly and throw instead, so it must
    /// be assigned before any call.
    /// </summary>
    class QuaneRex
    {
        /// <summary>
        /// Must hold the VelroVel whose totalFileList, log, progress and message-box members every
        /// packaging step reads and updates; the type is object, so nothing checks this at
        /// assignment.
        /// </summary>
        public object _mainForm;

        /// <summary>
        /// Leaves _mainForm null; the owner has to set it after construction, otherwise every
        /// Packaging method returns without doing anything.
        /// </summary>
        public QuaneRex()
        {
           
        }
        #region Method ( Packaging )
        public delegate void MainThreadDelegate();
        /// <summary>
        /// Packages each item not yet Succeed into an .ncg file in DestinationFolder. Success is
        /// recorded by the OnComplete callback, and only a -1 return from NcgPackaging is handled
        /// here. A refused overwrite or an IOException during the duplicate check marks the item as
        /// an NCG failure. When DASH or HLS is also checked, failures are parked as Waiting with
        /// packResult Failed_NCG, so the next stage still processes the item and can report a
        /// combined code. The end-of-run message is shown only when NCG is the last stage.
        /// </summary>
        public void PackagingNcg()
        {
            VelroVel form1 = (_mainForm as VelroVel);
            if (form1 != null)
            {
                // Declared outside the try so the outer catch can mark, and report through
                // CrashMessage, the item that was being processed when the exception occurred.
                int i = 0;
                try
                {
                    // Counts items that were attempted, meaning not already Succeed, including
                    // ones later refused as duplicates; zero at the end selects MsgAlreadyDone
                    // instead of MsgNotifyFinish.
                    int itemHasPackaged = 0;
                    form1.SetProgressPackaging(itemHasPackaged);

                    // The label shows which DRM stage is running, so that chained stages replace
                    // each other's label as they start.
                    form1.SetDRMLabel(form1.resources.GetString("LabelTypeNCG"));

                    // Packaging start message
                    string strFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Every stage writes a timestamped start line like this one, which separates
                    // the output of chained NCG, DASH and HLS runs in the same log.
                    form1.AddLog("\r\nNCG Packaging start (" + strFormat + ")\r\n");

                    for (i = 0; i < form1.totalFileList.Count; i++)
                    {
                        // Succeed items are skipped, so running the method again only retries
                        // items that failed or never ran.
                        if (form1.totalFileList[i].packagingStatus != PackStatus.Succeed)
                        {
                            itemHasPackaged++;
                            FileListForPackaging item = form1.totalFileList[i];

                            // The output name is fileName with ".ncg" appended; for example,
                            // fileName "clip" and DestinationFolder "D:\out" give
                            // "D:\out\clip.ncg".
                            string packedFileName = item.fileName + ".ncg";
                            string packedPath = Settings.Default.DestinationFolder + "\\" + packedFileName;
                            // Setting packaging setting
                            PallyConPackagerCLI packager = new PallyConPackagerCLI();
                            packager.SetPackFile(item.fullPath, packedPath);
                            // This NCG call passes a literal license URL, whereas the DASH and HLS
                            // methods pass Settings.Default.LicenseURL in the same argument
                            // position.
                            packager.SetPackInfoData(Settings.Default.SiteID, PallyConPackagerUIType.Simple, Settings.Default.PackagerKey, "https://drm-license.example/ri/licenseManager.do", Settings.Default.PackagerURL);
                            // The three callbacks are registered before packaging starts, because
                            // OnBegin and OnComplete are what move the item to Start and then to
                            // Succeed, Waiting or Failed_NCG.
                            PallyConPackagerWorkCallback callbacks = new PallyConPackagerWorkCallback();
                            callbacks.SetOnBeginDelegate(OnBegin);
                            callbacks.SetOnProcessingDelegate(OnProcessing);
                            callbacks.SetOnCompleteDelegate(OnComplete);
                            // The loop index i is passed as user data; OnBegin and OnComplete
                            // unbox it back to int and use it as the totalFileList index, so
                            // anything other than the item's index would update the wrong row or
                            // throw.
                            packager.SetWorkCallback(callbacks, i);

                            // An existing .ncg output is treated as a duplicate; the user either
                            // allows deletion or the item fails here without being packaged.
                            FileInfo ncgFile = new FileInfo(packedPath);
                            try
                            {

                                if (ncgFile.Exists)
                                {
                                    // ShowMessageBox returning true is taken as permission to
                                    // delete the old output file before packaging into the same
                                    // path.
                                    if (form1.ShowMessageBox(form1.resources.GetString("MsgDuplicationCheck")))
                                    {
                                        ncgFile.Delete();
                                    }
                                    else
                                    {
                                        form1.AddLog("\r\n\r\nDuplicate file exist at " + packedPath + "\r\n");
                                        // A refusal fails the item with Failed_NCG directly, even
                                        // when DASH or HLS is checked, unlike the IOException and
                                        // -1 paths, which park the item as Waiting.
                                        form1.totalFileList[i].packagingStatus = PackStatus.Failed_NCG;
                                        form1.RefreshFileListView();
                                        // Progress is set by list position (i + 1), the same rule
                                        // OnComplete uses, so skipped Succeed items still count
                                        // toward the bar.
                                        form1.SetProgressPackaging(i + 1);
                                        continue;
                                    }
                                }
                            }
                            catch (IOException e)
                            {
                                // This catch does not continue, so after an IOException in the
                                // existence check or delete, NcgPackaging still runs for the item
                                // below.
                                if (Settings.Default.IsCheckedDASH || Settings.Default.IsCheckedHLS)
                                {
                                    // With a later stage checked, the item stays Waiting so that
                                    // stage picks it up, and Failed_NCG in packResult lets
                                    // UpdateFailedStatus produce Failed_NCG_DASH or Failed_NCG_HLS
                                    // there.
                                    form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                                    form1.totalFileList[i].packResult = PackStatus.Failed_NCG;
                                }
                                else
                                {
                                    form1.totalFileList[i].packagingStatus = PackStatus.Failed_NCG;
                                }
                                form1.AddLog(e.Message);
                            }

                            //Output packaged file
                            if (-1 == packager.NcgPackaging())
                            {
                                // Only a -1 return is handled here. The server log file is
                                // appended through WriteLogFromServer, and the same
                                // Waiting-or-Failed_NCG rule as the IOException path is applied.
                                form1.AddLog("NCG Packaging error occured\n Failed file : " + item.fullPath + "\r\n");
                                WriteLogFromServer();
                                if (Settings.Default.IsCheckedDASH || Settings.Default.IsCheckedHLS)
                                {
                                    form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                                    form1.totalFileList[i].packResult = PackStatus.Failed_NCG;
                                }
                                else
                                {
                                    form1.totalFileList[i].packagingStatus = PackStatus.Failed_NCG;
                                }
                                form1.RefreshFileListView();
                            }
                        }
                    }
                    // When DASH or HLS follows, this method does not stop progress or end
                    // packaging; the last chained stage does that and shows the final message.
                    if (!Settings.Default.IsCheckedDASH && !Settings.Default.IsCheckedHLS)
                    {
                        form1.OnEndPackaging();
                        form1.SetProgressStop();
                        if (itemHasPackaged > 0)
                        {
                            form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                        }
                        else
                        {
                            form1.ShowMessageBox(form1.resources.GetString("MsgAlreadyDone"));
                        }
                    }
                }
                catch (Exception e)
                {

                    // Any exception ends the loop, so items after index i keep their previous
                    // status. The item at i gets the same Waiting or Failed_NCG handling as the
                    // inner failures, and packaging ends here only when no later stage is checked.
                    if (Settings.Default.IsCheckedDASH || Settings.Default.IsCheckedHLS)
                    {
                        form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                        form1.totalFileList[i].packResult = PackStatus.Failed_NCG;
                    }
                    else
                    {
                        form1.totalFileList[i].packagingStatus = PackStatus.Failed_NCG;
                        form1.OnEndPackaging();
                    }
                    form1.RefreshFileListView();
                    // Receives the index of the item that was being processed, or Count when the
                    // exception happened after the loop.
                    form1.CrashMessage(i);

                    form1.AddLog(e.Message);
                }
            }
        }

        /// <summary>
        /// Packages each item not yet Succeed into its own DASH_&lt;name&gt; folder. For each item
        /// it checks for an .mp4 or .m4a extension, fetches kid, cencCek and pssh from the server,
        /// and handles existing output. It then fragments the input into the shared temp file, runs
        /// the python DASH script, and checks for stream.mpd through ProcessPackageDashExited. When
        /// HLS is checked, every outcome leaves the item Waiting, with any failure stored in
        /// packResult for the HLS stage.
        /// </summary>
        public void PackagingDash(object prevWorker)
        {
            // Waits for the previous stage's thread to finish, so NCG callbacks and status writes
            // are complete before this stage reads totalFileList.
            if (prevWorker != null)
            {
                (prevWorker as Thread).Join();
            }
            VelroVel form1 = (_mainForm as VelroVel);
            if (form1 != null)
            {
                int i = 0;
                // One fixed fragment file name is reused for every item, so items must be
                // fragmented and packaged strictly one after another.
                string fragmentFile = Settings.Default.FregmentTempFile;
                try
                {
                    int itemHasPackaged = 0;

                    form1.SetProgressPackaging(itemHasPackaged);

                    form1.SetDRMLabel(form1.resources.GetString("LabelTypeDASH"));

                    // Packaging start message
                    string strFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    form1.AddLog("\r\nDASH Packaging start (" + strFormat + ")\r\n");

                    for (i = 0; i < form1.totalFileList.Count; i++)
                    {
                        if (form1.totalFileList[i].packagingStatus != PackStatus.Succeed)
                        {
                            string fileExtension = Path.GetExtension(form1.totalFileList[i].fullPath);
                            // The comparison is case-insensitive because of ToLower, so "clip.MP4"
                            // passes, while "clip.mov" or a path without an extension (which
                            // yields "") fails.
                            if (fileExtension.ToLower().CompareTo(".mp4") != 0 && fileExtension.ToLower().CompareTo(".m4a") != 0)
                            {
                                form1.AddLog("\r\n\r\nUnsupported format for DASH packaging\r\n");
                                form1.AddLog("Failed file : " + form1.totalFileList[i].fullPath + "\r\n");

                                //failed packaging procces
                                if (Settings.Default.IsCheckedHLS)
                                {
                                    // When HLS will run, the item is parked as Waiting and its
                                    // DASH failure goes into packResult; otherwise the combined
                                    // failure becomes the final status now.
                                    form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                                    // UpdateFailedStatus reads the current packResult before this
                                    // assignment overwrites it, so an earlier Failed_NCG turns
                                    // into Failed_NCG_DASH here.
                                    form1.totalFileList[i].packResult = UpdateFailedStatus(DRMType.DASH, i);
                                }
                                else
                                {
                                    form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.DASH, i);
                                }
                                form1.RefreshFileListView();
                                continue;
                            }
                            // Counts only items that passed the format check, unlike the NCG
                            // stage, which also counts items later refused as duplicates.
                            itemHasPackaged++;

                            form1.totalFileList[i].packagingStatus = PackStatus.Start;
                            form1.RefreshFileListView();

                            FileListForPackaging item = form1.totalFileList[i];
                            // The folder is named after the input without its extension; for
                            // example, "C:\v\clip.mp4" gives DestinationFolder\DASH_clip.
                            string directoryName = "DASH_" + Path.GetFileNameWithoutExtension(item.fullPath);
                            string saveDirectory = Settings.Default.DestinationFolder + "\\" + directoryName;

                            // Setting dash packaging setting
                            PallyConPackagerCLI packager = new PallyConPackagerCLI();

                            // The .ncg path inside the DASH folder only configures the packager;
                            // this method uses the packager solely to fetch key data from the
                            // server.
                            packager.SetPackFile(item.fullPath, saveDirectory + "\\" + item.fileName + ".ncg");
                            packager.SetPackInfoData(Settings.Default.SiteID, PallyConPackagerUIType.Simple, Settings.Default.PackagerKey, Settings.Default.LicenseURL, Settings.Default.PackagerURL);

                            refContentPackInfoData cpid = new refContentPackInfoData(); //Packaginginfodata for dash and hls packaging

                            // Fills cpid in place. A null cid is the only failure signal checked,
                            // and kid, cencCek and pssh are then passed to GetDashScript.
                            packager.GetPackInfoDataFromServer(cpid);

                            if (cpid.cid == null)
                            {
                                form1.AddLog("\r\n\r\nFailed to get packaging information from server\r\n");
                                form1.AddLog("Failed file : " + item.fullPath + "\r\n");
                                WriteLogFromServer();
                                if (Settings.Default.IsCheckedHLS)
                                {
                                    form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                                    form1.totalFileList[i].packResult = UpdateFailedStatus(DRMType.DASH, i);
                                }
                                else
                                {
                                    form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.DASH, i);
                                }
                                form1.RefreshFileListView();
                                continue;
                            }

                            DirectoryInfo directoryInfo = new DirectoryInfo(saveDirectory);
                            try
                            {

                                if (directoryInfo.Exists)
                                {
                                    // Existing output counts as a duplicate only when all three
                                    // are present: a name containing "audio", a name containing
                                    // "video", and a file named exactly stream.mpd. Partial
                                    // leftovers trigger no prompt.
                                    bool hasAudio = false, hasVideo = false, hasManifest = false;
                                    FileInfo[] fileInfo = directoryInfo.GetFiles(); 
                                    for (int j = 0; j < fileInfo.Length; j++)
                                    {
                                        if (fileInfo[j].Name.Contains("audio"))
                                        {
                                            hasAudio = true;
                                        }
                                        if (fileInfo[j].Name.Contains("video"))
                                        {
                                            hasVideo = true;
                                        }
                                        if (fileInfo[j].Name.Equals("stream.mpd"))
                                        {
                                            hasManifest = true;
                                        }
                                    }
                                    if (hasAudio && hasVideo && hasManifest)
                                    {
                                        if (form1.ShowMessageBox(form1.resources.GetString("MsgDuplicationCheck")))
                                        {
                                            // Recursive delete of the whole DASH folder, so the
                                            // script writes into a fresh directory.
                                            directoryInfo.Delete(true);
                                        }
                                        else
                                        {
                                            form1.AddLog("\r\n\r\nDuplicate files exist at " + saveDirectory + "\r\n");
                                            if (Settings.Default.IsCheckedHLS)
                                            {
                                                form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                                                form1.totalFileList[i].packResult = UpdateFailedStatus(DRMType.DASH, i);
                                            }
                                            else
                                            {
                                                form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.DASH, i);
                                            }
                                            form1.RefreshFileListView();
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch (IOException e)
                            {
                                // Unlike the HLS stage, an IOException while checking or deleting
                                // old output fails the item and skips packaging it.
                                if (Settings.Default.IsCheckedHLS)
                                {
                                    form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                                    form1.totalFileList[i].packResult = UpdateFailedStatus(DRMType.DASH, i);
                                }
                                else
                                {
                                    form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.DASH, i);
                                }
                                form1.AddLog(e.Message);
                                form1.RefreshFileListView();
                                continue;
                            }
                            //String builder for making command
                            string dashScript = GetDashScript(("\"" + saveDirectory + "\""), cpid.kid, cpid.cencCek, cpid.pssh);

                            // The fragmenting tool writes fragmentFile next to wherever the child
                            // process resolves the relative name; the python DASH script then
                            // reads that fragment and writes into saveDirectory.
                            form1.AddLog("\r\n\r\nStart dash packaging " + item.fileName + "\r\n");
                            //fragmenting file

                            ProcessDifferenteProgram(form1._fragmentFile, ("\"" + item.fullPath + "\" " + fragmentFile));

                            //package file
                            ProcessDifferenteProgram("python.exe", String.Format("{0} {1} {2}", form1._mpegDashFile, dashScript, fragmentFile));

                            //package check!
                            ProcessPackageDashExited(saveDirectory, i);
                            
                            //delete fragmented file
                            FileInfo[] fileInfos = PallyConPackagerUtil.GetMp4FileInfoFromFolder(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));

                            // Deletes every .mp4 in the executable's folder whose name contains
                            // "fragmentFile.mp4", which also matches numbered names such as
                            // "2_fragmentFile.mp4". This finds the fragment only while the current
                            // directory is the executable's folder.
                            for (int j = 0; j < fileInfos.Length; j++)
                            {
                                if (fileInfos[j].Name.Contains("fragmentFile.mp4"))
                                {
                                    fileInfos[j].Delete();
                                }
                            }
                        }
                    }
                    // Only HLS can follow DASH, so the run is finished here unless HLS is checked.
                    if (!Settings.Default.IsCheckedHLS)
                    {
                        form1.SetProgressStop();
                        form1.OnEndPackaging();
                        if (itemHasPackaged > 0)
                        {
                            form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                        }
                        else
                        {
                            form1.ShowMessageBox(form1.resources.GetString("MsgAlreadyDone"));
                        }
                    }
                }
                catch (Exception e)
                {

                    // Any exception stops the loop at item i, with the same Waiting-or-failed
                    // handling as the inner paths; packaging is ended here only when HLS will not
                    // run.
                    if (Settings.Default.IsCheckedHLS)
                    {
                        form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                        form1.totalFileList[i].packResult = UpdateFailedStatus(DRMType.DASH, i);
                    }
                    else
                    {
                        form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.DASH, i);
                        form1.OnEndPackaging();
                    }
                    form1.RefreshFileListView();
                    form1.CrashMessage(i);

                    form1.AddLog(e.Message);
                }
            }
        }

        /// <summary>
        /// Packages the whole list as one DASH presentation. First every item must be Ready,
        /// Waiting or Failed; otherwise the items already marked are reset to Ready and
        /// MsgNotifyASNeeds is shown. Each input is then fragmented into a numbered file. After the
        /// last one, keys are fetched once, all fragments go to a single script run, and the whole
        /// set is marked by A_SPackagingSucceed or A_SPackagingFailed.
        /// </summary>
        public void PackagingDashAdaptiveStreaming(object prevWorker)
        {
            if (prevWorker != null)
            {
                (prevWorker as Thread).Join();
            }
            VelroVel form1 = (_mainForm as VelroVel);
            if (form1 != null)
            {
                int i = 0;
                // One fragment name per item, filled in the validation loop and later joined into
                // the script's input list.
                string[] fragmentFiles = new string[form1.totalFileList.Count];
                try
                {
                    // i is still 0 here, so the bar starts empty; it is also the index
                    // CrashMessage receives if an exception occurs before the main loop.
                    form1.SetProgressPackaging(i);

                    form1.SetDRMLabel(form1.resources.GetString("LabelTypeDASH"));

                    bool isSucceed = true;


                    string strFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    form1.AddLog("\r\nDASH Packaging start (" + strFormat + ")\r\n");

                    for (int j = 0; j < form1.totalFileList.Count; j++)
                    {
                        // Any status other than Ready, Waiting or Failed, including Succeed, Start
                        // or a combined failure code, blocks the set.
                        if ((form1.totalFileList[j].packagingStatus != PackStatus.Ready && form1.totalFileList[j].packagingStatus != PackStatus.Waiting) && form1.totalFileList[j].packagingStatus != PackStatus.Failed)
                        {
                            // Rolls back only the items this loop already marked Start; the
                            // blocking item keeps its own status.
                            for (int k = 0; k < j; k++)
                            {
                                form1.totalFileList[k].packagingStatus = PackStatus.Ready;
                            }
                            isSucceed = false;
                            break;
                        }
                        form1.totalFileList[j].packagingStatus = PackStatus.Start;
                        // Names are 1-based; for example, j = 0 gives "1_fragmentFile.mp4" and j =
                        // 2 gives "3_fragmentFile.mp4".
                        fragmentFiles[j] = (j + 1) + "_fragmentFile.mp4";
                    }

                    if (isSucceed)
                    {
                        form1.RefreshFileListView();
                        i = 0;
                        for (; i < form1.totalFileList.Count; i++)
                        {
                            string fileExtension = Path.GetExtension(form1.totalFileList[i].fullPath);
                            if (fileExtension.ToLower().CompareTo(".mp4") != 0 && fileExtension.ToLower().CompareTo(".m4a") != 0)
                            {
                                form1.AddLog("\r\n\r\nUnsupported format for DASH packaging\r\n");
                                form1.AddLog("Failed file : " + form1.totalFileList[i].fullPath + "\r\n");

                                // A single unsupported input fails every item, because the set is
                                // packaged as a unit; fragments already written are removed by the
                                // cleanup after the loop.
                                A_SPackagingFailed(DRMType.DASH);
                                form1.RefreshFileListView();
                                break;
                            }
                            FileListForPackaging item = form1.totalFileList[i];
                            //fragmenting file
                            ProcessDifferenteProgram(form1._fragmentFile, "\"" + item.fullPath + "\" " + fragmentFiles[i]);

                            //package file, Files only pass when you seperate the packaging to the times. 
                            if (i == form1.totalFileList.Count - 1)
                            {
                                // The output folder and the server request are based on the first
                                // item, while the .ncg name below uses the last item's fileName.
                                string directoryName = "DASH_" + Path.GetFileNameWithoutExtension(form1.totalFileList[0].fullPath);
                                string saveDirectory = Settings.Default.DestinationFolder + "\\" + directoryName;

                                // Setting dash packaging setting
                                PallyConPackagerCLI packager = new PallyConPackagerCLI();

                                packager.SetPackFile(form1.totalFileList[0].fullPath, saveDirectory + "\\" + item.fileName + ".ncg");
                                packager.SetPackInfoData(Settings.Default.SiteID, PallyConPackagerUIType.Simple, Settings.Default.PackagerKey, Settings.Default.LicenseURL, Settings.Default.PackagerURL);

                                refContentPackInfoData cpid = new refContentPackInfoData(); //Packaginginfodata for dash and hls packaging

                                packager.GetPackInfoDataFromServer(cpid);

                                // A missing cid fails the whole set; the break still reaches the
                                // fragment cleanup below.
                                if (cpid.cid == null)
                                {
                                    form1.AddLog("\r\n\r\nFailed to get packaging information from server\r\n");
                                    WriteLogFromServer();
                                    A_SPackagingFailed(DRMType.DASH);
                                    form1.RefreshFileListView();
                                    break;
                                }

                                // For three items, this builds "1_fragmentFile.mp4
                                // 2_fragmentFile.mp4 3_fragmentFile.mp4"; the names contain no
                                // spaces, so they are not quoted.
                                string fileList = fragmentFiles[0];
                                for (int k = 1; k < form1.totalFileList.Count; k++)
                                {
                                    fileList = fileList + " " + fragmentFiles[k];
                                }

                                //String builder for making command
                                string dashScript = GetDashScript(("\"" + saveDirectory + "\""), cpid.kid, cpid.cencCek, cpid.pssh);

                                //package file
                                ProcessDifferenteProgram("python.exe", String.Format("{0} {1} {2}", form1._mpegDashFile, dashScript, fileList));

                                //package check!
                                if (PallyConPackagerUtil.GetMp4FileInfoFromFolder(saveDirectory).Length < (form1.totalFileList.Count + 1))
                                {
                                    // Success needs at least Count + 1 entries from
                                    // GetMp4FileInfoFromFolder; for example, three inputs need
                                    // four, and three or fewer fail the whole set.
                                    A_SPackagingFailed(DRMType.DASH);

                                    form1.AddLog("\r\n\r\nFailed packaging " + item.fileName + "\r\n\r\n");
                                }
                                else
                                {
                                    A_SPackagingSucceed(DRMType.DASH);

                                    // i equals Count - 1 on this branch, so the bar is set to the
                                    // full count.
                                    form1.SetProgressPackaging(i + 1);

                                    form1.AddLog("\r\n\r\nSucceed packaging " + item.fileName + "\r\n\r\n");
                                }
                                form1.RefreshFileListView();
                            }
                        }

                        //delete fragmented file
                        FileInfo[] fileInfos = PallyConPackagerUtil.GetMp4FileInfoFromFolder(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));

                        // Cleanup runs only when validation passed; on a blocked set no fragments
                        // were created.
                        for (int j = 0; j < fileInfos.Length; j++)
                        {
                            if (fileInfos[j].Name.Contains("fragmentFile.mp4"))
                            {
                                fileInfos[j].Delete();
                            }
                        }
                    }
                    // The success message depends on validation alone; a failed script run after
                    // validation still shows MsgNotifyFinish.
                    if (!Settings.Default.IsCheckedHLS)
                    {
                        form1.SetProgressStop();
                        form1.OnEndPackaging();
                        if (isSucceed)
                        {
                            form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                        }
                        else
                        {
                            form1.ShowMessageBox(form1.resources.GetString("MsgNotifyASNeeds"));
                        }
                    }
                }
                catch (Exception e)
                {

                    // Marks every item failed, not just one, and always ends packaging, even when
                    // HLS is checked.
                    A_SPackagingFailed(DRMType.DASH);
                    form1.RefreshFileListView();
                    form1.CrashMessage(i);

                    form1.AddLog(e.Message);
                    form1.OnEndPackaging();
                }
            }
            return;
        }

        /// <summary>
        /// Packages each item not yet Succeed into its own HLS_&lt;name&gt; folder, using cek and
        /// cid from the server and a single python script run per input. Output counts as present
        /// when master.m3u8 is in the folder, both for the duplicate prompt and for judging
        /// success. After a successful run, ReplaceKeyTagInM3U8 rewrites the key tags in the nested
        /// playlists. HLS is always the final stage, so this method always stops progress, ends
        /// packaging and shows the summary.
        /// </summary>
        public void PackagingHls(object prevWorker)
        {
            if (prevWorker != null)
            {
                (prevWorker as Thread).Join();
            }
            VelroVel form1 = (_mainForm as VelroVel);
            if (form1 != null)
            {
                int i = 0;
                try
                {
                    int itemHasPackaged = 0;

                    form1.SetProgressPackaging(itemHasPackaged);

                    form1.SetDRMLabel(form1.resources.GetString("LabelTypeHLS"));

                    // Packaging start message
                    string strFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    form1.AddLog("\r\nHLS Packaging start (" + strFormat + ")\r\n");

                    for (i = 0; i < form1.totalFileList.Count; i++)
                    {
                        if (form1.totalFileList[i].packagingStatus != PackStatus.Succeed)
                        {
                            string fileExtension = Path.GetExtension(form1.totalFileList[i].fullPath);
                            if (fileExtension.ToLower().CompareTo(".mp4") != 0 && fileExtension.ToLower().CompareTo(".m4a") != 0)
                            {
                                form1.AddLog("\r\n\r\nUnsupported format for HLS packaging\r\n");
                                form1.AddLog("Failed file : " + form1.totalFileList[i].fullPath + "\r\n");

                                // UpdateFailedStatus folds the failure left in packResult by the
                                // NCG and DASH stages into the final status, for example
                                // Failed_DASH into Failed_DASH_HLS.
                                form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.HLS, i);
                                form1.RefreshFileListView();
                                continue;
                            }
                            itemHasPackaged++;

                            form1.totalFileList[i].packagingStatus = PackStatus.Start;
                            form1.RefreshFileListView();

                            FileListForPackaging item = form1.totalFileList[i];

                            // Uses the same naming as DASH with an "HLS_" prefix; for example,
                            // "clip.mp4" gives DestinationFolder\HLS_clip.
                            string directoryName = "HLS_" + Path.GetFileNameWithoutExtension(item.fullPath);
                            string saveDirectory = Settings.Default.DestinationFolder + "\\" + directoryName;

                            // Setting hls packaging setting
                            PallyConPackagerCLI packager = new PallyConPackagerCLI();
                            packager.SetPackFile(item.fullPath, saveDirectory + "\\" + item.fileName + ".ncg");
                            packager.SetPackInfoData(Settings.Default.SiteID, PallyConPackagerUIType.Simple, Settings.Default.PackagerKey, Settings.Default.LicenseURL, Settings.Default.PackagerURL);

                            refContentPackInfoData cpid = new refContentPackInfoData(); //Packaginginfodata for dash and hls packaging

                            packager.GetPackInfoDataFromServer(cpid);

                            // Only a null cid is treated as failure; cek and cid are the two
                            // values GetHlsScript needs.
                            if (cpid.cid == null)
                            {
                                form1.AddLog("\r\n\r\nFailed to get packaging information from server\r\n");
                                form1.AddLog("Failed file : " + item.fullPath + "\r\n");
                                WriteLogFromServer();

                                form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.HLS, i);
                                form1.RefreshFileListView();
                                continue;
                            }

                            DirectoryInfo directoryInfo = new DirectoryInfo(saveDirectory);
                            try
                            {
                                if (directoryInfo.Exists)
                                {
                                    bool hasManifest = false;
                                    foreach (FileInfo file in directoryInfo.GetFiles())
                                    {
                                        if (file.Name.Equals("master.m3u8"))
                                        {
                                            hasManifest = true;
                                        }
                                    }
                                    // Only a top-level master.m3u8 marks a duplicate; a folder
                                    // without one is reused without a prompt.
                                    if (hasManifest)
                                    {
                                        if (form1.ShowMessageBox(form1.resources.GetString("MsgDuplicationCheck")))
                                        {
                                            directoryInfo.Delete(true);
                                        }
                                        else
                                        {
                                            form1.AddLog("\r\n\r\nDuplicate file exist at " + saveDirectory + "\r\n");
                                            form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.HLS, i);
                                            form1.RefreshFileListView();
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch (IOException e)
                            {
                                // Unlike the DASH stage, an IOException here is only logged, and
                                // packaging of the item continues.
                                form1.AddLog(e.Message);
                            }

                            //String builder for making command
                            string hlsScript = GetHlsScript(("\"" + saveDirectory + "\""), cpid.cek, cpid.cid);

                            //Start packaging hls
                            ProcessDifferenteProgram("python.exe", String.Format("{0} {1} {2}", form1._hlsFile, hlsScript, ("\"" + item.fullPath + "\"")));

                            //package check!
                            bool packageFailed = true;
                            // Opened after the script has run, so the check sees the folder as it
                            // is once packaging has finished.
                            DirectoryInfo outputDirectory = new DirectoryInfo(saveDirectory);
                            try
                            {
                                if (outputDirectory.Exists)
                                {
                                    // directoryInfo was created before packaging, and GetFiles
                                    // returns a fresh listing each time it is called.
                                    // outputDirectory is only used for the existence check.
                                    foreach (FileInfo file in directoryInfo.GetFiles())
                                    {
                                        if (file.Name.Equals("master.m3u8"))
                                        {
                                            packageFailed = false;

                                        }
                                    }
                                }
                            }
                            catch (IOException e)
                            {
                                form1.AddLog(e.Message);
                            }
                            // A missing folder, a missing master.m3u8 or an IOException during the
                            // listing all leave packageFailed true.
                            if (packageFailed)
                            {
                                form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.HLS, i);
                                form1.AddLog("Failed packaging " + item.fileName + "\r\n\r\n");
                            }
                            else
                            {
                                // Runs only after master.m3u8 is confirmed, so key tags are
                                // rewritten only in output that was produced.
                                ReplaceKeyTagInM3U8(saveDirectory);

                                form1.totalFileList[i].packagingStatus = PackStatus.Succeed;
                                form1.AddLog("\r\nSucceed packaging " + item.fileName + "\r\n\r\n");
                            }
                        }
                    }
                    // After the loop, i equals Count, so the bar is set to full whatever the
                    // per-item outcomes.
                    form1.SetProgressPackaging(i);
                    form1.RefreshFileListView();
                    form1.SetProgressStop();
                    form1.OnEndPackaging();
                    if (itemHasPackaged > 0)
                    {
                        form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                    }
                    else
                    {
                        form1.ShowMessageBox(form1.resources.GetString("MsgAlreadyDone"));
                    }
                }
                catch (Exception e)
                {

                    // The item at i gets its combined failure code, and later items keep their
                    // previous status.
                    form1.totalFileList[i].packagingStatus = UpdateFailedStatus(DRMType.HLS, i);
                    form1.RefreshFileListView();
                    form1.CrashMessage(i);

                    form1.AddLog(e.Message);
                    form1.OnEndPackaging();
                }
            }
            return;
        }

        /// <summary>
        /// Packages the whole list as one HLS output in the first item's HLS_ folder. Validation
        /// rejects the set outright on any non-mp4/m4a input, failing all items and returning. It
        /// also blocks the set, after resetting the items already marked, when any item is Succeed
        /// or Start. One server request and one script run cover all inputs, and the set is marked
        /// by A_SPackagingSucceed or A_SPackagingFailed.
        /// </summary>
        public void PackagingHlsAdaptiveStreaming(object prevWorker)
        {
            if (prevWorker != null)
            {
                (prevWorker as Thread).Join();
            }
            VelroVel form1 = (_mainForm as VelroVel);
            if (form1 != null)
            {
                try
                {
                    form1.SetProgressPackaging(0);

                    form1.SetDRMLabel(form1.resources.GetString("LabelTypeHLS"));

                    bool isSucceed = true;
                    string strFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    form1.AddLog("\r\nHLS Packaging start (" + strFormat + ")\r\n");
                    for (int j = 0; j < form1.totalFileList.Count; j++)
                    {
                        // The extension is checked before the status within each pass, so earlier
                        // items may already be Start when a later bad extension fails the whole
                        // list.
                        string fileExtension = Path.GetExtension(form1.totalFileList[j].fullPath);
                        if (fileExtension.ToLower().CompareTo(".mp4") != 0 && fileExtension.ToLower().CompareTo(".m4a") != 0)
                        {
                            form1.AddLog("\r\n\r\nUnsupported format for HLS packaging\r\n");
                            form1.AddLog("Failed file : " + form1.totalFileList[j].fullPath + "\r\n");

                            A_SPackagingFailed(DRMType.HLS);
                            form1.RefreshFileListView();
                            form1.SetProgressStop();
                            form1.OnEndPackaging();
                            form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                            // This return skips the isSucceed message below; MsgNotifyFinish is
                            // shown even though the set failed.
                            return;
                        }
                        // Only Succeed and Start block the set, so items left failed or Waiting by
                        // earlier stages are accepted, unlike the DASH variant's stricter check.
                        if ((form1.totalFileList[j].packagingStatus == PackStatus.Succeed) || (form1.totalFileList[j].packagingStatus == PackStatus.Start))
                        {
                            for (int k = 0; k < j; k++)
                            {
                                form1.totalFileList[k].packagingStatus = PackStatus.Ready;
                            }
                            isSucceed = false;
                            break;
                        }
                        form1.totalFileList[j].packagingStatus = PackStatus.Start;
                    }

                    if (isSucceed)
                    {
                        form1.RefreshFileListView();
                        // The first item supplies both the output folder name and the file the
                        // server request is configured with.
                        FileListForPackaging item = form1.totalFileList[0];

                        string directoryName = "HLS_" + Path.GetFileNameWithoutExtension(item.fullPath);
                        string saveDirectory = Settings.Default.DestinationFolder + "\\" + directoryName;

                        // Setting hls packaging setting
                        PallyConPackagerCLI packager = new PallyConPackagerCLI();
                        packager.SetPackFile(item.fullPath, saveDirectory + "\\" + item.fileName + ".ncg");
                        packager.SetPackInfoData(Settings.Default.SiteID, PallyConPackagerUIType.Simple, Settings.Default.PackagerKey, Settings.Default.LicenseURL, Settings.Default.PackagerURL);

                        refContentPackInfoData cpid = new refContentPackInfoData(); //Packaginginfodata for dash and hls packaging

                        packager.GetPackInfoDataFromServer(cpid);

                        // Failure here marks every item, ends packaging and returns before the
                        // final message logic.
                        if (cpid.cid == null)
                        {
                            form1.AddLog("\r\n\r\nFailed to get packaging information from server\r\n");
                            WriteLogFromServer();

                            A_SPackagingFailed(DRMType.HLS);
                            form1.RefreshFileListView();
                            form1.SetProgressStop();
                            form1.OnEndPackaging();
                            form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                            return;
                        }

                        // Each path is quoted and space-separated; for example, two inputs give
                        // "\"C:\v\a.mp4\" \"C:\v\b.mp4\"".
                        string files = "\"" + form1.totalFileList[0].fullPath + "\"";
                        for (int k = 1; k < form1.totalFileList.Count; k++)
                        {
                            files = files + " \"" + form1.totalFileList[k].fullPath + "\"";
                        }

                        //String builder for making command
                        string hlsScript = GetHlsScript(("\"" + saveDirectory + "\""), cpid.cek, cpid.cid);

                        //Start packaging hls
                        ProcessDifferenteProgram("python.exe", String.Format("{0} {1} {2}", form1._hlsFile, hlsScript, files));

                        //package check!
                        FileInfo[] fileInfos = PallyConPackagerUtil.GetMp4FileInfoFromFolder(saveDirectory);
                        // Success depends only on master.m3u8 appearing among the files
                        // GetMp4FileInfoFromFolder returns for saveDirectory.
                        bool packageFailed = true;
                        for (int j = 0; j < fileInfos.Length; j++)
                        {
                            if (fileInfos[j].Name.Equals("master.m3u8"))
                            {
                                packageFailed = false;
                                
                            }
                        }

                        if (packageFailed)
                        {
                            A_SPackagingFailed(DRMType.HLS);

                            form1.AddLog("\r\n\r\nFailed packaging \r\n\r\n");
                        }
                        else
                        {
                            ReplaceKeyTagInM3U8(saveDirectory);

                            A_SPackagingSucceed(DRMType.HLS);
                            // The bar is set to the full count only on success; on failure it
                            // keeps its starting value of 0.
                            form1.SetProgressPackaging(form1.totalFileList.Count);

                            form1.AddLog("\r\nSucceed packaging \r\n\r\n");
                        }
                        form1.RefreshFileListView();
                    }

                    // As the last possible stage, this method always stops progress and ends
                    // packaging, whether or not validation passed.
                    form1.SetProgressStop();
                    form1.OnEndPackaging();

                    if (isSucceed)
                    {
                        form1.ShowMessageBox(form1.resources.GetString("MsgNotifyFinish"));
                    }
                    else
                    {
                        form1.ShowMessageBox(form1.resources.GetString("MsgNotifyASNeeds"));
                    }
                }
                catch (Exception e)
                {
                    // No per-item index exists in this method, so CrashMessage always receives 0.
                    A_SPackagingFailed(DRMType.HLS);
                    form1.RefreshFileListView();
                    form1.CrashMessage(0);

                    form1.AddLog(e.Message);
                    form1.OnEndPackaging();
                }
            }
            return;
        }
        #endregion

        #region Method (Modify Information)
        /// <summary>
        /// Marks every item in the list, since the adaptive methods treat all items as one unit.
        /// DASH with HLS checked gives Waiting, so the HLS stage processes them next, while DASH
        /// alone or HLS gives Succeed. packResult is left unchanged.
        /// </summary>
        public void A_SPackagingSucceed(DRMType type)
        {
            VelroVel form1 = ((VelroVel)_mainForm);
            for (int i = 0; i < form1.totalFileList.Count; i++)
            {
                if (type == DRMType.DASH)
                {
                    if (!Settings.Default.IsCheckedHLS)
                    { // NCG, DASH checked
                        form1.totalFileList[i].packagingStatus = PackStatus.Succeed;
                    }
                    else
                    { // NCG, DASH, HLS checked
                        form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                    }
                }
                else
                {
                    form1.totalFileList[i].packagingStatus = PackStatus.Succeed;
                }
            }
        }

        /// <summary>
        /// Marks every item with its combined failure code. For DASH with HLS checked, packResult
        /// receives the code and the status becomes Waiting; for example, packResult Failed_NCG
        /// becomes Failed_NCG_DASH. In every other case the code goes straight into
        /// packagingStatus.
        /// </summary>
        public void A_SPackagingFailed(DRMType type)
        {
            VelroVel form1 = ((VelroVel)_mainForm);
            for (int i = 0; i < form1.totalFileList.Count; i++)
            {
                if (type == DRMType.DASH)
                {
                    if (Settings.Default.IsCheckedHLS)
                    { // NCG, DASH, HLS checked
                        // UpdateFailedStatus must read the old packResult before it is replaced,
                        // which this assignment guarantees because the right side is evaluated
                        // first.
                        form1.totalFileList[i].packResult = UpdateFailedStatus(type, i);
                        form1.totalFileList[i].packagingStatus = PackStatus.Waiting;
                    }
                    else
                    { // NCG, DASH checked
                        form1.totalFileList[i].packagingStatus = UpdateFailedStatus(type, i);
                    }
                }
                else
                {
                    form1.totalFileList[i].packagingStatus = UpdateFailedStatus(type, i);
                }
            }
        }

        #endregion

        #region Method ( Libraries)

        /// <summary>
        /// Starts a child process with hidden window and redirected output, appends its standard
        /// output and any non-empty standard error to the form log, and returns. It never checks
        /// the exit code, so callers judge success only by the files the program leaves behind. If
        /// the program cannot be started, Process.Start throws, and the exception reaches the
        /// calling method's catch.
        /// </summary>
        public void ProcessDifferenteProgram(string fileName, string arguments)
        {
            VelroVel form1 = ((VelroVel)_mainForm);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = fileName;
            psi.Arguments = arguments;
            psi.CreateNoWindow = true; // 창을 띄우지 않습니다.
            // Redirecting standard output and error requires UseShellExecute to be false.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using (Process process = Process.Start(psi))
            {
                // Stderr is drained on its own while stdout is read to the end, so a child that
                // fills the stderr pipe buffer cannot block both processes.
                System.Threading.Tasks.Task<string> standardErrorRead = process.StandardError.ReadToEndAsync();
                using (StreamReader output = process.StandardOutput)
                {
                    // ReadToEnd blocks until the child closes its standard output, which makes
                    // this call effectively wait for the external program to finish.
                    string standardOutputResult = output.ReadToEnd();
                    form1.AddLog(standardOutputResult);
                }

                using (StreamReader error = process.StandardError)
                {
                    // Result blocks until the asynchronous stderr read started earlier has
                    // completed.
                    string standardErrorResult = standardErrorRead.Result;
                    // An empty error stream adds nothing to the log, so successful tools that
                    // write only to stdout leave a single log entry.
                    if (standardErrorResult.CompareTo("") != 0)
                        form1.AddLog(standardErrorResult);
                }
                process.Close();
            }
        }

        /// <summary>
        /// Appends the contents of tmp.log from the current directory, read with the system default
        /// encoding. A missing file raises FileNotFoundException, which is an IOException and is
        /// silently ignored, so callers can call this whether or not the server wrote a log.
        /// </summary>
        public void WriteLogFromServer()
        {
            try
            {
                string alllog = File.ReadAllText("./tmp.log", Encoding.Default);
                ((VelroVel)_mainForm).AddLog(alllog);
            }
            catch (IOException)
            {

            }
        }

        public string euckrToUTF8(string euckr)
        {
            // Encodes the text with code page 949, converts those bytes to UTF-8 and reads them
            // back as UTF-8.
            Encoding codePage949 = Encoding.GetEncoding(949);
            // Characters that code page 949 cannot represent are replaced by its fallback
            // character during GetBytes, so the result equals the input only for text that code
            // page can encode.
            return Encoding.UTF8.GetString(Encoding.Convert(codePage949, Encoding.UTF8, codePage949.GetBytes(euckr)));
            
        }

        /// <summary>
        /// Converts the text to UTF-8 and escapes every byte; for example, "é" becomes bytes C3 A9
        /// and returns "%C3%A9". The result is three characters per byte, and an empty string
        /// returns an empty string.
        /// </summary>
        public static string encodingURI(string src)
        {
            string encoded = "";
            
            foreach (byte i in Encoding.UTF8.GetBytes(src))
            {
                // Every byte is escaped as two hex digits, including letters and digits. For
                // example, tab (0x09) becomes "%09" and byte 0xE4 becomes "%E4".
                encoded += "%" + string.Format("{0:X2}", i);
            }
            return encoded;
        }

        public string GetHlsScript(string outputFilePath, string cek, string cid)
        {
            String media_key = PallyConPackagerUtil.HexStringBase64Decoding(cek, null);

            String keyuri_path = "skd://" + cid;

            string encryptionMode = "--encryption-mode=SAMPLE-AES ";
            string hlsVersion = "--hls-version=5 ";

            return "-f --output-dir " + outputFilePath + " --output-single-file " + encryptionMode + hlsVersion + "--encryption-key=" + media_key + " --encryption-iv-mode=fps --encryption-key-format=com.apple.streamingkeydelivery --encryption-key-uri=\"" + keyuri_path + "\"";
        }

        /// <summary>
        /// Builds the argument string for the DASH script. kid and cek are converted by
        /// HexStringBase64Decoding and joined as "keyid:key", pssh is placed after "#" inside the
        /// quoted Widevine header, and the PlayReady license URL comes from
        /// Settings.Default.LicenseURL. outputFilePath must be quoted by the caller.
        /// </summary>
        public string GetDashScript(string outputFilePath, string kid, string cek, string pssh)
        {
            string keyid = PallyConPackagerUtil.HexStringBase64Decoding(kid, null);
            string media_key = PallyConPackagerUtil.HexStringBase64Decoding(cek, null);

            String encryptionArgs = "--encryption-args=\"--global-option mpeg-cenc.piff-compatible:true\" --encryption-key=";
            String wideVineHeader = "--widevine --widevine-header \"#";

            String playReadyHeader = "--playready --playready-header=LA_URL:" + Settings.Default.LicenseURL;

            return "-o " + outputFilePath + " -f --profile on-demand " + encryptionArgs + keyid + ":" + media_key + " "  + wideVineHeader+pssh + "\" " + playReadyHeader;
        }

        /// <summary>
        /// Judges one item's DASH result by looking for stream.mpd among the files
        /// GetMp4FileInfoFromFolder returns for the output folder. On success it sets Succeed, or
        /// Waiting when HLS follows; on failure it sets the combined code or parks the item as
        /// Waiting. It then refreshes the view and sets progress to packagedItem + 1.
        /// </summary>
        public void ProcessPackageDashExited(string outputFolder, int packagedItem)
        {
            VelroVel form1 = ((VelroVel)_mainForm);

            FileInfo[] fileInfos = PallyConPackagerUtil.GetMp4FileInfoFromFolder(outputFolder);
            bool packageFailed = true;
            for (int j = 0; j < fileInfos.Length; j++)
            {
                if (fileInfos[j].Name.Equals("stream.mpd"))
                {
                    packageFailed = false;                   
                }
            }
            // A folder without stream.mpd is a failure, however many track files it holds.
            if (packageFailed)
            {
                // With HLS checked, the failure is stored in packResult and the status stays
                // Waiting so the HLS stage still tries the item.
                if (Settings.Default.IsCheckedHLS)
                {
                    form1.totalFileList[packagedItem].packResult = UpdateFailedStatus(DRMType.DASH, packagedItem);
                    form1.totalFileList[packagedItem].packagingStatus = PackStatus.Waiting;
                }
                else
                {
                    form1.totalFileList[packagedItem].packagingStatus = UpdateFailedStatus(DRMType.DASH, packagedItem);
                }
                form1.AddLog("Failed packaging " + form1.totalFileList[packagedItem].fileName + "\r\n\r\n");
            }
            else
            {
                if (!Settings.Default.IsCheckedHLS)
                {
                    form1.totalFileList[packagedItem].packagingStatus = PackStatus.Succeed;
                }
                else
                {
                    form1.totalFileList[packagedItem].packagingStatus = PackStatus.Waiting;
                }
                form1.AddLog("Succeed packaging " + form1.totalFileList[packagedItem].fileName + "\r\n\r\n");                
            }
            form1.RefreshFileListView();
            // Progress follows list position, so with five items, a result for index 2 sets the
            // bar to 3.
            form1.SetProgressPackaging(packagedItem + 1);
        }

        /// <summary>
        /// Recursively rewrites playlists in the subfolders of filePath, at any depth; .m3u8 files
        /// directly inside filePath, including master.m3u8, are not rewritten. Each playlist whose
        /// extension is exactly ".m3u8" (case-sensitive) and which contains "#EXT-X-KEY" has every
        /// occurrence replaced with "#EXT-X-SESSION-KEY". The new tag does not contain the old one,
        /// so a second run changes nothing. An IOException stops the walk and is logged.
        /// </summary>
        public void ReplaceKeyTagInM3U8(string filePath)
        {
            try
            {
                string[] folderFileList = Directory.GetDirectories(filePath);
                foreach (string folder in folderFileList)
                {
                    if (Directory.Exists(folder))
                    {
                        // Recursion happens before this folder's own files are processed, so the
                        // deepest folders are rewritten first.
                        ReplaceKeyTagInM3U8(folder);
                    }
                    DirectoryInfo directoryInfo = new DirectoryInfo(folder);
                    if (directoryInfo.Exists)
                    {
                        FileInfo[] fileInfo = directoryInfo.GetFiles();
                        for (int i = 0; i < fileInfo.Length; i++)
                        {
                            if (fileInfo[i].Extension.CompareTo(".m3u8") == 0)
                            {
                                string innerFilePath = folder + "\\" + fileInfo[i].Name;
                                string manifestStr = "";
                                // The file is read completely and the reader closed before
                                // StreamWriter reopens the same path, because the writer truncates
                                // the file when it opens.
                                using (StreamReader sr = new StreamReader(innerFilePath))
                                {
                                    manifestStr = sr.ReadToEnd();
                                    sr.Close();
                                }
                                if (manifestStr.Contains("#EXT-X-KEY"))
                                {
                                    manifestStr = manifestStr.Replace("#EXT-X-KEY", "#EXT-X-SESSION-KEY");
                                    // StreamWriter with only a path writes UTF-8 and replaces the
                                    // previous contents entirely.
                                    using (StreamWriter sw = new StreamWriter(innerFilePath))
                                    {
                                        sw.Write(manifestStr);
                                        sw.Close();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (IOException e)
            {
                ((VelroVel)_mainForm).AddLog(e.Message);
            }
        }

        /// <summary>
        /// Fragments one file into the shared temp name, runs the DASH script with only the
        /// on-demand profile and no output or encryption options, and then collects .mp4 results
        /// from CurrentDirectory\output. It returns a two-element array holding the first two
        /// matches in the order GetFiles lists them, with "" in any slot not filled.
        /// DeleteSplitedFiles removes the temp file and this output folder afterwards.
        /// </summary>
        public String[] SplitTracksByUsingDash(String filePath)
        {
            VelroVel form1 = ((VelroVel)_mainForm);


            string fragmentFile = Settings.Default.FregmentTempFile;
            ProcessDifferenteProgram(form1._fragmentFile, "\"" + filePath + "\" " + fragmentFile);

            //package file
            string dashScript = " -f --profile on-demand"; // Dash script : AudioFile
            ProcessDifferenteProgram("python.exe", String.Format("{0} {1} {2}", form1._mpegDashFile,dashScript,fragmentFile));

            //get split track files
            string[] trackFiles = { "", "" };
            // The folder is resolved against the current directory, the same location
            // DeleteSplitedFiles deletes.
            DirectoryInfo directoryInfo = new DirectoryInfo(Environment.CurrentDirectory + "\\output");

            try
            {
                if (directoryInfo.Exists)
                {
                    int j = 0;
                    FileInfo[] fileInfo = directoryInfo.GetFiles();
                    for (int i = 0; i < fileInfo.Length; i++)
                    {
                        // Contains matches any extension with "mp4" in it, such as ".mp4".
                        if (fileInfo[i].Extension.Contains("mp4"))
                        {
                            trackFiles[j++] = fileInfo[i].FullName;
                            continue;
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                form1.AddLog(ex.Message);
            }
            return trackFiles;
        }

        /// <summary>
        /// Removes the two leftovers of SplitTracksByUsingDash from the current directory: the
        /// first file whose name exactly equals FregmentTempFile, and the whole output folder,
        /// deleted recursively. The two steps have separate try blocks, so an IOException in the
        /// first still lets the second run.
        /// </summary>
        public void DeleteSplitedFiles()
        {
            VelroVel form1 = ((VelroVel)_mainForm);

            String rootPath = Environment.CurrentDirectory;
            DirectoryInfo rootDirectory = new DirectoryInfo(rootPath);
            try
            {
                if (rootDirectory.Exists)
                {
                    FileInfo[] rootFiles = rootDirectory.GetFiles();
                    for (int i = 0; i < rootFiles.Length; i++)
                    {
                        if (rootFiles[i].Name.CompareTo(Settings.Default.FregmentTempFile) == 0)
                        {
                            rootFiles[i].Delete();
                            break;
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                form1.AddLog(ex.Message);
            }

            DirectoryInfo outputDirectory = new DirectoryInfo(rootPath + "\\output");
            try
            {
                if (outputDirectory.Exists)
                {
                    outputDirectory.Delete(true);
                }
            }
            catch (IOException ex)
            {
                form1.AddLog(ex.Message);
            }
        }

        /// <summary>
        /// Merges the failure recorded by earlier stages in packResult with the current stage. For
        /// DASH, Failed_NCG gives Failed_NCG_DASH and anything else gives Failed_DASH. For HLS,
        /// Failed_NCG gives Failed_NCG_HLS, Failed_DASH gives Failed_DASH_HLS, Failed_NCG_DASH
        /// gives Failed (all three failed), and anything else gives Failed_HLS. Any other type
        /// returns Failed. For example, NCG fails, then DASH stores Failed_NCG_DASH, then HLS
        /// returns Failed.
        /// </summary>
        public PackStatus UpdateFailedStatus(DRMType type, int idxItem)
        {
            PackStatus status = PackStatus.Failed;
            VelroVel form1 = ((VelroVel)_mainForm);

            if (type == DRMType.DASH)
            {
                if (form1.totalFileList[idxItem].packResult == PackStatus.Failed_NCG)
                {
                    status = PackStatus.Failed_NCG_DASH;
                }
                else
                {
                    status = PackStatus.Failed_DASH;
                }
            }
            else if (type == DRMType.HLS)
            {
                switch (form1.totalFileList[idxItem].packResult)
                {
                    case PackStatus.Failed_NCG:
                        status = PackStatus.Failed_NCG_HLS;
                        break;
                    case PackStatus.Failed_DASH:
                        status = PackStatus.Failed_DASH_HLS;
                        break;
                    case PackStatus.Failed_NCG_DASH:
                        // Failed is used here for the case where NCG, DASH and HLS all failed, and
                        // it is also the initial value returned for types other than DASH and HLS.
                        status = PackStatus.Failed;
                        break;
                    default:
                        status = PackStatus.Failed_HLS;
                        break;
                }
            }
            return status;
        }
        #endregion

        #region CALLBACKS

        /// <summary>
        /// Called by the packager when an item starts. userData must be the boxed int index given
        /// to SetWorkCallback, because a different type makes the cast throw.
        /// </summary>
        void OnBegin(Object userData)
        {
            VelroVel form1 = _mainForm as VelroVel;
            int idx = (int)userData;
            if (form1 != null)
            {
                form1.totalFileList[idx].packagingStatus = PackStatus.Start;
                form1.RefreshFileListView();            
            }
        }

        void OnProcessing(long cur, long total, Object userData)
        {

        }

        /// <summary>
        /// Called by the packager when an NCG run ends. On success the item becomes Succeed when
        /// NCG is the only stage, or Waiting so DASH or HLS can run next. On failure
        /// packagingStatus becomes Failed_NCG whatever stages follow, and packResult is left
        /// unchanged. Progress is then set to idx + 1.
        /// </summary>
        void OnComplete(bool isSucceed, Object userData)
        {
            VelroVel form1 = _mainForm as VelroVel;
            int idx = (int)userData;
            if (form1 != null)
            {
                if(isSucceed)
                { 
                if (!Settings.Default.IsCheckedDASH && !Settings.Default.IsCheckedHLS)
                {
                    form1.totalFileList[idx].packagingStatus = PackStatus.Succeed;
                }
                else
                {
                    form1.totalFileList[idx].packagingStatus = PackStatus.Waiting;
                }
                    form1.AddLog("\r\n\r\nSucceed packaging " + form1.totalFileList[idx].fileName + "\r\n\r\n");
                }
                else
                {
                    form1.totalFileList[idx].packagingStatus = PackStatus.Failed_NCG;
                    form1.AddLog("\r\n\r\nFailed packaging " + form1.totalFileList[idx].fileName + "\r\n\r\n");
                }
                form1.RefreshFileListView();
                // Uses the same position-based progress rule as the loop in PackagingNcg; for
                // example, index 0 sets the bar to 1.
                form1.SetProgressPackaging(idx + 1);
            }
        }

        #endregion
    }
}
