/*
 * Keeps one registry that maps lowercase file extensions, dot included, to export handlers, and
 * sends each export call to the handler for the file's extension. init registers the built-in
 * .step handler, and AddFormatSupport adds or replaces others, so a later call to init puts back
 * the built-in .step handler over a custom one. The registered extensions also build a file-dialog
 * filter string.
 */
using DrabeRen.Common.Utility;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DrabeRen.Framework.DataExchange
{
    public class Exporters
    {
        public static readonly Exporters Instance = new Exporters();

        public delegate void DoExport(string file, string callback);

        Dictionary<string, DoExport> support_extesions = new Dictionary<string, DoExport>();

        private Exporters()
        {
        }

        internal void init()
        {
            string[] builtin = new string[] { ".step" };
            foreach (var v in builtin)
            {
                if (!support_extesions.ContainsKey(v))
                    support_extesions.Add(v, Export_known_format);
                else
                    support_extesions[v] = Export_known_format;
            }
        }

        public void export(string file, string progress_callback)
        {
            string ext = System.IO.Path.GetExtension(file);
            ext = ext.ToLower();

            // Files with an unregistered extension, or with none, are ignored without notice. For
            // example, "Part.STEP" gives ".step" and reaches the .step handler.
            if (support_extesions.ContainsKey(ext))
            {
                support_extesions[ext](file, progress_callback);
            }
        }

        void Export_known_format(string file, string callback)
        {
        }

        public string getSupportFormatsString()
        {
            var formats = getSupportFormats();
            StringBuilder all = new StringBuilder();
            // Produces the label, a bar, then one pattern per extension, each ending in a
            // semicolon. For example, .step and .obj give "*.step;*.obj;" after the bar.
            all.Append("模型文件|");
            foreach (var format in formats)
            {
                all.Append('*');
                all.Append(format);
                all.Append(';');
            }
            return all.ToString();
        }

        public string[] getSupportFormats()
        {
            return support_extesions.Keys.ToArray<string>();
        }

        public void AddFormatSupport(string ext, DoExport action)
        {
            // Lowercasing here matches the lowercasing in export, so ".OBJ" and ".obj" share one
            // entry.
            ext=ext.ToLower();
            if (!support_extesions.ContainsKey(ext))
            {
                support_extesions.Add(ext, action);
            }
            else
            {
                support_extesions[ext] = action;
            }
        }
    }
}
