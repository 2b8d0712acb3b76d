// Stand-in for a Canon EOS camera behind EOSDigital's Camera (a device, not rebuilt here).
// It draws its live-view frames (as BMP) and its photos (as JPEG) with OpenCV.
// A device call on a closed session throws, as the SDK reports an error.
using EOSDigital.SDK;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EOSDigital.API
{
    public class CameraValue
    {
    }

    public class DownloadInfo
    {
        public string FileName { get; set; }

        internal bool Finished;
    }

    public class CameraFileEntry
    {
        internal readonly List<string> Files = new List<string>();
    }

    public class Camera
    {
        public event Action<Camera, Stream> LiveViewUpdated;
        public event Action<Camera, DownloadInfo> DownloadReady;
        public event Action<object, int> ProgressChanged;
        public event Action<Camera> CameraHasShutdown;

        public bool SessionOpen { get; private set; }
        public bool IsLiveViewOn { get; private set; }

        private readonly string productName;
        private readonly string serial;
        private readonly CameraFileEntry card = new CameraFileEntry();
        private SaveTo saveTo = SaveTo.Camera;
        private bool uiLocked;
        private int shutterButton;
        private int bytesPerSector;
        private int freeClusters;
        private int photoCount;
        private Thread liveViewThread;

        internal Camera(string productName, string serial)
        {
            this.productName = productName;
            this.serial = serial;
        }

        #region   Session   #
        /// <summary>
        /// Only a flag is set and no device session is opened, unlike EOSDigital, which opens an
        /// EDSDK session with the camera.
        /// </summary>
        public void OpenSession()
        {
            SessionOpen = true;
        }

        public void CloseSession()
        {
            EndLiveView();
            SessionOpen = false;
        }

        private void CheckSession()
        {
            if (!SessionOpen)
            {
                throw new InvalidOperationException("SESSION_NOT_OPEN");
            }
        }
        #endregion

        #region   Settings and commands   #
        public string GetStringSetting(PropertyID propID, int inParam)
        {
            CheckSession();
            switch (propID)
            {
                case PropertyID.ProductName:
                    return productName;
                case PropertyID.BodyIDEx:
                    return serial;
                default:
                    throw new NotSupportedException("PROPERTY_UNAVAILABLE");
            }
        }

        public void SetSetting(PropertyID propID, int value)
        {
            CheckSession();
            if (propID == PropertyID.SaveTo)
            {
                saveTo = (SaveTo)value;
            }
            else if (propID == PropertyID.Evf_OutputDevice)
            {
                if ((value & (int)EvfOutputDevice.PC) == 0)
                {
                    EndLiveView();
                }
                else if (!IsLiveViewOn)
                {
                    IsLiveViewOn = true;
                    liveViewThread = new Thread(SendLiveView) { IsBackground = true };
                    liveViewThread.Start();
                }
            }
        }

        /// <summary>
        /// The command argument is ignored and nothing reaches a device; only inParam is kept,
        /// whereas EOSDigital sends the command to the camera through EDSDK.
        /// </summary>
        public void SendCommand(CameraCommand command, int inParam)
        {
            CheckSession();
            shutterButton = inParam;
        }

        /// <summary>
        /// Only a flag is stored here, while EOSDigital sends a UI lock or unlock command to the
        /// camera.
        /// </summary>
        public void UILock(bool lockState)
        {
            CheckSession();
            uiLocked = lockState;
        }

        /// <summary>
        /// The values are only stored, whereas EOSDigital hands them to EDSDK so that the camera is
        /// told the host's free space.
        /// </summary>
        public void SetCapacity(int bytesPerSector, int numberOfFreeClusters)
        {
            CheckSession();
            this.bytesPerSector = bytesPerSector;
            freeClusters = numberOfFreeClusters;
        }
        #endregion

        #region   Live view   #
        public void StopLiveView(bool LVOff)
        {
            CheckSession();
            EndLiveView();
        }

        // Returns once the last frame has been handed on, as the camera sends none after the call.
        private void EndLiveView()
        {
            IsLiveViewOn = false;
            if (liveViewThread != null && liveViewThread != Thread.CurrentThread)
            {
                liveViewThread.Join();
            }
        }

        private void SendLiveView()
        {
            for (int frameNumber = 1; IsLiveViewOn; frameNumber++)
            {
                using (Mat frame = Draw(640, 480, "live view " + frameNumber))
                using (var stream = new MemoryStream(frame.ToBytes(".bmp")))
                {
                    LiveViewUpdated?.Invoke(this, stream);
                }
                Thread.Sleep(100);
            }
        }
        #endregion

        #region   Photos and card   #
        public void TakePhotoShutter()
        {
            CheckSession();
            var info = new DownloadInfo { FileName = $"IMG_{++photoCount:D4}.JPG" };
            if ((saveTo & SaveTo.Camera) != 0)
            {
                card.Files.Add(info.FileName);
            }
            if ((saveTo & SaveTo.Host) != 0)
            {
                new Thread(() =>
                {
                    Thread.Sleep(500); // exposure and processing, as a camera takes before the photo is ready
                    DownloadReady?.Invoke(this, info);
                }) { IsBackground = true }.Start();
            }
        }

        public void DownloadFile(DownloadInfo Info, string directory)
        {
            CheckSession();
            if (Info.Finished)
            {
                throw new InvalidOperationException("INVALID_HANDLE");
            }
            Info.Finished = true;
            using (Mat photo = Draw(1280, 960, Info.FileName))
            {
                File.WriteAllBytes(Path.Combine(directory, Info.FileName), photo.ToBytes(".jpg"));
            }
            ProgressChanged?.Invoke(this, 100);
        }

        public void CancelDownload(DownloadInfo Info)
        {
            Info.Finished = true;
        }

        public CameraFileEntry[] GetAllVolumes()
        {
            CheckSession();
            return new[] { card };
        }

        public void DeleteFiles(params CameraFileEntry[] files)
        {
            CheckSession();
            foreach (var volume in files)
            {
                volume.Files.Clear();
            }
        }

        private Mat Draw(int width, int height, string text)
        {
            var image = new Mat(height, width, MatType.CV_8UC3, new Scalar(60, 60, 60));
            Cv2.PutText(image, productName + " " + serial, new Point(20, 50), HersheyFonts.HersheySimplex, 1, Scalar.White, 2);
            Cv2.PutText(image, text, new Point(20, 100), HersheyFonts.HersheySimplex, 1, Scalar.White, 2);
            return image;
        }
        #endregion
    }
}
