// Stand-in for CanonAPI of EOSDigital, the wrapper of Canon's EDSDK (a device SDK, not rebuilt here).
// The connected cameras come from EOS_STANDIN_CAMERAS: "Product name=serial" pairs separated by ';'.
// Unset means one camera, empty means none; no camera is added while the program runs.
using System;
using System.Collections.Generic;

namespace EOSDigital.API
{
    public class CanonAPI
    {
        public event Action<CanonAPI> CameraAdded;

        private readonly List<Camera> cameras = new List<Camera>();

        public CanonAPI()
        {
            var pairs = Environment.GetEnvironmentVariable("EOS_STANDIN_CAMERAS") ?? "Canon EOS Stand-in=000000000001";
            foreach (var pair in pairs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                cameras.Add(new Camera(parts[0].Trim(), parts[1].Trim()));
            }
        }

        public List<Camera> GetCameraList()
        {
            return new List<Camera>(cameras);
        }
    }
}
