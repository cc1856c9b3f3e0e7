// Stand-in for the 3D engine (draberen.clr.engine): the file system (mounted folders, zip
// packages, file look-up and the save folder). Not the real engine.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DrabeRen
{
    public partial class FileSystem
    {
        class Package
        {
            public string name, full, temp;
            public List<string> entries;
        }

        static readonly FileSystem instance = new FileSystem();
        static readonly List<string> dirs = new List<string>();
        static readonly List<Package> packages = new List<Package>();
        internal static string save_dir;

        public static FileSystem get() { return instance; }

        static string norm(string path) { return path.Replace('\\', '/'); }
        static string dir(string path) { path = norm(path); return path.EndsWith("/") ? path : path + "/"; }
        static string full(string path) { return norm(Path.GetFullPath(norm(path))); }
        static bool isAbsolute(string path)
        {
            path = norm(path);
            return path.StartsWith("/") || (path.Length > 1 && path[1] == ':');
        }

        public static void addDirectory(string path)
        {
            lock (dirs) { path = dir(path); if (!dirs.Contains(path)) dirs.Add(path); }
        }

        public static void removeDirectory(string path)
        {
            lock (dirs) dirs.Remove(dir(path));
        }

        // Full path of an existing file: absolute as is, then the data path, the mounted folders
        // and the loaded packages (the packaged file is extracted to a temporary file).
        internal static string findFile(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            name = norm(name);
            if (isAbsolute(name)) return System.IO.File.Exists(name) ? name : null;
            string data = Engine.get() != null ? Engine.get().getDataPath() : "";
            if (System.IO.File.Exists(data + name)) return data + name;
            lock (dirs)
                foreach (string d in dirs)
                    if (System.IO.File.Exists(d + name)) return d + name;
            lock (packages)
                foreach (Package p in packages)
                {
                    string file = extract(p, name);
                    if (file != null) return file;
                }
            return null;
        }

        internal static string savePath(string name)
        {
            name = norm(name);
            if (isAbsolute(name)) return name;
            if (!string.IsNullOrEmpty(save_dir)) return save_dir + name;
            return Engine.get().getDataPath() + name;
        }

        internal static void setSaveDir(string path) { save_dir = string.IsNullOrEmpty(path) ? null : dir(path); }

        static string extract(Package p, string name)
        {
            string entry = p.entries.FirstOrDefault(e => string.Equals(e, name, System.StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            string file = p.temp + entry;
            if (!System.IO.File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (ZipArchive zip = ZipFile.OpenRead(p.full))
                    zip.Entries.First(e => norm(e.FullName) == entry).ExtractToFile(file, true);
            }
            return norm(file);
        }

        static void readEntries(Package p)
        {
            using (ZipArchive zip = ZipFile.OpenRead(p.full))
                p.entries = zip.Entries.Where(e => e.Name != "").Select(e => norm(e.FullName)).ToList();
            if (Directory.Exists(p.temp)) Directory.Delete(p.temp, true);
        }

        // Re-reads the packages' contents (console filesystem_reload).
        internal static void reload()
        {
            lock (packages) foreach (Package p in packages) if (System.IO.File.Exists(p.full)) readEntries(p);
        }

        // Callers ask findPackage first. A file that is no zip (a .world in worlds/) is not loaded.
        public int loadPackage(string file, string ext)
        {
            if (ext.ToLower() != "zip") return 0;
            string path = findFile(file);
            if (path == null) return 0;
            var p = new Package { name = file, full = full(path) };
            p.temp = norm(Path.Combine(Path.GetTempPath(), "draberen_packages", System.Guid.NewGuid().ToString("N"))) + "/";
            try { readEntries(p); }
            catch (InvalidDataException) { return 0; }
            lock (packages) packages.Add(p);
            return 1;
        }

        public int findPackage(string file)
        {
            string path = isAbsolute(file) ? full(file) : null;
            lock (packages)
                return packages.FindIndex(p => p.name == file || p.full == path);
        }

        public void removePackage(string file)
        {
            lock (packages)
            {
                Package p = packages[findPackage(file)];
                if (Directory.Exists(p.temp)) Directory.Delete(p.temp, true);
                packages.Remove(p);
            }
        }

        public int getNumPackages() { lock (packages) return packages.Count; }

        public string getPackageName(int id) { lock (packages) return packages[id].name; }

        // A file of the package as a readable file name ("" when the package has no such file).
        public string getPackageFileName(int id, string name, int mode)
        {
            lock (packages)
                return id < 0 || id >= packages.Count ? "" : extract(packages[id], norm(name)) ?? "";
        }

        public int getPackageFileNames(int id, List<string> names)
        {
            lock (packages) names.AddRange(packages[id].entries);
            return names.Count;
        }

        public string getFileName(string name) { return findFile(name) ?? ""; }
    }
}
