/*
 * Declares P/Invoke entry points into xldl.dll and the two structures they marshal. XL_CreateTask
 * turns a filled DownTaskParam into a task handle, which XL_StartTask and XL_QueryTaskInfoEx take.
 * The query fills a DownTaskInfo with status, sizes, percent and speeds.
 */
using System;
using System.Runtime.InteropServices;

namespace WPFMusicDownload
{
    /// <summary>
    /// Xunlei's download engine, xldl.dll (a Windows DLL that goes beside the exe), laid out as
    /// its header xldl.h declares it.
    /// </summary>
    public static class XL
    {
        private const string Dll = "xldl.dll";

        /// <summary>
        /// Each bool return marshals as a four-byte Win32 BOOL, the default.
        /// </summary>
        [DllImport(Dll)]
        public static extern bool XL_Init();

        /// <summary>
        /// A class argument is passed as a pointer to a native copy; [In] copies nothing back.
        /// </summary>
        [DllImport(Dll)]
        public static extern IntPtr XL_CreateTask([In] DownTaskParam stParam);

        [DllImport(Dll)]
        public static extern bool XL_StartTask(IntPtr hTask);

        /// <summary>
        /// [In, Out] copies the native fields back into stTaskInfo; a class parameter defaults to
        /// [In] only, so without Out the results would be lost.
        /// </summary>
        [DllImport(Dll)]
        public static extern bool XL_QueryTaskInfoEx(IntPtr hTask, [In, Out] DownTaskInfo stTaskInfo);

        /// <summary>
        /// Read as an int from the native side; NOITEM is 0, TSC_ERROR 1, up to TSC_STOPPENDING 6.
        /// </summary>
        public enum DOWN_TASK_STATUS
        {
            NOITEM = 0,
            TSC_ERROR,
            TSC_PAUSE,
            TSC_DOWNLOAD,
            TSC_COMPLETE,
            TSC_STARTPENDING,
            TSC_STOPPENDING
        }

        /// <summary>
        /// Sequential Unicode layout whose field order and sizes must match the header: each
        /// ByValTStr is an inline UTF-16 array of SizeConst chars, e.g. szTaskUrl 2084 chars, 4168
        /// bytes, and longer strings are cut to fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DownTaskParam
        {
            public int nReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2084)]
            public string szTaskUrl;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2084)]
            public string szRefUrl;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
            public string szCookies;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szFilename;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szReserved0;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szSavePath;
            /// <summary>
            /// hReserved is pointer-sized, so every later offset differs between 32- and 64-bit
            /// processes.
            /// </summary>
            public IntPtr hReserved;
            public int bReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szReserved2;
            public int IsOnlyOriginal;
            public uint nReserved1;
            public int DisableAutoRename;
            public int IsResume;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
            public uint[] reserved = new uint[2048];
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DownTaskInfo
        {
            public DOWN_TASK_STATUS stat;
            public int fail_code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szFilename;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szReserved0;
            public long nTotalSize;
            public long nTotalDownload;
            public float fPercent;
            public int nReserved0;
            public int nSrcTotal;
            public int nSrcUsing;
            public int nReserved1;
            public int nReserved2;
            public int nReserved3;
            public int nReserved4;
            public long nReserved5;
            public long nDonationP2P;
            public long nReserved6;
            public long nDonationOrgin;
            public long nDonationP2S;
            public long nReserved7;
            public long nReserved8;
            public int nSpeed;
            public int nSpeedP2S;
            public int nSpeedP2P;
            /// <summary>
            /// I1 makes this a one-byte bool instead of the four-byte default.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bIsOriginUsable;
            public float fHashPercent;
            public int IsCreatingFile;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public uint[] reserved = new uint[64];
        }
    }
}
