// Stand-in for X-Plane's host part: what X-Plane does with a plugin (load it, send it messages, run
// its flight loops, click its menu), through the XPLM stand-in's own XPLMHost_* functions.
using System;
using System.Runtime.InteropServices;
using System.Text;
using XPlane10;

namespace XPlaneHost
{
    public static class XPLMHost
    {
        [DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPLMHost_Init(string xplaneFolder, int xplaneVersion);

        [DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPLMHost_LoadAircraft(string acfPath);

        [DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPLMHost_Run(float seconds, int sleepMsPerFrame);

        [DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPLMHost_ClickMenu(string itemName);

        [DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int XPLMHost_ReadOutput(byte[] buffer, int size);

        /// <summary>
        /// The lines that the XPLM stand-in printed since the last call.
        /// </summary>
        public static string ReadOutput()
        {
            var buffer = new byte[1 << 20];
            return Encoding.UTF8.GetString(buffer, 0, XPLMHost_ReadOutput(buffer, buffer.Length));
        }

        /// <summary>
        /// Makes the folder X-Plane's, starts the plugin with buffers of X-Plane's size and enables
        /// it. Returns the name, signature and description that the plugin gave.
        /// </summary>
        public static string[] Start(string xplaneFolder, int xplaneVersion)
        {
            XPLMHost_Init(xplaneFolder, xplaneVersion);
            var buffers = new[] { Marshal.AllocHGlobal(256), Marshal.AllocHGlobal(256), Marshal.AllocHGlobal(256) };
            if (XPLMInterface.XPluginStart(buffers[0], buffers[1], buffers[2]) != 1)
                throw new InvalidOperationException("XPluginStart failed");
            var result = Array.ConvertAll(buffers, b => Marshal.PtrToStringAnsi(b));
            Array.ForEach(buffers, Marshal.FreeHGlobal);
            if (XPLMInterface.XPluginEnable() != 1)
                throw new InvalidOperationException("XPluginEnable failed");
            return result;
        }

        /// <summary>
        /// The user's aircraft loaded: XPLM_MSG_PLANE_LOADED for aircraft 0.
        /// </summary>
        public static void LoadAircraft(string acfPath)
        {
            XPLMHost_LoadAircraft(acfPath);
            XPLMInterface.XPluginReceiveMessage(0, XPLMMessageID.XPLM_MSG_PLANE_LOADED, IntPtr.Zero);
        }
    }
}
