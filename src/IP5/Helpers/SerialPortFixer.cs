namespace IDEA.Comm.IP5.Helpers
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Prepares a serial port before it is opened. On Windows a driver's DCB can carry the fAbortOnError flag:
    /// while it is set, one line error makes the driver fail every later read and write until the error is cleared.
    /// </summary>
    public static class SerialPortFixer
    {
        private const uint GENERIC_READ_WRITE = 0xC0000000;
        private const uint OPEN_EXISTING = 3;
        private const uint ABORT_ON_ERROR = 1u << 14; // fAbortOnError bit of the DCB's flags word

        /// <summary>
        /// Device control block, as kernel32 lays it out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Dcb
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;
        }

        /// <summary>
        /// Clears any pending comm error and the fAbortOnError flag of the named port. Elsewhere than on Windows there is no such flag, and it returns.
        /// </summary>
        /// <param name="portName">name of the serial port, e.g. COM3</param>
        /// <exception cref="Win32Exception">A kernel32 call failed.</exception>
        public static void Execute(string portName)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            using SafeFileHandle handle = CreateFile(@"\\.\" + portName, GENERIC_READ_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception();
            }

            Dcb dcb = new() { DCBlength = (uint)Marshal.SizeOf<Dcb>() };
            if (!ClearCommError(handle, out _, IntPtr.Zero) || !GetCommState(handle, ref dcb))
            {
                throw new Win32Exception();
            }

            dcb.Flags &= ~ABORT_ON_ERROR;
            if (!SetCommState(handle, ref dcb))
            {
                throw new Win32Exception();
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ClearCommError(SafeFileHandle file, out uint errors, IntPtr comStat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommState(SafeFileHandle file, ref Dcb dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommState(SafeFileHandle file, ref Dcb dcb);
    }
}
