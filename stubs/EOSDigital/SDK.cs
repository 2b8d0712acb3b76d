// Stand-in for the EDSDK types of EOSDigital.SDK: only the members that PRILETRA uses.
using System;

namespace EOSDigital.SDK
{
    /// <summary>
    /// Numbered 0 to 3 here, unlike the property codes in EDSDK.
    /// </summary>
    public enum PropertyID
    {
        ProductName,
        BodyIDEx,
        SaveTo,
        Evf_OutputDevice
    }

    public enum CameraCommand
    {
        PressShutterButton
    }

    [Flags]
    public enum EvfOutputDevice
    {
        TFT = 1,
        PC = 2
    }

    public enum SaveTo
    {
        Camera = 1,
        Host = 2,
        Both = Camera | Host
    }

    public enum StateEventID
    {
    }

    public enum ObjectEventID
    {
    }
}
