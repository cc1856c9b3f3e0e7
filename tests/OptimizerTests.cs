using System.Linq;
using System.Reflection;
using System.Threading;
using DrabeRen.Common.Apps;
using DrabeRen.Common.Helpers;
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
        static readonly string World = T4Project.Box("near", "-0.5 -0.5 -5.5 0.5 0.5 -4.5") + T4Project.Box("back", "-0.5 -0.5 4.5 0.5 0.5 5.5") +
            T4Project.Box("skip_back", "-0.5 -0.5 4.5 0.5 0.5 5.5") + T4Project.Box("far", "-0.5 -0.5 -100.5 0.5 0.5 -99.5") + T4Project.Box("big", "-5 -5 5 5 5 15");

        static FPSOptimizer Opt => FPSOptimizer.Instance;

        // The camera moves a little, then a frame comes late (a low frame rate).
        static void MoveSlowly(float z)
        {
            PlayerHelper.getPlayer().setWorldTransform(new dmat4(MathLib.translate(0, 0, z)));
            Thread.Sleep(200);
            Boot.Frames();
        }

        static string Shown() =>
            string.Join(",", All.Split(',').Where(n => Object.cast(T4Project.N(n)).isEnabled(0) == 1));

        // J24: keywords go through the .proj; at a low frame rate while the camera moves, tracked
        // objects out of view or far off hide (not keyworded or large ones), back once it rests.
        [Fact]
        public void OutOfViewObjectsHideWhileTheCameraMovesSlowlyAndComeBack()
        {
            OSRender.RTR = false;
            T4Project.Open("t4-fps", World);
            try
            {
                Opt.AddKeywords("project", "skip");
                ProjectManager.Instance.Save();
                ProjectManager.Instance.Close();
                T4Project.Reopen("t4-fps");
                Assert.Equal(new[] { "skip" }, Opt.ProjectKeywords);

                Opt.UseAppFps = true;
                MoveSlowly(0.5f);
                Assert.Equal("near,skip_back,big", Shown());
                Assert.True(FPSOptimizer.IsFrameOptimized);

                Boot.Frames();
                Thread.Sleep(600);
                Boot.Frames();
                Assert.Equal(All, Shown());
                Assert.False(FPSOptimizer.IsFrameOptimized);
            }
            finally
            {
                Opt.UseAppFps = false;
                PlayerHelper.getPlayer().setWorldTransform(dmat4.IDENTITY);
                T4Project.Done("t4-fps");
            }
        }

        // J24: a removed node is not hidden, nor one added while only keyworded nodes count; Clear
        // shows all; real-time rendering shows all and stops the optimizer until it is off.
        [Fact]
        public void RemovedNodesRealTimeRenderingAndClearStopTheHiding()
        {
            OSRender.RTR = false;
            T4Project.Open("t4-fps-rules", World);
            try
            {
                Opt.UseAppFps = true;
                Opt.UpdateOptimzation();
                Opt.RemoveNode(T4Project.N("back"));
                Opt.AddKeywords("project", "skip");
                Opt.ExcludeOrUseOnlyNodesWithKeywords = false;
                Opt.AddNode(T4Project.N("back"));
                MoveSlowly(0.5f);
                Assert.Equal("near,back,big", Shown());
                Opt.Clear();
                Assert.Equal(All, Shown());

                MoveSlowly(1);
                OSRender.RTR = true;
                Assert.Equal(All, Shown());
                MoveSlowly(0.5f);
                Assert.Equal(All, Shown());
                OSRender.RTR = false;
                MoveSlowly(1.5f);
                Assert.Equal("near,back,big", Shown());
            }
            finally
            {
                OSRender.RTR = false;
                Opt.UseAppFps = false;
                Opt.ExcludeOrUseOnlyNodesWithKeywords = true;
                PlayerHelper.getPlayer().setWorldTransform(dmat4.IDENTITY);
                T4Project.Done("t4-fps-rules");
            }
        }

        static ProgressGuiHelper Progress =>
            (ProgressGuiHelper)typeof(AsyncLoader).GetField("_progress", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AsyncLoader.instance);

        // J25: while meshes wait in the queue the progress follows it; once it is empty the next
        // frame tells the project the world is rendered.
        [Fact]
        public void LoadingProgressFollowsTheMeshQueueUntilTheWorldIsRendered()
        {
            T4Project.Open("t4-async", World);
            AsyncQueue queue = AsyncQueue.get();
            try
            {
                Assert.False(ProjectManager.Instance.IsWorldAllRendered);
                queue.loaded_meshes = 1;
                queue.queued_meshes = 4;
                queue.meshLoaded("a.mesh", 1);
                Assert.Equal(25, Progress.Progress);
                Assert.True(Progress.Visible);
                Boot.Frames();
                Assert.False(ProjectManager.Instance.IsWorldAllRendered);

                queue.loaded_meshes = 4;
                queue.queued_meshes = 1;
                queue.meshLoaded("b.mesh", 2);
                Assert.Equal(75, Progress.Progress);
                queue.queued_meshes = 0;
                queue.meshLoaded("c.mesh", 3);
                Assert.False(Progress.Visible);
                queue.loaded_meshes = 0;
                Boot.Frames();
                Assert.True(ProjectManager.Instance.IsWorldAllRendered);
                Assert.Equal(100, Progress.Progress);
            }
            finally
            {
                queue.loaded_meshes = queue.queued_meshes = 0;
                T4Project.Done("t4-async");
            }
        }

        // J25: when meshes are made at once the world counts as rendered as soon as it is loaded.
        [Fact]
        public void WithMeshesMadeAtOnceTheWorldIsRenderedOnLoad()
        {
            Console.get().setInt("render_manager_create_meshes", 1);
            try
            {
                T4Project.Open("t4-sync", World);
                Assert.True(ProjectManager.Instance.IsWorldAllRendered);
            }
            finally
            {
                Console.get().setInt("render_manager_create_meshes", 0);
                T4Project.Done("t4-sync");
            }
        }
    }
}
