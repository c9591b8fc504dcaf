using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace EVRARO.Shot;

/// <summary>Sends files and folders to the Windows recycle bin instead of deleting them.</summary>
public static class RecycleBin
{
    /// <summary>Throws <see cref="IOException"/> when it can't, and <see cref="OperationCanceledException"/> when the user says no.</summary>
    public static void Send(string path)
    {
        if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }
}
