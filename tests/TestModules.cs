/*
 * Gives the modules and view named in the test .mods file. Every lifecycle call is added to one
 * static list and also printed to the console, so in-process tests can read the list and
 * StartTests can read the child's output. TestChildModel changes only the tag, so its entries read
 * "child." while sharing the model's code. Project load hooks log the XML data they receive and
 * save hooks write fixed data, so a round trip shows what came back.
 */
using System.Collections.Generic;
using DrabeRen.Framework.Logics;
using DrabeRen.Framework.Modules;
using DrabeRen.Framework.Projects;

namespace DrabeRen.Tests
{
    /// <summary>Modules named in the test .mods file; each records its lifecycle calls.</summary>
    public class TestModel : Module
    {
        /// <summary>
        /// Static and shared by TestModel, TestChildModel and TestView, so it holds one interleaved
        /// order across all of them.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        /// <summary>
        /// The data saveProject writes into the project XML.
        /// </summary>
        public static string Saved = "model data";
        protected virtual string Tag => "model";
        void note(string call) { Calls.Add(Tag + "." + call); System.Console.WriteLine(Tag + "." + call); }

        public override void initPlugins() { note("initPlugins"); }
        public override void init()
        {
            note("init");
            // Only the plain model subscribes, so each event is logged once and not again for the
            // child.
            if (Tag != "model") return;
            // These flags belong to this init call, so each handler logs only the first update and
            // first render rather than one line per frame.
            bool updated = false, rendered = false;
            VIS3DEditorLogic.UpdateEvent += () => { if (!updated) { updated = true; note("update"); } };
            VIS3DEditorLogic.RenderEvent += () => { if (!rendered) { rendered = true; note("render"); } };
        }
        public override void initScripts() { note("initScripts"); }
        public override void preLoadProject(Project proj, Xml xml) { note("preLoadProject " + xml.getData()); }
        public override void loadProject(Project proj, Xml xml) { note("loadProject " + xml.getData()); }
        public override void saveProject(Project proj, Xml xml) { note("saveProject"); xml.setData(Saved); }
        public override void shutdownProject(Project proj) { note("shutdownProject"); }
        public override void shutdown() { note("shutdown"); }
    }

    public class TestChildModel : TestModel
    {
        protected override string Tag => "child";
    }

    public class TestView : ViewBase
    {
        /// <summary>
        /// Writes into TestModel.Calls so the view's calls fall into the same order as the
        /// modules'.
        /// </summary>
        void note(string call) { TestModel.Calls.Add("view." + call); System.Console.WriteLine("view." + call); }
        public void bindUI() { note("bindUI"); }
        public void unbindUI() { note("unbindUI"); }
        public void loadProject(Project proj, Xml xml) { note("loadProject " + xml.getData()); }
        public void saveProject(Project proj, Xml xml) { note("saveProject"); xml.setData("view data"); }
        public void shutdownProject(Project proj) { note("shutdownProject"); }
        public void pluginInit() { note("pluginInit"); }
        public void init() { note("init"); }
        public void shutdown() { note("shutdown"); }
    }
}
