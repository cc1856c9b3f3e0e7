using System;
using DrabeRen.Framework.Common;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    public class BoundTests
    {
        const string World =
            "<node type=\"21\" name=\"f\"><transform>1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1</transform><bounds>0 0 0 4 2 2</bounds></node>" +
            "<node type=\"23\" name=\"k\"><bounds>-2 -2 -2 0 0 0</bounds></node>" +
            "<node type=\"10\" name=\"o\"><bounds>-50 0 0 -49 1 1</bounds><node type=\"20\" name=\"p\"><bounds>0 5 0 1 6 1</bounds></node></node>" +
            "<node type=\"22\" name=\"huge\"><bounds>0 0 0 5000 1 1</bounds></node>" +
            "<node type=\"11\" name=\"fx\" radius=\"0.25\"/><node name=\"empty\"/>" +
            "<node type=\"23\" name=\"turned\"><transform>0 1 0 0 -1 0 0 0 0 0 1 0 7 7 7 1</transform></node>";

        static void Same(double x, double y, double z, dvec3 v) =>
            Assert.True(MathLib.compare(new dvec3(x, y, z), v, 1e-5), v.ToString());

        static Node N(string name) => HandMadeProject.N(name);

        // The world bounds come from the folder, blank and displayed-physics nodes of the scene
        // (children too, objects themselves not, boxes past ±3000 not); the change is announced
        // with the radius. An empty scene gives the defaults without an event.
        [Fact]
        public void WorldBoundsComeFromTheScenesBoundingNodes()
        {
            HandMadeProject.Open("t4-bounds", World);
            float told = -1;
            BoundData.WorldBoundChangedEventHandler on = r => told = r;
            BoundData.WorldBoundChangedEvent += on;
            try
            {
                BoundData.updateWorldBoundData();
                Same(-2, -2, -2, BoundData.WorldMin);
                Same(14, 6, 2, BoundData.WorldMax);
                Same(6, 2, 0, BoundData.WorldCenter);
                Assert.Equal(Math.Sqrt(84), BoundData.WorldRadius, 4);
                Assert.Equal(BoundData.WorldRadius, told);

                // Only the given nodes (an object stands for its children); partial only grows.
                BoundData.getNodesBoundData(new[] { N("o"), null, N("k") }, out float radius, out dvec3 center, out dvec3 max, out dvec3 min);
                Same(-2, -2, -2, min);
                Same(1, 6, 1, max);
                BoundData.updateWorldBoundData(new[] { N("k") }, false);
                Same(0, 0, 0, BoundData.WorldMax);
                BoundData.updateWorldBoundData(new[] { N("f"), N("k") }, true);
                Same(14, 2, 2, BoundData.WorldMax);
                BoundData.getNodesBoundData(new[] { N("huge") }, out radius, out center, out max, out min);
                Same(25, 25, 25, max);
                Same(-25, -25, -25, min);

                told = -1;
                HandMadeProject.Done("t4-bounds");
                BoundData.updateWorldBoundData();
                Assert.Equal(50, BoundData.WorldRadius);
                Same(0, 0, 0, BoundData.WorldCenter);
                Assert.Equal(-1, told);
            }
            finally
            {
                BoundData.WorldBoundChangedEvent -= on;
                if (ProjectManager.Instance.FindProject("t4-bounds") != null) HandMadeProject.Done("t4-bounds");
            }
        }

        // A selection's centre is the middle of its nodes' centres (bounds, else position, and
        // always position for displayed-physics nodes), its radius a sphere around them; a node's
        // radius is its sphere's (particles: the mean particle radius; none: 1); the pivot
        // transform keeps the node's rotation and puts it at the selection's centre.
        [Fact]
        public void SelectionCentreRadiusAndPivot()
        {
            HandMadeProject.Open("t4-centre", World);
            try
            {
                Node[] sel = { N("k"), N("f") };
                Same(5.5, 0, 0, BoundData.getNodesWorldCenter(sel));
                Assert.Equal(Math.Sqrt(177) / 2, BoundData.getNodesWorldRadius(sel), 4);
                Same(0, 0, 0, BoundData.getNodesWorldCenter(new[] { N("p") }));
                Same(7, 7, 7, BoundData.getNodesWorldCenter(new[] { N("turned") }));

                Assert.Equal(Math.Sqrt(3), BoundData.getBoundRadius(N("k")), 4);
                Assert.Equal(0.25f, BoundData.getBoundRadius(N("fx")));
                Assert.Equal(1f, BoundData.getBoundRadius(N("empty")));

                dmat4 t = BoundData.getNodesWorldTransform(sel, N("turned"), true);
                Same(5.5, 0, 0, t.getColumn3(3));
                Same(-1, 0, 0, t.getColumn3(1));
                Same(7, 7, 7, BoundData.getNodesWorldTransform(sel, N("turned"), false).getColumn3(3));
            }
            finally { HandMadeProject.Done("t4-centre"); }
        }
    }
}
