// Replacement for the maker's common library (draberen.common): the helpers (folders and files,
// images, colours, the current camera, enum texts, the progress bar, class names for restore).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DrabeRen.Common.Helpers
{
    using File = System.IO.File;

    public static class DirHelper
    {
        // Directory.CreateDirectory already accepts an existing folder.
        public static void CreateDirectory(string dir) { Directory.CreateDirectory(dir); }

        // "C:..." is absolute, and so is a leading '/' or '\' whose folder exists; "/worlds/x"
        // (no such folder) is, as on Windows, relative: a file inside the project.
        public static bool IsAbsolutePath(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.Length > 1 && path[1] == ':' && char.IsLetter(path[0]) ||
                (path[0] == '/' || path[0] == '\\') && Directory.Exists(Path.GetDirectoryName(path.Replace('\\', '/'))));
        }

        public static bool IsRelativePath(string path) { return !IsAbsolutePath(path); }

        // Replaces the target; a missing source (nothing saved yet) moves nothing.
        public static void MoveFile(string src, string dst)
        {
            if (!File.Exists(src)) return;
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(src, dst);
        }

        // Characters Windows or this system refuse in a file name become '_'.
        public static string ToValidFileName(string name)
        {
            var bad = new HashSet<char>(Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|"));
            return new string(name.Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray());
        }

        // Copies the folder src, with its name, into destParent: src "a/CSharp" -> destParent + "CSharp/".
        public static void CopyDirectory(string src, string destParent)
        {
            src = src.Replace('\\', '/').TrimEnd('/');
            string dest = destParent.Replace('\\', '/').TrimEnd('/') + "/" + src.Substring(src.LastIndexOf('/') + 1);
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, dest + "/" + Path.GetFileName(f), true);
            foreach (string d in Directory.GetDirectories(src)) CopyDirectory(d, dest);
        }

        // The per-user application data folder of the editor, made on first use, ending in '/'.
        public static string GetAppDataDir()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace('\\', '/') + "/DrabeRen/";
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static class ImageHelper
    {
        // Nothing is drawn by the stand-in engine, so the viewport picture is a width x height
        // image of the background colour. The engine image takes it through its own load.
        // mode is the callers' render mode argument; one mode only here.
        public static void RenderViewport(DrabeRen.Image image, int width, int height, int mode)
        {
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(ColorHelper.GetDrawingColor(Render.get().getBackgroundColor()));
                bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            }
            image.load(tmp);
            File.Delete(tmp);
        }

        public static System.Drawing.Image GetDrawingImage(DrabeRen.Image image)
        {
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            image.save(tmp, 1.0f);
            System.Drawing.Image copy;
            using (var bmp = new Bitmap(tmp)) copy = new Bitmap(bmp);
            File.Delete(tmp);
            return copy;
        }
    }

    public static class PlayerHelper
    {
        public static Player getPlayer() { return Engine.get().getPlayer(); }
    }

    public static class ColorHelper
    {
        static int Byte(float v) { return (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f); }

        public static Color GetDrawingColor(vec4 c) { return Color.FromArgb(Byte(c.w), Byte(c.x), Byte(c.y), Byte(c.z)); }

        public static vec4 GetVec4Color(Color c) { return new vec4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f); }
    }

    public static class AssemblyHelper
    {
        // The folder of the calling assembly, without a trailing separator.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetDirectoryName() { return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location); }
    }

    // Shows and takes an enum's [Description] texts (the name where it has none).
    public class EnumConverter : System.ComponentModel.EnumConverter
    {
        public EnumConverter(Type type) : base(type) { }

        string Text(string name)
        {
            var d = EnumType.GetField(name)?.GetCustomAttribute<DescriptionAttribute>();
            return d != null ? d.Description : name;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
                return Text(Enum.GetName(EnumType, value) ?? value.ToString());
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s)
                foreach (string name in Enum.GetNames(EnumType))
                    if (Text(name) == s) return Enum.Parse(EnumType, name);
            return base.ConvertFrom(context, culture, value);
        }
    }

    // The loading progress bar. Headless there is no bar to draw, so it keeps its state.
    public class ProgressGuiHelper
    {
        public bool Visible { get; private set; }
        public double Progress { get; private set; }

        public void create() { }
        public void destroy() { Visible = false; }
        public void show() { Visible = true; }
        public void hide() { Visible = false; }
        public void setProgress(double percent) { Progress = percent; }
    }

    // Writes an object's class (type and assembly names) so that a new instance of it can be made
    // when reading back; the object writes its own fields after that.
    public static class Serializer
    {
        public static void SaveObjectClass(DrabeRen.Stream stream, object obj)
        {
            stream.writeString2(obj.GetType().FullName);
            stream.writeString2(obj.GetType().Assembly.GetName().Name);
        }

        public static object RestoreObjectClass(DrabeRen.Stream stream)
        {
            string type = stream.readString2();
            return Create(type, stream.readString2());
        }

        public static void SaveObjectClass(Xml xml, object obj)
        {
            xml.setArg("type", obj.GetType().FullName);
            xml.setArg("assembly", obj.GetType().Assembly.GetName().Name);
        }

        public static object RestoreObjectClass(Xml xml) { return Create(xml.getArg("type"), xml.getArg("assembly")); }

        // The assembly may be loaded from a file (scripts, modules), so loaded ones are looked at first.
        static object Create(string type, string assembly)
        {
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assembly)
                ?? Assembly.Load(assembly);
            return Activator.CreateInstance(asm.GetType(type, true), true);
        }
    }
}
