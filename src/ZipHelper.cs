/*
 * Extracts zip archives into a destination folder for installs, with an optional name prefix and a
 * string replacement applied to each target path. Any target path outside the destination folder
 * stops extraction with an IOException. While extraction runs, MainWindow.installInProgressCounter
 * counts it as active; the handler gets progress in percent, and the method yields after each
 * entry. Two helpers check whether a folder exists and rename one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace garteBex
{
  class ZipHelper
  {
    public static async Task UnZipFile(string sourceFile, string destinationDirectoryFullPath, DownloadProcess installhandler = null, string filePrefix = null, string replaceFrom = null, string replaceTo = null)
    {
      // The increment is paired with the decrement in finally, so the counter is restored even
      // when extraction throws.
      MainWindow.installInProgressCounter++;
      try
      {
        // A trailing separator stops "C:\app" from accepting paths under "C:\app2".
        string destinationRoot = destinationDirectoryFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? destinationDirectoryFullPath : destinationDirectoryFullPath + Path.DirectorySeparatorChar;
        using (FileStream fs = File.OpenRead(sourceFile))
        {
          ZipArchive source = new ZipArchive(fs, ZipArchiveMode.Read);
          if (installhandler != null)
            installhandler.SetProgress(0);
          int count = 0;
          foreach (ZipArchiveEntry entry in source.Entries)
          {
            count++;
            // The prefix goes before the entry name, e.g. prefix "x_" with entry "a/b.txt" gives
            // destination\x_a/b.txt.
            string fileDestinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryFullPath, (filePrefix != null ? filePrefix : "") + entry.FullName));
            if (replaceFrom != null && replaceTo != null)
            {
              // The replacement acts on the whole path, destination folder included.
              fileDestinationPath = fileDestinationPath.Replace(replaceFrom, replaceTo);
            }

            // The check runs after the replacement, so a path changed by replaceFrom and replaceTo
            // is checked too.
            if (!fileDestinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
              throw new IOException("File is extracting to outside of the folder specified.");

            // Entries whose name ends with a separator have an empty file name and are treated as
            // directories.
            if (Path.GetFileName(fileDestinationPath).Length == 0)
            {
              // if it is a directory:
              if (entry.Length != 0)
                throw new IOException("Directory entry with data.");
              Directory.CreateDirectory(fileDestinationPath);
            }
            else
            {
              // if it is a file:
              // Create containing directory:
              Directory.CreateDirectory(Path.GetDirectoryName(fileDestinationPath));
              entry.ExtractToFile(fileDestinationPath, overwrite: true);
            }

            if (installhandler != null)
            {
              // Percent of entries done, e.g. the 3rd of 4 entries gives 100.0 / 4 * 3 = 75.
              int progValue = (int)(100.0 / source.Entries.Count * count);
              installhandler.SetProgress(progValue);
              // Task.Delay is fundamental for the visualization: 
              // it calls .Tick and thus the visualization is triggered.
            }
            await Task.Delay(1);
          }
          fs.Close();
        }
      }
      finally
      {
        // A failed unzip reaches the caller, which retries or reports it.
        MainWindow.installInProgressCounter--;
      }
    }

    public static bool FolderExists(string storageFolder, string subFolderName)
    {
      try
      {
        // Only FileNotFoundException is turned into false; other exceptions reach the caller.
        return Directory.Exists(Path.GetFullPath(Path.Combine(storageFolder, subFolderName)));
      }
      catch (FileNotFoundException)
      {
        return false;
      }
    }

    public static bool RenameFolder(string oldname, string newname, string subFolderName)
    {
      try
      {
        // Both names are resolved under subFolderName, so the folder is renamed within that same
        // parent.
        Directory.Move(Path.GetFullPath(Path.Combine(subFolderName, oldname)), Path.GetFullPath(Path.Combine(subFolderName, newname)));
        return true;
      }
      catch (FileNotFoundException)
      {
        return false;
      }
    }
  }
}
