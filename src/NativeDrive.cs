/*
 * Asks Windows whether the physical disk with a given index, opened as \\.\PhysicalDriveN, is
 * fixed rather than removable or hot-pluggable, answering false whenever the disk cannot be opened
 * or the query fails. The handle is always closed, and the reply check is split out so it can be
 * run on a plain buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace AlvaRio.SellerChecker
{
    internal static class NativeDrive
    {
        private const uint FileShareReadWrite = 0x00000003;
        private const uint OpenExisting = 3;
        private const uint IoctlStorageGetHotplugInfo = 0x002D0C14;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint code, IntPtr input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        internal static bool IsFixed(int number)
        {
            // Access 0 opens the device only for queries such as this control code, so no read or
            // write rights are needed.
            var handle = CreateFileW("\\\\.\\PhysicalDrive" + number, 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // CreateFileW reports failure as INVALID_HANDLE_VALUE (-1); zero is refused as well.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1)) return false;
            try
            {
                var info = new byte[8];
                uint returned;
                return DeviceIoControl(handle, IoctlStorageGetHotplugInfo, IntPtr.Zero, 0, info, (uint)info.Length, out returned, IntPtr.Zero) && IsFixedFlags(info, (int)returned);
            }
            finally { CloseHandle(handle); }
        }

        internal static bool IsFixedFlags(byte[] info, int returned)
        {
            // The STORAGE_HOTPLUG_INFO reply is a 32-bit size followed by the MediaRemovable,
            // MediaHotplug and DeviceHotplug flag bytes, and the disk counts as fixed only if all
            // 8 bytes arrived and all three flags are clear. For example, 08 00 00 00 00 00 00 01
            // passes because byte 7 is not checked.
            return returned >= 8 && BitConverter.ToUInt32(info, 0) >= 8 && info[4] == 0 && info[5] == 0 && info[6] == 0;
        }
    }
}
