using System.Runtime.InteropServices;

namespace PelteVia.IO;

public static partial class FileStreamExtensions
{
    /// <summary>
    /// The number that tells the open file apart from every other on its volume (on Windows the volume
    /// serial and file index); elsewhere a hash of its full path.
    /// </summary>
    public static ulong GetNodeIdentifier(this FileStream fileStream)
    {
        if (OperatingSystem.IsWindows() && GetFileInformationByHandle(fileStream.SafeFileHandle, out var info))
            return ((ulong)info.VolumeSerialNumber << 32) ^ (((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);

        return (ulong)StringComparer.Ordinal.GetHashCode(Path.GetFullPath(fileStream.Name));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out ByHandleFileInformation info);
}
