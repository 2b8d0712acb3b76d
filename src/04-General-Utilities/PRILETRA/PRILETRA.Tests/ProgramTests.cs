/*
 * The tests drive a real PRILETRA run and compare every /camera answer as an exact JSON string
 * from Answer, so property order, case and wording must all match. CameraJobTests share one run
 * through an xUnit class fixture, so the camera, save folder and photo numbers carry over between
 * its tests, and each test that starts live view stops it again. ProgramRunTests build a run per
 * test, since those tests end the program, pick an unknown serial or take the save path from a
 * file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using OpenCvSharp;
using WebSocketSharp;
using Xunit;
using static PRILETRA.Tests.ProgramRun;

namespace PRILETRA.Tests
{
    // The /camera jobs, on one run that picks the second stand-in camera by its serial.
    public class CameraJobTests : IClassFixture<CameraJobTests.Run>
    {
        public class Run : ProgramRun
        {
            public Run() : base("098765432109")
            {
            }
        }

        private readonly Run run;

        public CameraJobTests(Run run)
        {
            this.run = run;
        }

        [Fact]
        public void CheckAnswersCameraOnline()
        {
            Assert.Equal(Answer("camera", "Success", "camera online"), run.Send("check"));
        }

        [Fact]
        public void TakePhotoSavesNumberedJpegs()
        {
            // Only this test in the fixture takes photos, so the first shot is photo_001 and the
            // second photo_002. Each takephoto gives two answers: the acknowledgment read by Send,
            // then the file name read by Next. The file is read at once, so that second answer
            // must come only after the JPEG is written.
            foreach (var name in new[] { "photo_001.jpg", "photo_002.jpg" })
            {
                Assert.Equal(Answer("camera", "Success", "photo taken"), run.Send("takephoto"));
                Assert.Equal(Answer("takephoto", "Success", name), run.Next());
                AssertJpeg(File.ReadAllBytes(Path.Combine(run.SavePath, name)));
            }
        }

        [Fact]
        public void VideoGetsWaitFrameThenLiveView()
        {
            var frames = new BlockingCollection<byte[]>();
            using (var video = new WebSocket("ws://127.0.0.1:8080/video"))
            using (Mat wait = Cv2.ImRead(Path.Combine(Folder, "wait.jpeg")))
            {
                video.OnMessage += (sender, e) => frames.Add(e.RawData);
                video.Connect();
                // Before live view starts, the first frame on /video must equal wait.jpeg as
                // OpenCV re-encodes it, byte for byte.
                Assert.True(frames.TryTake(out var waitFrame, Wait));
                Assert.Equal(wait.ToBytes(".jpg"), waitFrame);
                Assert.Equal(Answer("camera", "Success", "LiveView started"), run.Send("startlv"));
                Assert.True(frames.TryTake(out var liveFrame, Wait));
                Assert.NotEqual(waitFrame, liveFrame);
                AssertJpeg(liveFrame);
                // Started again, each live-view frame is still sent once.
                Assert.Equal(Answer("camera", "Success", "LiveView started"), run.Send("startlv"));
                // Drains the queue without waiting, so liveFrame ends as the newest frame
                // received.
                while (frames.TryTake(out liveFrame))
                {
                }
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(frames.TryTake(out var nextFrame, Wait));
                    Assert.NotEqual(liveFrame, nextFrame);
                    liveFrame = nextFrame;
                }
                Assert.Equal(Answer("camera", "Success", "LiveView stopped"), run.Send("stoplv"));
            }
        }

        [Fact]
        public void RecordSavesLiveViewAsMp4()
        {
            // Recording needs live view; without it the answer is a failure.
            Assert.Equal(Answer("camera", "Failure", "LiveView is OFF"), run.Send("record"));
            Assert.Equal(Answer("camera", "Success", "LiveView started"), run.Send("startlv"));
            Assert.Equal(Answer("camera", "Success", "Recording started"), run.Send("record"));
            // Stopped, recording can start again; a frame that came between may have begun record_001.
            Assert.Equal(Answer("camera", "Success", "Recording stopped"), run.Send("stoprecord"));
            Assert.Equal(Answer("camera", "Success", "Recording started"), run.Send("record"));
            Assert.Equal(Answer("camera", "Failure", "Already recording"), run.Send("record"));
            Thread.Sleep(2000);
            Assert.Equal(Answer("camera", "Success", "Recording stopped"), run.Send("stoprecord"));
            Assert.Equal(Answer("camera", "Success", "LiveView stopped"), run.Send("stoplv"));
            using (var video = new VideoCapture(Directory.GetFiles(run.SavePath, "record_*.mp4").Max()))
            using (var frame = new Mat())
            {
                Assert.True(video.Read(frame) && frame.Width == 640);
            }
        }

        [Fact]
        public void LockUnlockFocusAndUnknownCommand()
        {
            Assert.Equal(Answer("camera", "Success", "UI locked = True"), run.Send("lock"));
            Assert.Equal(Answer("camera", "Success", "UI locked = False"), run.Send("unlock"));
            Assert.Equal(Answer("camera", "Success", "AF started"), run.Send("focus"));
            Assert.Equal(Answer("camera", "Failure", "unknown command"), run.Send("hello"));
        }
    }

    // Jobs that need a run of their own: each ends the program.
    public class ProgramRunTests
    {
        [Fact]
        public void ListcamListsAllCamerasAndUnknownSerialIsNotFound()
        {
            using (var run = new ProgramRun("111111111111"))
            {
                // The unknown serial still lets the server start; listcam lists every camera from
                // EOS_STANDIN_CAMERAS in order as a JSON string inside the message, while check
                // fails.
                Assert.Equal(Answer("camera", "Success", "[{\"CameraName\":\"Canon EOS R5\",\"CameraSN\":\"012345678901\"},{\"CameraName\":\"Canon EOS 90D\",\"CameraSN\":\"098765432109\"}]"), run.Send("listcam"));
                Assert.Equal(Answer("camera", "Failure", "camera not found"), run.Send("check"));
                run.Type("lv");
                run.Type("start");
                // Typing start while the server runs must print SERVER ALREADY STARTED; lv is
                // typed first but its effect is not checked.
                run.WaitForOutput("SERVER ALREADY STARTED");
            }
        }

        [Fact]
        public void ExitOnCameraEndsProgram()
        {
            using (var run = new ProgramRun("012345678901"))
            {
                // Post, not Send, because the program may end without answering; once it has
                // exited, Dispose skips Kill.
                run.Post("exit");
                Assert.True(run.Process.WaitForExit(15000));
            }
        }

        [Fact]
        public void TypedCommandsWithSavePathFromFile()
        {
            // The serial "all", and the save path given only through savepath.txt.
            using (var run = new ProgramRun("all", true))
            {
                run.Type("refresh");
                foreach (var name in new[] { "photo_001.jpg", "photo_002.jpg" })
                {
                    // A typed tp yields only the takephoto answer with the file name on /camera,
                    // with no camera acknowledgment before it.
                    run.Type("tp");
                    Assert.Equal(Answer("takephoto", "Success", name), run.Next());
                    AssertJpeg(File.ReadAllBytes(Path.Combine(run.SavePath, name)));
                }
                run.Type("lock");
                run.WaitForOutput("uilock");
                run.Type("unlock");
                run.WaitForOutput("uiunlock");
                run.Type("start");
                run.WaitForOutput("SERVER ALREADY STARTED");
                run.Type("exit");
                // The program must print a line ending in FFFFFF on a typed exit before the
                // process ends within 15 seconds.
                run.WaitForOutput("FFFFFF");
                Assert.True(run.Process.WaitForExit(15000));
            }
        }
    }
}
