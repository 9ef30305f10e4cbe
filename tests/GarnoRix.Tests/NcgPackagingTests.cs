/*
 * Drives the window as a user would to check the NCG pass. The checks cover an encrypted .ncg per
 * file, the statuses, the closing message and the saved settings. Two further tests cover refusing
 * to overwrite an existing package and a missing source file. UpdateFailedStatus's table of
 * combined failures is tested directly.
 */
using System.IO;
using System.Linq;
using System.Text;
using GarnoRix.Properties;
using Xunit;
using static GarnoRix.VelroVel;

namespace GarnoRix.Tests
{
    public class NcgPackagingTests
    {
        /// <summary>
        /// Latin-1 maps each byte to one character, so one byte run can be searched for in another
        /// with string Contains.
        /// </summary>
        static string Latin1(byte[] bytes) => Encoding.GetEncoding(28591).GetString(bytes);

        [Fact]
        public void StartPackagesEachFileIntoAnEncryptedNcgAndKeepsTheSettings()
        {
            using (Window window = new Window())
            {
                string first = Path.Combine(window.Folder, "first.mp4"), second = Path.Combine(window.Folder, "second.mp4");
                // The first file counts 0 to 255 repeatedly, which gives a recognisable plaintext.
                // The second is 100 zero bytes.
                File.WriteAllBytes(first, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
                File.WriteAllBytes(second, new byte[100]);

                window.Start(files: new[] { first, second });

                foreach (string source in new[] { first, second })
                {
                    byte[] package = File.ReadAllBytes(window.Out(Path.GetFileName(source) + ".ncg"));
                    // No run of the first 64 source bytes appears in the package, which shows the
                    // content was not written in clear.
                    Assert.DoesNotContain(Latin1(File.ReadAllBytes(source).Take(64).ToArray()), Latin1(package));
                }
                Assert.Equal(new[] { PackStatus.Succeed, PackStatus.Succeed }, window.Statuses);
                Assert.Contains(window.Text("MsgNotifyFinish"), window.Messages);

                // Reload rereads the stored values, so the next window shows what Save wrote
                // rather than the values held in memory.
                Settings.Default.Reload();
                using (VelroVel next = new VelroVel())
                {
                    Assert.Equal("site-1", next.textBoxSiteID.Text);
                    Assert.Equal(window.Out(""), next.textBoxDestinationFolder.Text);
                }
            }
        }

        [Fact]
        public void AnExistingPackageKeptByTheUserFailsThatFile()
        {
            // Answers the duplicate question with No.
            using (Window window = new Window { Agree = false })
            {
                string source = window.Media("clip.mp4");
                File.WriteAllText(window.Out("clip.mp4.ncg"), "earlier package");

                window.Start(files: source);

                Assert.Contains(window.Text("MsgDuplicationCheck"), window.Messages);
                Assert.Equal(PackStatus.Failed_NCG, window.Status(0));
                // The earlier package is left byte for byte unchanged.
                Assert.Equal("earlier package", File.ReadAllText(window.Out("clip.mp4.ncg")));
            }
        }

        [Fact]
        public void AMissingSourceFailsWithThePackagersReasonInTheLog()
        {
            using (Window window = new Window())
            {
                // This file is never created.
                window.Start(files: Path.Combine(window.Folder, "gone.mp4"));

                Assert.Equal(PackStatus.Failed_NCG, window.Status(0));
                Assert.Contains("NCG Packaging error occured", window.Log);
                // The packager's Fail writes this reason to ./tmp.log, and the test expects it to
                // reach the window's log.
                Assert.Contains("Source file not found", window.Log);
            }
        }

        /// <summary>
        /// Each row gives the new failed pass, the earlier packResult and the expected result. HLS
        /// on Failed_NCG_DASH gives Failed.
        /// </summary>
        [Theory]
        [InlineData(DRMType.DASH, PackStatus.Ready, PackStatus.Failed_DASH)]
        [InlineData(DRMType.DASH, PackStatus.Failed_NCG, PackStatus.Failed_NCG_DASH)]
        [InlineData(DRMType.HLS, PackStatus.Ready, PackStatus.Failed_HLS)]
        [InlineData(DRMType.HLS, PackStatus.Failed_NCG, PackStatus.Failed_NCG_HLS)]
        [InlineData(DRMType.HLS, PackStatus.Failed_DASH, PackStatus.Failed_DASH_HLS)]
        [InlineData(DRMType.HLS, PackStatus.Failed_NCG_DASH, PackStatus.Failed)]
        [InlineData(DRMType.NCG, PackStatus.Ready, PackStatus.Failed)]
        public void UpdateFailedStatusCombinesTheEarlierFailure(DRMType type, PackStatus earlier, PackStatus combined)
        {
            using (VelroVel form = new VelroVel())
            {
                // Only packResult matters here, read at index 0.
                form.totalFileList.Add(new FileListForPackaging { packResult = earlier });
                Assert.Equal(combined, new QuaneRex { _mainForm = form }.UpdateFailedStatus(type, 0));
            }
        }
    }
}
