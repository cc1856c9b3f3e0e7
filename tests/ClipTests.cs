using System.IO;
using System.Linq;
using DrabeRen.Framework.Common;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    /// <summary>A project folder made by hand (world plus files beside it), opened as the UI does.</summary>
    internal static class HandMadeProject
    {
        public static string Box(string name, string bounds) =>
            $"<node type=\"10\" name=\"{name}\"><bounds>{bounds}</bounds><surface name=\"s\"/></node>";

        public static void Open(string id, string world, params string[] files)
        {
            Boot.Up();
            string dir = Boot.Storage + id + "/";
            Directory.CreateDirectory(dir);
            for (int i = 0; i + 1 < files.Length; i += 2) File.WriteAllText(dir + files[i], files[i + 1]);
            File.WriteAllText(dir + id + ".world", "<world version=\"1\">" + world + "</world>");
            Reopen(id);
        }

        public static void Reopen(string id)
        {
            ProjectManager.Instance.OpenProject(id);
            for (int i = 0; i < 5000 && !ProjectManager.Instance.IsProjectAsyncLoaded; i++) System.Threading.Thread.Sleep(1);
        }

        public static void Done(string id)
        {
            ProjectManager.Instance.Close();
            ProjectManager.Instance.DeleteProject(ProjectManager.Instance.FindProject(id));
        }

        public static Node N(string name) =>
            Enumerable.Range(0, Editor.get().getNumNodes()).Select(Editor.get().getNode).First(n => n.getName() == name);
    }

    public class ClipTests
    {
        const string World =
            "<material_library>t4clip.mat</material_library><property_library>t4clip.prop</property_library>" +
            "<node type=\"21\" name=\"site\"><bounds>0 0 0 10 4 4</bounds></node><node type=\"3\" name=\"d\"/>";
        static readonly string[] Files = {
            "t4clip.mat", "<materials version=\"1\"><material name=\"t4cut\"><state name=\"clipping\">0</state>" +
                "<parameter name=\"clip_plane_array\" type=\"array\"/></material></materials>",
            "t4clip.prop", "<properties version=\"1\"><property name=\"clip_top\"><parameter name=\"plane\" type=\"float\">0</parameter></property></properties>" };

        static Material Cut => Materials.get().findMaterial("t4cut");

        // The planes from the first one on, four numbers each.
        static void Planes(int first, params float[] v)
        {
            vec4[] p = (vec4[])Cut.value(Cut.findParameter("clip_plane_array"));
            for (int i = 0; i < v.Length; i += 4)
                Assert.True(MathLib.compare(new vec4(v[i], v[i + 1], v[i + 2], v[i + 3]), p[first + i / 4], 1e-4), p[first + i / 4].ToString());
        }

        // The view's section box, turned on, fits the world bounds, puts its six face planes into
        // every material with a clipping state and turns the state on; data nodes hide meanwhile;
        // switching to a view without the box turns it off.
        [Fact]
        public void TheViewsSectionBoxClipsMaterialsWithItsFaces()
        {
            HandMadeProject.Open("t4-clip", World, Files);
            try
            {
                BoundData.updateWorldBoundData();
                View3D view = EditorView3D.Instance.CurrentView;
                view.Clip = true;
                Assert.Equal(1, Cut.getState(Cut.findState("clipping")));
                Planes(0, 0, 0, -1, 4.1f, 0, 0, 1, 0.1f, 0, -1, 0, 4.1f, 0, 1, 0, 0.1f, -1, 0, 0, 10.1f, 1, 0, 0, 0.1f);
                Assert.Equal(0, HandMadeProject.N("d").isEnabled());

                // A view without the box turns clipping off; coming back brings the box back.
                EditorView3D.Instance.addView(View3D.ViewType.Perspective, "", "plain");
                Assert.Equal(new[] { 0, 1 }, new[] { Cut.getState(Cut.findState("clipping")), HandMadeProject.N("d").isEnabled() });
                EditorView3D.Instance.setView(view);
                Planes(0, 0, 0, -1, 4.1f, 0, 0, 1, 0.1f, 0, -1, 0, 4.1f, 0, 1, 0, 0.1f, -1, 0, 0, 10.1f, 1, 0, 0, 0.1f);

                view.Clip = false;
                Assert.Equal(0, Cut.getState(Cut.findState("clipping")));
                Assert.Equal(1, HandMadeProject.N("d").isEnabled());
            }
            finally
            {
                Clip.instance.setEnabled(false);
                HandMadeProject.Done("t4-clip");
            }
        }

        // A moved face moves its plane (a face set onto the opposite one stays); Excute hides
        // nodes wholly outside (getExcludeNodes also lists those partly inside), a later move shows
        // them again; a percent places a face along the fitted box (max faces from the other end,
        // less 0.01), out of range is ignored; clip properties move planes; the mask goes to the
        // box's surfaces.
        [Fact]
        public void FacesPercentsAndPropertiesMoveThePlanesAndHideWhatIsOutside()
        {
            HandMadeProject.Open("t4-clip-rules", World + HandMadeProject.Box("a", "1 1 1 2 2 2") + HandMadeProject.Box("b", "7 1 1 8 2 2") +
                HandMadeProject.Box("c", "4 1 1 6 2 2"), Files);
            Node a = HandMadeProject.N("a"), b = HandMadeProject.N("b");
            View3D view = EditorView3D.Instance.CurrentView;
            try
            {
                BoundData.updateWorldBoundData();
                view.Clip = true;
                Clip.instance.set(4, Clip.instance.getMin().x);
                Assert.Equal(10.1f, Clip.instance.getMax().x, 4);
                Clip.instance.set(4, 5f);
                Planes(4, -1, 0, 0, 5);
                Assert.Equal(new[] { "b", "c" }, Clip.instance.getExcludeNodes().Select(n => n.getName()).OrderBy(s => s));
                Clip.instance.Excute();
                Assert.Equal(new[] { 1, 0, 1 }, new[] { a.isEnabled(), b.isEnabled(), HandMadeProject.N("c").isEnabled() });

                Clip.instance.setByPercent(0, 25);
                Planes(0, 0, 0, -1, 1.49f);
                Assert.Equal(1, b.isEnabled());
                Clip.instance.setByPercent(5, -50);
                Clip.instance.setByPercent(5, 101);
                Planes(5, 1, 0, 0, -2.5f);
                Clip.instance.Excute();
                Assert.Equal(new[] { 0, 0 }, new[] { a.isEnabled(), b.isEnabled() });

                Property top = Properties.get().findProperty("clip_top");
                top.setParameterFloat(top.findParameter("plane"), 3);
                Clip.instance.trackUpdate();
                Planes(0, 0, 0, -1, 3);

                Clip.instance.setMask(5);
                Object box = Object.cast(Clip.instance.getClipNode());
                Assert.All(Enumerable.Range(0, Clip.SURFACE_NUM), i => Assert.Equal(5, box.getIntersectionMask(i)));
                view.Clip = false;
                Assert.Equal(new[] { 1, 1 }, new[] { a.isEnabled(), b.isEnabled() });
            }
            finally
            {
                Clip.instance.setMask(0x10110100);
                Clip.instance.setEnabled(false);
                HandMadeProject.Done("t4-clip-rules");
            }
        }
    }
}
