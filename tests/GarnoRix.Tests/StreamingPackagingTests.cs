/*
 * Checks the DASH and HLS passes, per file and adaptive, on real media that Window.Media makes
 * with ffmpeg. Other tests cover how chained passes combine failures, track splitting and cleanup,
 * and a tool that writes heavily to its error stream. The rest cover refusals: a batch with an
 * already packaged file, a kept DASH folder and a missing site ID. A final test covers the text
 * helpers.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static GarnoRix.VelroVel;

namespace GarnoRix.Tests
{
    public class StreamingPackagingTests
    {
        [Fact]
        public void DashPerFileWritesEncryptedTracksAndAManifest()
        {
            using (Window window = new Window())
            {
                window.Start(dash: true, files: window.Media("clip.mp4"));

                Assert.Equal(PackStatus.Succeed, window.Status(0));
                // The cenc:default_KID attribute in the manifest shows the content was packaged
                // with a key.
                Assert.Contains("cenc:default_KID", File.ReadAllText(window.Out("DASH_clip/stream.mpd")));
                Assert.True(File.Exists(window.Out("DASH_clip/video-1.mp4")) && File.Exists(window.Out("DASH_clip/audio-1.mp4")));
                // The NCG pass runs before DASH, so its package exists too.
                Assert.True(File.Exists(window.Out("clip.mp4.ncg")));
                Assert.Contains(window.Text("MsgNotifyFinish"), window.Messages);
            }
        }

        [Fact]
        public void DashAdaptivePutsAllFilesIntoOneSet()
        {
            using (Window window = new Window())
            {
                window.Start(dash: true, adaptive: true, files: new[] { window.Media("first.mp4"), window.Media("second.mp4") });

                Assert.Equal(new[] { PackStatus.Succeed, PackStatus.Succeed }, window.Statuses);
                // The set's folder is named after the first file. The second file's tracks appear
                // in the first file's manifest.
                Assert.Contains("video-2.mp4", File.ReadAllText(window.Out("DASH_first/stream.mpd")));
                // The test pins the folder to exactly five files.
                Assert.Equal(5, Directory.GetFiles(window.Out("DASH_first")).Length);
                Assert.False(Directory.Exists(window.Out("DASH_second")));
            }
        }

        [Fact]
        public void HlsPerFileWritesPlaylistsWithSessionKeys()
        {
            using (Window window = new Window())
            {
                window.Start(hls: true, files: window.Media("clip.mp4"));

                Assert.Equal(PackStatus.Succeed, window.Status(0));
                Assert.Contains("media-1/stream.m3u8", File.ReadAllText(window.Out("HLS_clip/master.m3u8")));
                string playlist = File.ReadAllText(window.Out("HLS_clip/media-1/stream.m3u8"));
                Assert.Contains("#EXT-X-SESSION-KEY", playlist);
                // The key URI carries the content id, the source file name without its extension.
                Assert.Contains("skd://clip", playlist);
                // The key is given once per playlist as a session key, not on segments.
                Assert.DoesNotContain("#EXT-X-KEY", playlist);
            }
        }

        [Fact]
        public void HlsAdaptivePutsAllFilesIntoOneSet()
        {
            using (Window window = new Window())
            {
                window.Start(hls: true, adaptive: true, files: new[] { window.Media("first.mp4"), window.Media("second.mp4") });

                Assert.Equal(new[] { PackStatus.Succeed, PackStatus.Succeed }, window.Statuses);
                Assert.Contains("#EXT-X-SESSION-KEY", File.ReadAllText(window.Out("HLS_first/media-2/stream.m3u8")));
                Assert.False(Directory.Exists(window.Out("HLS_second")));
            }
        }

        [Fact]
        public void ChainedPassesCombineTheFailuresOfAFile()
        {
            using (Window window = new Window())
            {
                // The AVI packages under NCG but fails both streaming passes, which the table
                // combines into Failed_DASH_HLS.
                window.Start(dash: true, hls: true, files: new[] { window.Media("clip.mp4"), window.Media("movie.avi") });

                Assert.Equal(PackStatus.Succeed, window.Status(0));
                Assert.Equal(PackStatus.Failed_DASH_HLS, window.Status(1));
                Assert.Contains("Unsupported format for DASH packaging", window.Log);
                Assert.True(File.Exists(window.Out("DASH_clip/stream.mpd")) && File.Exists(window.Out("HLS_clip/master.m3u8")));
                Assert.True(File.Exists(window.Out("movie.avi.ncg")));
            }
        }

        [Fact]
        public void TracksAreSplitIntoOutputAndDeletedAgain()
        {
            using (Window window = new Window())
            {
                QuaneRex packager = new QuaneRex { _mainForm = window.Form };

                string[] tracks = packager.SplitTracksByUsingDash(window.Media("clip.mp4"));

                // Two distinct track files must exist after splitting.
                Assert.Equal(2, tracks.Where(File.Exists).Distinct().Count());
                packager.DeleteSplitedFiles();
                // These relative paths resolve against the working directory, which Window sets to
                // the test's base directory.
                Assert.False(Directory.Exists("output") || File.Exists("fragmentFile.mp4"));
            }
        }

        [Fact]
        public void AToolThatFillsItsErrorPipeStillFinishes()
        {
            using (Window window = new Window())
            {
                QuaneRex packager = new QuaneRex { _mainForm = window.Form };

                // The tool writes 100000 bytes to stderr before printing. Running it on a task
                // leaves the UI thread free in Until to run the AddLog calls that Invoke waits on.
                Task run = Task.Run(() => packager.ProcessDifferenteProgram("python.exe", "-c \"import sys; sys.stderr.write('e' * 100000); print('tool done')\""));

                window.Until(() => run.IsCompleted);
                Assert.Contains("tool done", window.Log);
            }
        }

        [Fact]
        public void AnAdaptiveBatchWithAPackagedFileIsRefused()
        {
            using (Window window = new Window())
            {
                // The first run packages clip.mp4, while gone.mp4 fails because it does not exist.
                window.Start(files: new[] { Path.Combine(window.Folder, "gone.mp4"), window.Media("clip.mp4") });
                Assert.Equal(PackStatus.Succeed, window.Status(1));

                // With no new files given, this run works on the same two entries.
                window.Start(dash: true, adaptive: true);

                Assert.Equal(window.Text("MsgNotifyASNeeds"), window.Messages.Last());
                // The refusal comes before any packaging, so entry 0 shows Ready and no DASH
                // folder is made.
                Assert.Equal(PackStatus.Ready, window.Status(0));
                Assert.False(Directory.Exists(window.Out("DASH_gone")));
            }
        }

        [Fact]
        public void AnExistingDashFolderKeptByTheUserFailsThatFile()
        {
            using (Window window = new Window { Agree = false })
            {
                // An earlier DASH layout that the user chooses to keep.
                Directory.CreateDirectory(window.Out("DASH_clip"));
                foreach (string name in new[] { "audio.mp4", "video.mp4", "stream.mpd" })
                {
                    File.WriteAllText(window.Out("DASH_clip/" + name), "earlier");
                }

                window.Start(dash: true, files: window.Media("clip.mp4"));

                Assert.Equal(PackStatus.Failed_DASH, window.Status(0));
                Assert.Equal("earlier", File.ReadAllText(window.Out("DASH_clip/stream.mpd")));
            }
        }

        [Fact]
        public void WithoutASiteIdThereIsNoKeyAndDashFails()
        {
            using (Window window = new Window())
            {
                // An empty site ID means the packager gets no packaging information, so no DASH
                // folder is made.
                window.Start(dash: true, siteId: "", files: window.Media("clip.mp4"));

                Assert.Equal(PackStatus.Failed_DASH, window.Status(0));
                Assert.Contains("Failed to get packaging information from server", window.Log);
                Assert.False(Directory.Exists(window.Out("DASH_clip")));
            }
        }

        [Fact]
        public void TextHelpersEncodeEveryByteAndConvertCodePage949()
        {
            // Every byte is percent-encoded, even the letter A, and 한 becomes its three UTF-8
            // bytes ED 95 9C.
            Assert.Equal("%09%41%ED%95%9C", QuaneRex.encodingURI("\tA한"));
            // For this text, the result equals the input.
            Assert.Equal("한글", new QuaneRex().euckrToUTF8("한글"));
        }
    }
}
