// Stand-in for the Windows Script Host Object Model interop: reads a shortcut's target from the .lnk file (MS-SHLLINK).
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// The real Windows Script Host object returns a shortcut object even when the .lnk file does
    /// not exist, so a new shortcut can be filled in and saved. This stub reads the file at once,
    /// so a missing path throws from File.ReadAllBytes. Its shortcut has only TargetPath and no
    /// Save or other properties, so it can read existing links but never write one.
    /// </summary>
    public interface IWshShell3
    {
        object CreateShortcut(string PathLink);
    }

    public interface WshShell : IWshShell3
    {
    }

    public interface IWshShortcut
    {
        string TargetPath { get; }
    }

    public class WshShellClass : WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(File.ReadAllBytes(PathLink));
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        public string TargetPath { get; }

        // ShellLinkHeader is 76 bytes, LinkFlags at 20: bit 0 HasLinkTargetIDList, bit 1 HasLinkInfo;
        // LinkInfoFlags bit 0 (VolumeIDAndLocalBasePath) tells that LinkInfo holds a LocalBasePath.
        public WshShortcut(byte[] lnk)
        {
            int flags = BitConverter.ToInt32(lnk, 20);
            int pos = 76;
            if ((flags & 1) != 0)
                pos += 2 + BitConverter.ToUInt16(lnk, pos);
            if ((flags & 2) == 0 || (lnk[pos + 8] & 1) == 0)
            {
                TargetPath = String.Empty;
                return;
            }
            int headerSize = BitConverter.ToInt32(lnk, pos + 4);
            if (headerSize >= 0x24 && BitConverter.ToInt32(lnk, pos + 28) != 0)
                TargetPath = ReadUnicode(lnk, pos + BitConverter.ToInt32(lnk, pos + 28)) + ReadUnicode(lnk, pos + BitConverter.ToInt32(lnk, pos + 32));
            else
                TargetPath = ReadAnsi(lnk, pos + BitConverter.ToInt32(lnk, pos + 16)) + ReadAnsi(lnk, pos + BitConverter.ToInt32(lnk, pos + 24));
        }

        private static string ReadAnsi(byte[] data, int start)
        {
            int end = Array.IndexOf(data, (byte)0, start);
            return Encoding.Latin1.GetString(data, start, end - start);
        }

        private static string ReadUnicode(byte[] data, int start)
        {
            int end = start;
            while (data[end] != 0 || data[end + 1] != 0)
                end += 2;
            return Encoding.Unicode.GetString(data, start, end - start);
        }
    }
}
