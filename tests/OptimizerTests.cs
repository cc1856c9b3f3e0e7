using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using DrabeRen.Common.Apps;
using DrabeRen.Common.Helpers;
using DrabeRen.Framework.Logics;
using DrabeRen.Framework.Optimization;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    public class OptimizerTests
    {
        // Camera at the origin looking down -z: "near" is in view and close, "back" behind it,
        // "far" in view but far off, "big" is too large to be tracked.
        const string All = "near,back,skip_back,far,big";
        static readonly string World = HandMadeProject.Box("near", "-0.5 -0.5 -1 0.5 0.5 0") + HandMadeProject.Box("back", "-0.5 -0.5 4.5 0.5 0.5 5.5") +
            HandMadeProject.Box("skip_back", "-0.5 -0.5 4.5 0.5 0.5 5.5") + HandMadeProject.Box("far", "-0.5 -0.5 -100.5 0.5 0.5 -99.5") + HandMadeProject.Box("big", "-5 -5 5 5 5 15");

        static FPSOptimizer Opt => FPSOptimizer.Instance;

        // The camera moves a little each frame; the test's own render handler makes each frame take
        // at least `ms` milliseconds (a low frame rate when long, whatever the machine's speed).
        static void Move(float z, int frames, int ms)
        {
            Action slow = () => Thread.Sleep(ms);
            SharpApp.Render += slow;
            try
            {
                for (int i = 0; i < frames; i++)
                {
                    PlayerHelper.getPlayer().setWorldTransform(new dmat4(MathLib.translate(0, 0, z + i * 0.01f)));
                    Boot.Frames();
                }
            }
            finally { SharpApp.Render -= slow; }
        }

        static string Shown() =>
            string.Join(",", All.Split(',').Where(n => Object.cast(HandMadeProject.N(n)).isEnabled(0) == 1));

        // With the camera at rest every hidden object comes back and the frame is no longer
        // optimized.
        static void AllShownAtRest()
        {
            for (int i = 0; i < 300 && Shown() != All; i++) { Boot.Frames(); Thread.Sleep(10); }
            Assert.Equal(All, Shown());
            Assert.False(FPSOptimizer.IsFrameOptimized);
        }

        // Default settings (the frame time): keywords go through the .proj; fast frames hide
        // nothing; at a low frame rate while the camera moves, tracked objects out of view or far
        // off hide (not keyworded or large ones), and come back once it rests.
        [Fact]
        public void OutOfViewObjectsHideWhileTheCameraMovesSlowlyAndComeBack()
        {
            OSRender.RTR = false;
            HandMadeProject.Open("t4-fps", World);
            try
            {
                Opt.AddKeywords("project", "skip");
                ProjectManager.Instance.Save();
                ProjectManager.Instance.Close();
                HandMadeProject.Reopen("t4-fps");
                Assert.Equal(new[] { "skip" }, Opt.ProjectKeywords);

                Boot.Frames(2);
                Move(0.5f, 4, 0);
                Assert.Equal(All, Shown());
                Move(0.6f, 5, 150);
                Assert.Equal("near,skip_back,big", Shown());
                Assert.True(FPSOptimizer.IsFrameOptimized);

                AllShownAtRest();
            }
            finally
            {
                PlayerHelper.getPlayer().setWorldTransform(dmat4.IDENTITY);
                HandMadeProject.Done("t4-fps");
            }
        }

        // The app's frame rate: keywords added at run time count after UpdateOptimzation; a
        // removed node is not hidden, nor one added while only keyworded nodes count; Clear shows
        // all; real-time rendering shows all and stops the optimizer until it is off.
        [Fact]
        public void RemovedNodesRealTimeRenderingAndClearStopTheHiding()
        {
            OSRender.RTR = false;
            HandMadeProject.Open("t4-fps-rules", World);
            try
            {
                Opt.UseAppFps = true;
                Opt.UpdateOptimzation();
                Opt.AddKeywords("project", "skip");
                Opt.UpdateOptimzation();
                Opt.RemoveNode(HandMadeProject.N("back"));
                Opt.ExcludeOrUseOnlyNodesWithKeywords = false;
                Opt.AddNode(HandMadeProject.N("back"));
                Move(0.5f, 3, 150);
                Assert.Equal("near,back,skip_back,big", Shown());
                Opt.Clear();
                Assert.Equal(All, Shown());

                Move(1, 3, 150);
                Assert.Equal("near,back,skip_back,big", Shown());
                OSRender.RTR = true;
                Assert.Equal(All, Shown());
                Move(1.5f, 3, 150);
                Assert.Equal(All, Shown());
                OSRender.RTR = false;
                Move(2, 3, 150);
                Assert.Equal("near,back,skip_back,big", Shown());
            }
            finally
            {
                OSRender.RTR = false;
                Opt.UseAppFps = false;
                Opt.ExcludeOrUseOnlyNodesWithKeywords = true;
                PlayerHelper.getPlayer().setWorldTransform(dmat4.IDENTITY);
                HandMadeProject.Done("t4-fps-rules");
            }
        }

        // A node added as the world starts (as a module adds its own) is tracked once, so Clear
        // shows it again; a hidden node taken out of the optimizer shows again, and the rest come
        // back once the camera rests.
        [Fact]
        public void NodesAddedAtLoadAreTrackedOnceAndRemovingAHiddenNodeKeepsTheRestore()
        {
            string extra = Boot.Root + "t4-extra.world";
            System.IO.File.WriteAllText(extra, "<world version=\"1\">" + HandMadeProject.Box("extra", "-0.5 -0.5 6.5 0.5 0.5 7.5") + "</world>");
            Action add = () => DrabeRen.World.get().addWorld(extra);
            OSRender.RTR = false;
            HandMadeProject.Open("t4-fps-once", World);
            try
            {
                ProjectManager.Instance.Save();
                ProjectManager.Instance.Close();
                VIS3DEditorLogic.WorldInitEvent += add;
                try { HandMadeProject.Reopen("t4-fps-once"); }
                finally { VIS3DEditorLogic.WorldInitEvent -= add; }
                Boot.Frames(2);
                Move(0.5f, 5, 150);
                Assert.Equal(0, Object.cast(HandMadeProject.N("extra")).isEnabled(0));
                Opt.Clear();
                Assert.Equal(1, Object.cast(HandMadeProject.N("extra")).isEnabled(0));

                Move(0.6f, 5, 150);
                Assert.Equal("near,big", Shown());
                Opt.RemoveNode(HandMadeProject.N("back"));
                Assert.Equal("near,back,big", Shown());
                AllShownAtRest();
            }
            finally
            {
                PlayerHelper.getPlayer().setWorldTransform(dmat4.IDENTITY);
                HandMadeProject.Done("t4-fps-once");
            }
        }

        static ProgressGuiHelper Progress =>
            (ProgressGuiHelper)typeof(AsyncLoader).GetField("_progress", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AsyncLoader.instance);

        // The world's meshes are created through the queue over several frames; the progress
        // follows it, and once it is empty the project is told the world is rendered.
        [Fact]
        public void LoadingProgressFollowsTheMeshQueueUntilTheWorldIsRendered()
        {
            Boot.Frames();
            string meshes = string.Concat(Enumerable.Range(1, 5).Select(i => "<node type=\"10\" name=\"m" + i + "\" mesh=\"m.mesh\"/>"));
            HandMadeProject.Open("t4-async", meshes, "m.mesh", "<mesh><surface name=\"s\"><vertices>0 0 0</vertices></surface></mesh>");
            try
            {
                Assert.False(ProjectManager.Instance.IsWorldAllRendered);
                Boot.Frames();
                Assert.InRange(Progress.Progress, 1, 99);
                Assert.True(Progress.Visible);
                Assert.False(ProjectManager.Instance.IsWorldAllRendered);
                for (int i = 0; i < 20 && !ProjectManager.Instance.IsWorldAllRendered; i++) Boot.Frames();
                Assert.True(ProjectManager.Instance.IsWorldAllRendered);
                Assert.Equal(100, Progress.Progress);
                Assert.False(Progress.Visible);
            }
            finally { HandMadeProject.Done("t4-async"); }
        }

        // When meshes are made at once the world counts as rendered as soon as it is loaded.
        [Fact]
        public void WithMeshesMadeAtOnceTheWorldIsRenderedOnLoad()
        {
            Console.get().setInt("render_manager_create_meshes", 1);
            try
            {
                HandMadeProject.Open("t4-sync", World);
                Assert.True(ProjectManager.Instance.IsWorldAllRendered);
            }
            finally
            {
                Console.get().setInt("render_manager_create_meshes", 0);
                HandMadeProject.Done("t4-sync");
            }
        }
    }
}
