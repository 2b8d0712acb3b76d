/*
 * Holds the display name and serial number of one connected camera, as reported to socket clients.
 */
namespace PRILETRA
{
    internal class CameraModels
    {
        public string CameraName { get; set; }
        public string CameraSN { get; set; }
    }
}
