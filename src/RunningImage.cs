/*
 * Opens a program file for reading only after asking Windows whether it is the same file as the
 * image of the running process. The file is mapped as data, one byte of it is viewed, and that
 * view is compared with the main module. A mismatch throws; any other failure of the check is
 * logged and the file is still returned. The file stays shut to writers while the stream is open.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace QuaraTra;

/// <summary>Is a program file the one QuaraTra is running from? Comparing our own image with the file mapped as data says.</summary>
internal static class RunningImage
{
    const int NotTheSame = unchecked((int)0xC00000D4); // STATUS_NOT_SAME_DEVICE

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern nint GetModuleHandleW(string? module);

    [DllImport("ntdll.dll", ExactSpelling = true)]
    static extern int NtAreMappedFilesTheSame(nint mappedAsImage, nint mappedAsFile);

    /// <summary>Does this answer from NtAreMappedFilesTheSame say the file is not the one running?</summary>
    internal static bool Replaced(int status) => status == NotTheSame;

    /// <summary>Open <paramref name="path"/> for reading, refusing it when it is not the program that is running.</summary>
    public static FileStream Open(string path)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); // others may read, but not write, while it is open
        try
        {
            using var map = MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, leaveOpen: true);
            using var view = map.CreateViewAccessor(0, 1, MemoryMappedFileAccess.Read);
            // GetModuleHandleW with null gives the main executable's module, which is the image
            // side of the comparison.
            var status = NtAreMappedFilesTheSame(GetModuleHandleW(null), view.SafeMemoryMappedViewHandle.DangerousGetHandle());
            if (Replaced(status))
                throw new IOException(path + " isn't the program that is running: it was replaced after that started");
            // Zero is success; any other status neither proves nor disproves a match.
            if (status != 0) Log.Write($"Could not check that {path} is the running program (0x{status:X8}): going on with it");
            // The caller owns the stream from here; on any throw above, it is disposed instead.
            return file;
        }
        catch { file.Dispose(); throw; }
    }
}
