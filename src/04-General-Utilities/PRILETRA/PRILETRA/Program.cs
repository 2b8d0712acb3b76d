/*
 * Console host that drives one Canon camera through the EOSDigital wrapper and exposes it to local
 * WebSocket clients. Main reads the save folder and command-line options, starts
 * CameraSocketServer, binds a camera, then reads console commands until "exit". Text commands from
 * /camera clients arrive separately in _wssv_Camera_MessageReceived and are answered with JSON
 * broadcasts. Live-view images flow from LiveViewUpdated into JPEG bytes for /video clients and,
 * while recording is armed, into an MP4 writer guarded by LvLock. Photos are saved to the host, so
 * each shot comes back through DownloadReady, which stores it under savePath and announces the
 * file name. All state is static and shared by the console loop, socket handlers and camera
 * events.
 */
using EOSDigital.API;
using EOSDigital.SDK;
using Newtonsoft.Json;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using WebSocketSharp.Server;
using Timer = System.Threading.Timer;

namespace PRILETRA
{
    class Program
    {
        private static WebSocketServer wssv;
        static CanonAPI APIHandler;
        /// <summary>
        /// The camera every command acts on. It is set only by RefreshCamera when a body matches
        /// cameraSN, and it keeps its old value when a later refresh finds no match.
        /// </summary>
        static Camera MainCamera;
        static CameraValue[] AvList;
        static CameraValue[] TvList;
        static CameraValue[] ISOList;
        /// <summary>
        /// Replaced on every refresh or listing by a fresh enumeration from the SDK.
        /// </summary>
        static List<Camera> CamList;

        static System.Drawing.Bitmap Evf_Bmp;

        static int LVBw;
        static int LVBh;
        static int w;
        static int h;

        static float LVBratio;
        static float LVration;

        static byte[] waitFrame;

        static int ErrCount;

        static bool IsInit = false;

        /// <summary>
        /// Held around the shutter command and around each download, so the two never overlap.
        /// </summary>
        static object ErrLock = new object();
        /// <summary>
        /// Guards isRecording and videoWriter between the live-view handler and StopRecord.
        /// </summary>
        static object LvLock = new object();

        /// <summary>
        /// Created with the class, so wait.jpeg is loaded and both endpoints are registered before
        /// Main uses it.
        /// </summary>
        static CameraSocketServer _wssv = new CameraSocketServer();

        /// <summary>
        /// Set by the "record" command. Once it is true, the live-view handler opens the writer on
        /// the next frame.
        /// </summary>
        static bool isRecording = false;
        static bool isManualShoot = false;

        static CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// True while a download is being handled, so overlapping DownloadReady events are
        /// cancelled instead of processed.
        /// </summary>
        static bool _isProcessing = false;

        /// <summary>
        /// Serial number to bind to, taken from -camerasn; the value "all" binds the first camera
        /// enumerated.
        /// </summary>
        static string cameraSN;
        static int cameraISO;
        static float cameraAperture;
        static float cameraShutterSpeed;


        static VideoWriter videoWriter;

        /// <summary>
        /// Folder for photos and recordings; read from savepath.txt, then replaced by -savepath
        /// when that is given.
        /// </summary>
        static string savePath;

        /// <summary>
        /// Entry point: wires camera hot-plug, reads options, starts the socket server, binds a
        /// camera, then runs a blocking console loop.
        /// </summary>
        [Obsolete]
        static void Main(string[] args)
        {

            APIHandler = new CanonAPI();
            APIHandler.CameraAdded += APIHandler_CameraAdded;
            // Read before the arguments are parsed, so a -savepath argument overrides the file.
            savePath = ReadSavePath();

            //foreach args
            Console.WriteLine("savepath: " + savePath);
            // Each flag takes the next argument as its value. A number that fails to parse becomes
            // -1, so "-cameraiso abc" sets cameraISO to -1. Values and unknown arguments simply
            // fall through the switch.
            for(int i=0; i<args.Length; i++)
            {
                switch(args[i])
                {
                    case "-camerasn":
                        cameraSN = args[i + 1];
                        break;
                    case "-cameraiso":
                        cameraISO = int.TryParse(args[i + 1], out int iso) ? iso : -1;
                        break;
                    case "-cameraaperture":
                        cameraAperture = float.TryParse(args[i + 1], out float aperture) ? aperture : -1;
                        break;
                    case "-camerashutterspeed":
                        cameraShutterSpeed = float.TryParse(args[i + 1], out float shutterspeed) ? shutterspeed : -1;
                        break;
                    case "-savepath":
                        savePath = args[i + 1];
                        break;
                }
            }

            Console.WriteLine("savepath: " + savePath);

            //init ws
            if (_wssv.StartServer())
            {
                Console.WriteLine("Server started");
                // Socket commands are wired only when this call started the server.
                _wssv.Camera_MessageReceived += _wssv_Camera_MessageReceived;
            }
            else
            {
                Console.WriteLine("Server failed to start");
            }

            // Binds a camera once at startup; later connections are picked up through CameraAdded.
            RefreshCamera();

            while (true)
            {
                // Console commands reuse the same camera helpers as the socket commands, but send
                // no socket replies.
                var cmd = Console.ReadLine();
                switch (cmd)
                {
                    case "refresh":
                        RefreshCamera();
                        break;
                    case "op":
                        break;
                    case "unlock":
                        UILockCam(false);
                        Console.WriteLine("uiunlock");
                        break;
                    case "lock":
                        UILockCam(true);
                        Console.WriteLine("uilock");
                        break;
                    case "tp":
                        TakePhoto();
                        break;
                    case "lv":
                        StartLiveView();
                        if (MainCamera != null)
                        {
                            // Removing the handler before adding it keeps a single subscription,
                            // however many times "lv" is entered.
                            MainCamera.LiveViewUpdated -= MainCamera_LiveViewUpdated;
                            MainCamera.LiveViewUpdated += MainCamera_LiveViewUpdated;
                        }
                        break;
                    case "stoplv":
                        StopLiveView();
                        break;
                    case "start":
                        if (_wssv.IsServerStarted)
                        {
                            Console.WriteLine("SERVER ALREADY STARTED");
                            break;
                        }
                        else
                        {
                            break;
                        }
                    case "exit":
                        Console.WriteLine("FFFFFF");
                        return;
                }
            }
        }

        /// <summary>
        /// Handles one /camera text command and answers every command client through SendError,
        /// always with action "camera".
        /// </summary>
        private static void _wssv_Camera_MessageReceived(object sender, string e)
        {
            try
            {
                // Case and surrounding whitespace are ignored, so " TakePhoto " matches
                // "takephoto".
                var cmd = e.ToLower().Trim();
                // Every command except listcam needs an open session. If there is none, one
                // refresh is tried, and the command ends with "camera not found" if that refresh
                // fails.
                if (cmd != "listcam" && (MainCamera == null || !MainCamera.SessionOpen))
                {
                    var isOk = RefreshCamera();
                    if (!isOk)
                    {
                        _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "camera not found");
                        return;
                    }
                }
                switch (cmd)
                {
                    case "listcam":
                        // The camera list is a JSON string placed inside the message field, so
                        // clients decode it twice.
                        _wssv.SendError("camera", ErrorJson.ResultStatus.Success, JsonConvert.SerializeObject(ListCamera()));
                        break;
                    case "check":
                        if (MainCamera == null || !MainCamera.SessionOpen)
                        {
                            var isCheckOk = RefreshCamera();
                            if (!isCheckOk)
                            {
                                _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "camera not found");
                                return;
                            }
                            else
                            {
                                _wssv.SendError("camera", ErrorJson.ResultStatus.Success, "camera online");
                            }
                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, "camera online");
                        }
                        break;

                    case "record":
                        // Recording only arms the flag; the file is created by
                        // MainCamera_LiveViewUpdated on the next frame, so live view must be
                        // running.
                        if (IsLiveViewOn())
                        {
                            if (isRecording)
                            {
                                _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "Already recording");
                            }
                            else
                            {
                                if (videoWriter != null && videoWriter.IsOpened())
                                {
                                    _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "Recording already started");
                                    return;
                                }
                                else
                                {
                                    isRecording = true;
                                    _wssv.SendError("camera", ErrorJson.ResultStatus.Success, "Recording started");
                                }
                            }
                        }
                        else
                        {
                            // Clears the flag so no recording starts when live view later comes
                            // back.
                            isRecording = false;
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "LiveView is OFF");
                        }
                        break;
                    case "stoprecord":
                        // Reports success whether or not a recording was actually open.
                        StopRecord();
                        _wssv.SendError("camera", ErrorJson.ResultStatus.Success, "Recording stopped");
                        break;
                    case "focus":
                        var isFocusOk = AFCamera();
                        if (isFocusOk.Item1)
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, "AF started");
                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "AF not started");
                        }
                        break;
                    case "takephoto":
                        isManualShoot = false;
                        // Success means the shutter command went through. The image arrives later
                        // through MainCamera_DownloadReady, which sends its own "takephoto" reply
                        // carrying the file name.
                        var isOk = TakePhoto();
                        if (isOk)
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, "photo taken");
                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "photo not taken");
                        }
                        break;
                    case "startlv":
                        var isLvOk = StartLiveView();
                        // The handler is re-subscribed even when StartLiveView failed, and it is
                        // kept to one subscription by the remove-then-add pair.
                        MainCamera.LiveViewUpdated -= MainCamera_LiveViewUpdated;
                        MainCamera.LiveViewUpdated += MainCamera_LiveViewUpdated;
                        if (isLvOk.Item1)
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, isLvOk.Item2);

                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, isLvOk.Item2);
                        }
                        break;
                    case "stoplv":
                        var isStopLvOk = StopLiveView();
                        if (isStopLvOk.Item1)
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, isStopLvOk.Item2);
                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, isStopLvOk.Item2);
                        }
                        break;
                    case "unlock":
                        var isUnlockOk = UILockCam(false);
                        if (isUnlockOk.Item1)
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, isUnlockOk.Item2);
                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, isUnlockOk.Item2);
                        }
                        break;
                    case "lock":
                        var isLockOk = UILockCam(true);
                        if (isLockOk.Item1)
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Success, isLockOk.Item2);
                        }
                        else
                        {
                            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, isLockOk.Item2);
                        }
                        break;

                    case "devdel":
                        try
                        {
                            // Deletes the files on every volume of the camera; failures are
                            // swallowed and no reply is sent.
                            MainCamera.DeleteFiles(MainCamera.GetAllVolumes());
                        }
                        catch { }
                        break;

                    case "exit":
                        // Ends the whole process at once, including the socket server.
                        Environment.Exit(0);
                        break;
                    default:
                        _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "unknown command");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged here, so the client gets no reply for a command that
                // threw.
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Broadcasts the shutdown as a failure; MainCamera is not cleared, so the next command's
        /// SessionOpen check decides whether to refresh.
        /// </summary>
        private static void MainCamera_CameraHasShutdown(Camera sender)
        {
            _wssv.SendError("camera", ErrorJson.ResultStatus.Failure, "camera has shutdown");
        }

        /// <summary>
        /// Each live-view image arrives as an encoded stream. It is decoded to a Bitmap, converted
        /// to an OpenCV Mat, re-encoded as JPEG for the sockets, and also written to the video
        /// while recording is armed.
        /// </summary>
        private static void MainCamera_LiveViewUpdated(Camera sender, Stream img)
        {
            try
            {
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(img))
                using (Mat frame = BitmapConverter.ToMat(bitmap))
                {
                    if (!frame.Empty())
                    {
                        byte[] frameBytes = frame.ToBytes(".jpg");
                        // LvLock keeps StopRecord from releasing the writer between the open check
                        // and Write.
                        lock (LvLock)
                        {
                            if (isRecording)
                            {
                                if (videoWriter != null && videoWriter.IsOpened())
                                {
                                    videoWriter.Write(frame);
                                }
                                else
                                {
                                    // The first frame after arming opens record_NNN.mp4 at 24 fps,
                                    // sized to that frame. That frame only opens the writer and is
                                    // not written; writing starts with the next frame.
                                    videoWriter = new VideoWriter(Path.Combine(savePath, GenerateFileName(savePath)), FourCC.MP4V, 24, new OpenCvSharp.Size(frame.Width, frame.Height));
                                }
                            }
                        }

                        // Streaming happens outside LvLock, so socket sends do not hold up
                        // StopRecord.
                        _wssv.VideoStream(frameBytes);
                    }
                    else
                    {
                        
                        // A frame that decodes empty is replaced by the wait frame for each video
                        // client.
                        foreach (CameraSocketServer.VideoStreamer session in CameraSocketServer.VideoStreamer.ActiveSessions)
                        {
                            session.Context.WebSocket.Send(CameraSocketServer.waitFrame);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebinds whenever the SDK reports an added camera; errors are logged because this runs
        /// from an SDK event.
        /// </summary>
        private static void APIHandler_CameraAdded(CanonAPI sender)
        {
            try
            {
                RefreshCamera();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }


        #region   Camera   #
        /// <summary>
        /// Presses the shutter button to state 1, the half press in the Canon SDK, then returns it
        /// to 0 after 250 ms. This asks for autofocus without shooting. A true result means the
        /// commands were sent, not that focus was reached.
        /// </summary>
        private static Tuple<bool, string> AFCamera()
        {
            try
            {
                MainCamera.SendCommand(CameraCommand.PressShutterButton, 1);
                Thread.Sleep(250);
                MainCamera.SendCommand(CameraCommand.PressShutterButton, 0);
                return new Tuple<bool, string>(true, "AF started");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.Message);
            }
        }
        /// <summary>
        /// Enumerates connected cameras and opens a session on each in turn to read its BodyIDEx
        /// serial. It binds the first camera that equals cameraSN, or the first one of all when
        /// cameraSN is "all". Returns true only when a camera was bound; an empty list and a list
        /// with no match both give false. Cameras checked before the match keep their sessions
        /// open.
        /// </summary>
        private static bool RefreshCamera()
        {
            Console.WriteLine("looking camerasn " + cameraSN);
            if(CamList != null)
            {
                // Empties the old list before it is replaced by the new enumeration.
                CamList.Clear();
            }
            CamList = APIHandler.GetCameraList();
            //foreach
            foreach (var cam in CamList)
            {
                cam.OpenSession();
                var sn = cam.GetStringSetting(PropertyID.BodyIDEx, 0);

                if (cameraSN == "all" || cameraSN == sn)
                {
                    MainCamera = cam;
                    // ActivateCamera wires events and host saving on the newly bound camera.
                    ActivateCamera();
                    return true;
                }
            }

            if (CamList.Count == 0)
            {
                return false;
            }
            else if (MainCamera == null)
            {
                return false;
            }
            

            return false;
        }

        private static void MainCamera_ProgressChanged(object sender, int progress)
        {
            Console.WriteLine($"Downloading ... {progress}%");
        }

        /// <summary>
        /// Receives each photo the camera hands to the host and saves it under savePath.
        /// </summary>
        private static void MainCamera_DownloadReady(Camera sender, DownloadInfo Info)
        {
            // A download that arrives while another is being handled is cancelled on the camera,
            // not queued; the flag is checked outside ErrLock.
            if (_isProcessing)
            {
                Console.WriteLine("Event handler is already processing. Ignoring this event.");
                sender.CancelDownload(Info);
                return;
            }

            _isProcessing = true;
            try
            {
                lock (ErrLock)
                {
                    // The name is chosen before downloading. For example, it is photo_003.jpg when
                    // photo_001.jpg and photo_002.jpg already exist in savePath.
                    Info.FileName = GenerateFileNamePhoto(savePath);
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Console.WriteLine("Operation cancelled before starting download: " + Info.FileName);
                        return;
                    }
                    Console.WriteLine("Starting image download... " + Info.FileName);
                    // Any running recording is closed before the file is fetched.
                    StopRecord();
                    sender.DownloadFile(Info, savePath);
                    // The file name goes out with action "takephoto"; errors below use action
                    // "remote".
                    _wssv.SendError("takephoto", ErrorJson.ResultStatus.Success, Info.FileName);
                    // The pause runs while ErrLock is held, so a TakePhoto call also waits it out.
                    Thread.Sleep(500);
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Download cancelled: " + Info.FileName);
                sender.CancelDownload(Info);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                _wssv.SendError("remote", ErrorJson.ResultStatus.Failure, ex.Message);
            }
            finally
            {
                _isProcessing = false;
            }
        }
        /// <summary>
        /// Locks or unlocks the camera's own controls. On a "DEVICE_BUSY" error it sets the
        /// opposite state and then the requested one. The reply still returns false with the first
        /// error, even when that retry succeeds.
        /// </summary>
        private static Tuple<bool, string> UILockCam(bool isLock = false)
        {
            try
            {
                MainCamera.UILock(isLock);
                return new Tuple<bool, string>(true, $"UI locked = {isLock}");
            }
            catch (Exception ex)
            {
                if (ex.Message == "DEVICE_BUSY")
                {
                    try
                    {
                        MainCamera.UILock(!isLock);
                        MainCamera.UILock(isLock);
                    }
                    catch
                    {
                        return new Tuple<bool, string>(false, ex.Message);
                    }
                }
                return new Tuple<bool, string>(false, ex.Message);
            }
        }


        #endregion


        #region   Camera Controls   #
        /// <summary>
        /// Fires the shutter under ErrLock, so it waits while DownloadReady holds the same lock.
        /// Busy-device errors are not logged; any error returns false.
        /// </summary>
        private static bool TakePhoto()
        {
            try
            {
                lock (ErrLock)
                {
                    MainCamera.TakePhotoShutter();
                    return true;
                }

            }
            catch (Exception ex)
            {
                if (ex.Message != "DEVICE_BUSY")
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
                return false;
            }
        }
        /// <summary>
        /// Turns live view on by setting its output to the camera screen and the PC together, the
        /// bitwise OR of the two flags.
        /// </summary>
        private static Tuple<bool, string> StartLiveView()
        {
            try
            {
                MainCamera.SetSetting(PropertyID.Evf_OutputDevice, (int)EvfOutputDevice.TFT | (int)EvfOutputDevice.PC);
                return new Tuple<bool, string>(true, "LiveView started");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.Message);
            }
        }
        /// <summary>
        /// Stops live view, then ends any recording; if stopping throws, StopRecord is skipped.
        /// </summary>
        private static Tuple<bool, string> StopLiveView()
        {
            try
            {
                MainCamera.StopLiveView(true);
                StopRecord();
                return new Tuple<bool, string>(true, "LiveView stopped");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.Message);
            }
        }
        #endregion


        #region   Camera Event   #
        /// <summary>
        /// Opens MainCamera's session and re-subscribes each handler with remove-then-add, so
        /// repeated refreshes of the same camera never double them. It sets saving to the host, so
        /// each shot raises DownloadReady. It also reports host capacity to the camera, in
        /// 4096-byte units with int.MaxValue free. Errors are logged and may leave setup partly
        /// done.
        /// </summary>
        private static void ActivateCamera()
        {
            try
            {
                MainCamera.OpenSession();
                MainCamera.DownloadReady -= MainCamera_DownloadReady;
                MainCamera.DownloadReady += MainCamera_DownloadReady;
                MainCamera.ProgressChanged -= MainCamera_ProgressChanged;
                MainCamera.ProgressChanged += MainCamera_ProgressChanged;
                MainCamera.SetSetting(PropertyID.SaveTo, (int)SaveTo.Host);
                MainCamera.SetCapacity(4096, int.MaxValue);
                MainCamera.CameraHasShutdown -= MainCamera_CameraHasShutdown;
                MainCamera.CameraHasShutdown += MainCamera_CameraHasShutdown;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Logs the state event and its parameter to the console.
        /// </summary>
        private static void MainCamera_StateChanged(Camera sender, StateEventID eventID, int parameter)
        {
            Console.WriteLine(eventID);
            Console.WriteLine(parameter);
        }
        private static void MainCamera_ObjectChanged(Camera sender, ObjectEventID eventID, IntPtr reference)
        {
        }
        #endregion


        #region   Camera Utils   #

        /// <summary>
        /// Returns false on any exception, including when no camera is bound.
        /// </summary>
        private static bool IsLiveViewOn()
        {
            try
            {
                return MainCamera.IsLiveViewOn;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// Counts up from 1 until a free name is found: record_001.mp4, then record_002.mp4 if the
        /// first exists. D3 only pads to at least three digits, so record_999.mp4 is followed by
        /// record_1000.mp4. The existence check and the later file creation are separate steps.
        /// </summary>
        private static string GenerateFileName(string directoryPath)
        {
            string baseName = "record_";
            string extension = ".mp4";
            int fileCounter = 1;
            string fileName;

            do
            {
                fileName = $"{baseName}{fileCounter:D3}{extension}";
                fileCounter++;
            }
            while (File.Exists(Path.Combine(directoryPath, fileName)));

            return fileName;
        }

        /// <summary>
        /// Same numbering as GenerateFileName, using photo_NNN.jpg and checking only the given
        /// directory.
        /// </summary>
        private static string GenerateFileNamePhoto(string directoryPath)
        {
            string baseName = "photo_";
            string extension = ".jpg";
            int fileCounter = 1;
            string fileName;

            do
            {
                fileName = $"{baseName}{fileCounter:D3}{extension}";
                fileCounter++;
            }
            while (File.Exists(Path.Combine(directoryPath, fileName)));

            return fileName;
        }

        /// <summary>
        /// Returns the whole text of savepath.txt exactly as read, without trimming; returns null
        /// when the file is missing or cannot be read.
        /// </summary>
        private static string ReadSavePath()
        {
            try
            {
                if(File.Exists("savepath.txt"))
                {
                    return File.ReadAllText("savepath.txt");
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// Under LvLock, releases and drops the writer so the next recording gets a new file. It
        /// clears isRecording even when no writer was open.
        /// </summary>
        private static void StopRecord()
        {
            lock (LvLock)
            {
                if (videoWriter != null && videoWriter.IsOpened())
                {
                    videoWriter.Release();
                    videoWriter.Dispose();
                    videoWriter = null;
                }
                isRecording = false;
            }
        }

        #endregion

        #region   ws utils   #
        /// <summary>
        /// Replaces CamList with a fresh enumeration. It opens each camera's session just long
        /// enough to read ProductName and BodyIDEx, then closes it.
        /// </summary>
        private static List<CameraModels> ListCamera()
        {
            List<CameraModels> cameraList = new List<CameraModels>();
            CamList = APIHandler.GetCameraList();
            //foreach
            foreach (var cam in CamList)
            {
                cam.OpenSession();
                var name = cam.GetStringSetting(PropertyID.ProductName, 0);
                var sn = cam.GetStringSetting(PropertyID.BodyIDEx, 0);
                cameraList.Add(new CameraModels() { CameraName = name, CameraSN = sn });
                cam.CloseSession();
            }

            return cameraList;
        }

        #endregion
    }
}
