/*
 * Unpins a file from the Windows taskbar by finding the pinned shortcut whose target is the file's
 * full path and running the shell's "taskbarunpin" verb on that shortcut. Shortcut targets are
 * read through the Windows Script Host object model. Exceptions are swallowed, so callers get no
 * sign of success or failure.
 */
using IWshRuntimeLibrary;
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using File = System.IO.File;

namespace Unpin
{
    public static class Remover
    {
        public static void UnpinIco(string dirPath, string fileName)
        {
            try
            {
                string filePath = Path.Combine(dirPath, fileName);
                // A missing file means nothing is unpinned.
                if (File.Exists(filePath))
                {
                    string[] linkFiles = Directory.GetFiles(Environment.GetEnvironmentVariable("userprofile") + @"\AppData\Roaming\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                    foreach (string item in linkFiles.Where(x => x.EndsWith(".lnk")))
                    {
                        var targetPath = GetShortcutTargetFile(item);
                        // Case is ignored, so C:\App\a.exe matches c:\app\A.EXE.
                        if (string.Equals(targetPath, filePath, StringComparison.OrdinalIgnoreCase))
                        {
                            var proc = new ProcessStartInfo();
                            proc.Verb = "taskbarunpin";
                            proc.UseShellExecute = true;
                            proc.FileName = item;
                            Process.Start(proc);
                            // Stops after the first matching shortcut, so duplicates stay pinned.
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {              
            }

        }

        private static string GetShortcutTargetFile(string shortcutFilename)
        {
            try
            {
                WshShell shell = new WshShellClass();
                IWshShortcut link = (IWshShortcut)shell.CreateShortcut(shortcutFilename);
                return link.TargetPath;
            }
            catch (Exception) {
            }
            // Unreadable shortcuts yield an empty string, which never matches the existing file
            // path.
            return String.Empty;
        }
    }
}
