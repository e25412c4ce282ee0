using System;
using System.IO;
using System.Reflection;
using Shell32;

namespace WDUpdateUI
{
  public class Zip
  {
    /// <summary>
    /// Copy the contents of the Zip archive to the destination folder, replacing any existing folder.
    /// </summary>
    /// <param name="zipFilePath">The zip file path.</param>
    /// <param name="destinationFolder">The destination folder.</param>
    /// <param name="verify">Checks that every item of the archive exists in the destination folder after copying.</param>
    public static bool ExtractFromZipFile(string zipFilePath, string destinationFolder, bool verify = false)
    {
      var result = false;
      if (!File.Exists(zipFilePath)) return false;
      // The old folder is deleted before the archive is checked for content, so an empty or
      // unreadable archive still leaves an empty destination and returns false.
      if (Directory.Exists(destinationFolder)) Directory.Delete(destinationFolder, true);
      Directory.CreateDirectory(destinationFolder);

      Folder destinationNameSpace = GetShell32NameSpace(destinationFolder);
      Folder zipFileNameSpace = GetShell32NameSpace(zipFilePath);
      // NameSpace returns null for a path the shell cannot open as a folder, which covers both a
      // bad destination and a file it does not treat as an archive.
      if (destinationNameSpace == null || zipFileNameSpace == null) return false;

      FolderItems zipFileItems = zipFileNameSpace.Items();
      if (zipFileItems == null) return false;

      // An archive with no top-level items returns false even though nothing failed.
      if (zipFileItems.Count > 0)
      {
        // These flags suppress progress, overwrite prompts, folder-creation prompts and error
        // dialogs, so a failed copy shows nothing and only the wait below and verify can detect it.
        var options = (ushort)(FILEOP_FLAGS.FOF_SILENT | FILEOP_FLAGS.FOF_NOCONFIRMATION | FILEOP_FLAGS.FOF_NOCONFIRMMKDIR | FILEOP_FLAGS.FOF_NOERRORUI);

        destinationNameSpace.CopyHere(zipFileItems, options);

        // The shell extracts on a thread of its own and CopyHere returns at once: wait, for at most
        // five minutes, until every top-level item of the archive stands in the destination.
        for (int wait = 0; Directory.GetFileSystemEntries(destinationFolder).Length < zipFileItems.Count; wait++)
        {
          if (wait == 3000) return false;
          System.Threading.Thread.Sleep(100);
        }

        if (verify)
        {
          // Only top-level names are checked; files nested inside a folder are not confirmed.
          foreach (FolderItem item in zipFileItems)
          {
            var dest = Path.Combine(destinationFolder, item.Name);
            if (item.IsFolder)
            {
              if (!Directory.Exists(dest)) return false;
            }
            else if (!File.Exists(dest)) return false;
          }
        }
        result = true;
      }

      return result;
    }

    /// <summary>
    /// Late binding through the ProgID avoids referencing a specific Shell32 interop assembly
    /// version.
    /// </summary>
    public static Folder GetShell32NameSpace(object folder)
    {
      Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
      object shell = Activator.CreateInstance(shellAppType);
      return (Folder)shellAppType.InvokeMember("NameSpace",
      BindingFlags.InvokeMethod, null, shell, new object[] { folder });
    }

    [Flags]
    private enum FILEOP_FLAGS : ushort
    {
      FOF_MULTIDESTFILES = 0x0001,
      FOF_CONFIRMMOUSE = 0x0002,
      FOF_SILENT = 0x0004,
      FOF_RENAMEONCOLLISION = 0x0008,
      FOF_NOCONFIRMATION = 0x0010,
      FOF_WANTMAPPINGHANDLE = 0x0020,
      FOF_ALLOWUNDO = 0x0040,
      FOF_FILESONLY = 0x0080,
      FOF_SIMPLEPROGRESS = 0x0100,
      FOF_NOCONFIRMMKDIR = 0x0200,
      FOF_NOERRORUI = 0x0400,
      FOF_NOCOPYSECURITYATTRIBS = 0x0800,
      FOF_NORECURSION = 0x1000,
      FOF_NO_CONNECTED_ELEMENTS = 0x2000,
      FOF_WANTNUKEWARNING = 0x4000,
      FOF_NORECURSEREPARSE = 0x8000
    }
  }
}
