/*
 * Starts PRILETRA.exe under mono as a child process, with its cameras set through
 * EOS_STANDIN_CAMERAS, and waits for "Server started" on its standard output before it connects a
 * WebSocket client to /camera. Messages on that socket go into a blocking queue that Next reads in
 * arrival order; Send pairs one command with the next answer. Typed lines go to standard input,
 * and WaitForOutput polls the captured output. Parallel tests are switched off because every run
 * shares port 8080 and savepath.txt in the output folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using OpenCvSharp;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRILETRA.Tests
{
    // One PRILETRA.exe under mono, started from the output folder with two stand-in cameras,
    // and a client on ws://127.0.0.1:8080/camera that collects its answers.
    public class ProgramRun : IDisposable
    {
        private const string Cameras = "Canon EOS R5=012345678901;Canon EOS 90D=098765432109";
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>
        /// A fresh random folder under the temp path for each run, so photo numbering starts anew;
        /// Dispose deletes it with its contents.
        /// </summary>
        public readonly string SavePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();
        private readonly BlockingCollection<string> answers = new BlockingCollection<string>();
        private readonly WebSocket camera = new WebSocket("ws://127.0.0.1:8080/camera");

        private static readonly string savePathFile = Path.Combine(Folder, "savepath.txt");

        public ProgramRun(string cameraSN, bool savePathInFile = false)
        {
            // Deleting a missing file does not throw; this clears a file left by an earlier run,
            // so the program finds savepath.txt only when this run writes it.
            File.Delete(savePathFile);
            if (savePathInFile)
            {
                File.WriteAllText(savePathFile, SavePath);
            }
            // With savePathInFile the -savepath argument is left out, so the folder can only come
            // from savepath.txt.
            var info = new ProcessStartInfo("mono", "PRILETRA.exe -camerasn " + cameraSN + (savePathInFile ? "" : " -savepath " + SavePath))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["EOS_STANDIN_CAMERAS"] = Cameras;
            Process = Process.Start(info);
            // Output lines arrive on another thread, so appends and the reads in WaitForOutput
            // share one lock.
            Process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            Process.BeginOutputReadLine();
            try
            {
                WaitForOutput("Server started");
                // The handler is attached before Connect, so no message sent as the socket opens
                // is lost.
                camera.OnMessage += (sender, e) => answers.Add(e.Data);
                camera.Connect();
            }
            catch
            {
                // The caller never gets the object when the constructor throws, so it must kill
                // the process itself.
                Dispose();
                throw;
            }
        }

        public static string Answer(string action, string result, string message)
        {
            return JsonConvert.SerializeObject(new { action, result, message });
        }

        public void Post(string command)
        {
            camera.Send(command);
        }

        public string Send(string command)
        {
            Post(command);
            return Next();
        }

        public string Next()
        {
            // Each answer is taken once; an extra answer left unread shifts every later Send by
            // one.
            Assert.True(answers.TryTake(out var answer, Wait), "no answer on /camera");
            return answer;
        }

        public static void AssertJpeg(byte[] bytes)
        {
            Assert.True(bytes[0] == 0xFF && bytes[1] == 0xD8, "not a JPEG");
            using (Mat image = Cv2.ImDecode(bytes, ImreadModes.Color))
            {
                Assert.False(image.Empty());
            }
        }

        public void Type(string line)
        {
            Process.StandardInput.WriteLine(line);
        }

        public void WaitForOutput(string line)
        {
            // Adding the newline makes the text match only where a line ends with it; "Server
            // started" inside a longer line does not count.
            Assert.True(SpinWait.SpinUntil(() => { lock (output) { return output.ToString().Contains(line + Environment.NewLine); } }, Wait), "no output " + line);
        }

        public void Dispose()
        {
            camera.Close();
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.WaitForExit(15000);
            File.Delete(savePathFile);
            Directory.Delete(SavePath, true);
        }
    }
}
