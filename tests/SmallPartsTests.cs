using System.Collections.Generic;
using DrabeRen.Framework.Elements;
using DrabeRen.Framework.Nodes;
using DrabeRen.Framework.Variables;
using Xunit;

namespace DrabeRen.Tests
{
    public class SmallPartsTests
    {
        // One wrapper per node id, gone when the world shuts down; Dispose drops the node's
        // children too (those with a wrapper); Copy swaps nodes, links and cache entries between
        // two wrappers.
        [Fact]
        public void NodeWrappersAreCachedPerIdAndDroppedWithTheWorld()
        {
            HandMadeProject.Open("t4-enode", "<node name=\"p\"><node name=\"c\"/><node name=\"bare\"/></node><node name=\"q\"/>");
            Node p = HandMadeProject.N("p"), c = HandMadeProject.N("c"), q = HandMadeProject.N("q");
            int qid = q.getID();
            try
            {
                ENode ep = ENode.Create(p), eq = ENode.Create(q);
                ENode.Create(c);
                Assert.Same(ep, ENode.Create(p));
                Assert.Same(ep, ENode.GetENode(p.getID()));

                var element = new DummyElement();
                ep.LinkElements.Add(element);
                Assert.True(ep.Copy(eq));
                Assert.Same(q, ep.Node);
                Assert.Same(p, eq.Node);
                Assert.Same(ep, ENode.GetENode(q.getID()));
                Assert.Same(eq, ENode.GetENode(p.getID()));
                Assert.Contains(element, eq.LinkElements);

                eq.Dispose();
                Assert.Null(ENode.GetENode(p.getID()));
                Assert.Null(ENode.GetENode(c.getID()));
                Assert.Same(ep, ENode.GetENode(q.getID()));
                element.Dispose();
            }
            finally { HandMadeProject.Done("t4-enode"); }
            Assert.Null(ENode.GetENode(qid));
        }

        // A variable tells its listeners of every value set, the same value again included.
        [Fact]
        public void AVariableTellsEveryValueSet()
        {
            var v = new VizVariable("speed");
            var told = new List<object>();
            v.ValueChanged += (sender, value) => { Assert.Same(v, sender); told.Add(value); };
            Assert.Equal(0, v.GetValue());
            v.SetValue(5);
            v.SetValue(5);
            Assert.Equal(new object[] { 5, 5 }, told);
            Assert.Equal(5, v.GetValue());
        }

        // A category takes elements as its children and passes its check state down to them;
        // a view category shows no check box, a dummy element starts with no parent.
        [Fact]
        public void ACategoryPassesItsCheckStateToItsElements()
        {
            Boot.Up();
            var category = new View3DCategory("t4-views");
            var dummy = new DummyElement();
            try
            {
                Assert.Null(dummy.Parent);
                Assert.False(category.ShowCheckBox);
                category.AddElement(dummy);
                Assert.Same(category, dummy.Parent);
                Assert.Contains(dummy, category.Children);

                category.CheckState = false;
                Assert.False(dummy.CheckState);
                Assert.Contains(dummy.ID, EditorView3D.Instance.HiddenElements);
                category.CheckState = true;
                Assert.DoesNotContain(dummy.ID, EditorView3D.Instance.HiddenElements);
                Assert.True(dummy.CheckState);
            }
            finally { dummy.Dispose(); category.Dispose(); }
        }
    }
}
