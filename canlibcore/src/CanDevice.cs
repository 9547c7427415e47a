/*
 * Picks the CAN device implementation that matches the running operating system and passes the
 * optional device name on to it.
 */
using System;

namespace de.fenletec.canlibcore
{
    public static class CanDevice
    {
        public static ICanDevice Create(string device = null)
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                    return new windows.peak.PeakCanWindows(device);
                case PlatformID.Unix:
                    return new Linux.socketcan.SocketCan(device);
                default:
                    // Platforms other than Win32NT and Unix fail here with an exception instead of
                    // returning null.
                    throw new PlatformNotSupportedException($"Can library does not (yet) support platform {Environment.OSVersion.Platform}!");
            }
        }
    }
}
