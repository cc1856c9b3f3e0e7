// Replacement for the maker's common library (draberen.common): zip packing and unpacking
// through System.IO.Compression, and the message boxes (written to standard error headless).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

// In DrabeRen.Common: ProjectManager.cs, their only caller, imports that namespace (and not
// DrabeRen.Common.Utility).
namespace DrabeRen.Common
{
    public static class ZipReader
    {
        // Extracts every entry under dir, replacing files; false when the file is no readable zip.
        public static bool UnZip(string file, string dir)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(file))
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        string path = Path.Combine(dir, e.FullName.Replace('\\', '/'));
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        e.ExtractToFile(path, true);
                    }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    // Collects folders' files and writes them into the zip on Finish, calling
    // progress(entry name, files written, total files) after each.
    public class ZipWriter
    {
        readonly string file;
        readonly Action<string, int, int> progress;
        readonly List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();

        public ZipWriter(string file, Action<string, int, int> progress) { this.file = file; this.progress = progress; }

        // The folder's contents go in at the zip's root, with paths relative to the folder.
        public void AddDirectory(string dir)
        {
            string root = Path.GetFullPath(dir.Replace('\\', '/')).TrimEnd('/', '\\');
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                files.Add(new KeyValuePair<string, string>(f, f.Substring(root.Length + 1).Replace('\\', '/')));
        }

        public void Finish()
        {
            using (var zip = new ZipArchive(new FileStream(file, FileMode.Create), ZipArchiveMode.Create))
                for (int i = 0; i < files.Count; i++)
                {
                    zip.CreateEntryFromFile(files[i].Key, files[i].Value);
                    progress?.Invoke(files[i].Value, i + 1, files.Count);
                }
        }
    }
}

namespace DrabeRen.Common.Utility.Messages
{
    public static class PopupMessages
    {
        // Sets up the popup message windows; headless there are none, messages go to standard error.
        public static void pluginInit() { }
    }

    public static class StylishMessageBox
    {
        // A modal box would stop a headless run: the message is written to standard error and the
        // answer is OK, the button that dismisses a message.
        public static DialogResult Show(string text)
        {
            System.Console.Error.WriteLine(text);
            return DialogResult.OK;
        }
    }
}
