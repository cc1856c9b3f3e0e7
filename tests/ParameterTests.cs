using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using DrabeRen.Framework.ParameterSpace;
using DrabeRen.Framework.Projects;
using Xunit;

namespace DrabeRen.Tests
{
    using File = System.IO.File;

    public class ParameterTests
    {
        static ParametersManager PM => ParametersManager.instance;

        // A beam (75001) with a bolt (75002) below it, and a column (75003).
        const string Nodes = "<node type=\"0\" id=\"75001\" name=\"beam\"><node type=\"0\" id=\"75002\" name=\"bolt\"/></node>" +
                             "<node type=\"0\" id=\"75003\" name=\"column\"/>";

        // Opens the project <storage>/<id>/ holding W.world with the given nodes (made once).
        static string Open(string id, string nodes = Nodes)
        {
            string dir = Boot.Storage + id + "/";
            Directory.CreateDirectory(dir);
            if (!File.Exists(dir + "W.world")) File.WriteAllText(dir + "W.world", "<world version=\"1\">" + nodes + "</world>");
            Assert.True(Boot.Open(id));
            return dir;
        }

        static void Close()
        {
            ProjectManager.Instance.Close();
            Boot.Frames(2);
        }

        static Node N(int id) => Node.getNode(id);

        static SharedParameter Shared(string name, object value, params int[] nodes)
        {
            SharedParameter p = PM.createSharedParameter("属性", name, true);
            p.Value = value;
            foreach (int id in nodes) PM.addSharedParameter(N(id), p);
            return p;
        }

        // A library file: parameters 材质=steel and 重量=7.5, the set "beam" holding both by index.
        static string Library(string version, bool editable) =>
            "<parameters version=\"" + version + "\"" + (editable ? " editable=\"1\"" : "") + ">" +
            "<parameter_collection><child_parameters>" +
            "<parameter name=\"材质\"><value type=\"TypeString\" class=\"System.String\" text=\"steel\"/></parameter>" +
            "<parameter name=\"重量\"><value type=\"TypeNumber\" class=\"System.Double\" text=\"7.5\"/></parameter>" +
            "</child_parameters></parameter_collection>" +
            "<parameter_sets><parameter_set name=\"beam\" size=\"2\" index=\"0 1\"/></parameter_sets></parameters>";

        // addLibrary, then the library LoadCompleted hands over (on the loading thread).
        static ParametersManager.Library Load(string name, out int thread)
        {
            ParametersManager.Library done = null;
            int on = 0;
            var signal = new ManualResetEventSlim();
            Action<ParametersManager.Library> handler = l => { done = l; on = Thread.CurrentThread.ManagedThreadId; signal.Set(); };
            PM.LoadCompleted += handler;
            try
            {
                Assert.Null(PM.addLibrary(name));
                Assert.True(signal.Wait(10000));
            }
            finally { PM.LoadCompleted -= handler; }
            thread = on;
            return done;
        }

        // Parameters made on nodes (a tree, a shared one) come back through node data and
        // the .proj, children find their parent's, the shared one counts its nodes once each.
        [Fact]
        public void NodeParametersComeBackThroughNodeDataAndTheProj()
        {
            Boot.Up();
            Open("t5-nodes");
            try
            {
                PM.createParameters(N(75001)).createParameter("结构:梁:长度", 12.5);
                PM.createParameters(N(75003));
                SharedParameter grade = Shared("等级", "A", 75002, 75003);
                Assert.False(PM.addSharedParameter(N(75001), grade));
                ProjectManager.Instance.Save();
                Close();

                Open("t5-nodes");
                Parameters p = PM.getParameters(N(75002));
                Assert.Same(p, PM.getParameters(N(75001)));
                Parameter length = p.findParameterByCaption("长度", false);
                Assert.Equal("结构:梁:长度", length.Name);
                Assert.Equal(12.5, length.Value);
                Assert.Equal("梁", p.findParameter("结构:梁", false).Caption);
                SharedParameter back = PM.getSharedParameter(grade.ID);
                Assert.Equal("A", back.Value);
                Assert.Equal(new[] { 75001, 75003 }, back.Nodes.OrderBy(i => i));
                Assert.Same(back, PM.getParameters(N(75003)).findParameterByCaption("等级", false));
            }
            finally { Close(); }
        }

        // "category:group:name" (or ##) builds the tree; one part goes to the default
        // category; separators alone or a leaf on a group's path give nothing; a name is made
        // once; found by name or caption, exact or fuzzy; removing a leaf tells so, and an
        // emptied group goes with its leaf.
        [Fact]
        public void NamesBuildTheCategoryGroupTree()
        {
            var set = new ParameterSet("t5");
            Assert.Null(set.createParameter(":##:", 1));
            Parameter speed = set.createParameter("layer##x:speed", 2.0);
            Assert.Equal(new[] { "layer:x:speed", "speed", "layer" }, new[] { speed.Name, speed.Caption, speed.Category });
            Parameter group;
            set.findParameter(out group, "layer:x");
            Assert.True(group.isCollection);
            Assert.Equal("x", group.Caption);
            Assert.Equal("自定义:plain", set.createParameter("plain", 1).Name);
            bool created = true;
            Assert.Same(speed, set.createParameter(new[] { "layer", "x", "speed" }, 9, ref created));
            Assert.False(created);
            Assert.Equal(2.0, speed.Value);
            set.createParameter("a:b", 1);
            Assert.Null(set.createParameter("a:b:c", 1));

            Parameter found;
            set.findParameter(out found, "spe", true, true);
            Assert.Same(speed, found);
            set.findParameter(out found, "spe", false, true);
            Assert.Null(found);
            set.findParameter(out found, "x:sp", true);
            Assert.Same(speed, found);

            set.createParameter("layer:x:slow", 1.0);
            Assert.True(set.removeByName("layer:x:slow"));
            Assert.True(set.containsName("layer:x:speed"));
            Assert.True(set.removeByName("layer:x:speed"));
            Assert.False(set.containsName("layer:x"));
            Assert.Equal(2, set.Total);
        }

        // A shared parameter counts the nodes holding it; removing it from a node (by name,
        // or through a child node) lets that node go, and when the last one goes (clear) the
        // manager drops it.
        [Fact]
        public void SharedParametersCountNodesUntilTheLastLetsGo()
        {
            Boot.Up();
            Open("t5-shared");
            try
            {
                Parameters beam = PM.createParameters(N(75001)), column = PM.createParameters(N(75003));
                beam.createParameter("备注", "x");
                SharedParameter grade = Shared("等级", "A", 75001, 75003);
                SharedParameter zone = Shared("区域", "Z", 75001);

                Assert.True(beam.removeParameterByName("自定义:备注"));
                Assert.Null(beam.findParameter("自定义:备注", false));
                Assert.True(beam.removeParameterByName("属性:等级"));
                Assert.Equal(new[] { 75003 }, grade.Nodes);
                PM.removeSharedParameter(N(75002), zone);
                Assert.Empty(zone.Nodes);
                Assert.Null(PM.getSharedParameter(zone.ID));
                Assert.Same(grade, PM.getSharedParameter(grade.ID));
                column.clear();
                Assert.Empty(grade.Nodes);
                Assert.Null(PM.getSharedParameter(grade.ID));
            }
            finally { Close(); }
        }

        // The grid's descriptor of a parameter gives the parameter's attributes and its own,
        // the same however often the grid asks.
        [Fact]
        public void AParameterDescriptorGivesTheSameAttributesEachTime()
        {
            Parameter speed = new ParameterSet("t5").createParameter("speed", 2.0);
            speed.Attibutes.Add(new CategoryAttribute("c"));
            var d = new ParameterDescriptor(speed, new Attribute[] { new DescriptionAttribute("d") });
            Assert.Equal(2, d.Attributes.Count);
            Assert.Equal(2, d.Attributes.Count);
            Assert.Single(speed.Attibutes);
        }

        public struct Pair { public float a; public int b; }

        public class Tag : ParameterIdObject { }

        // A set's tree, values of each kind, flags and the objects that ask for it come back
        // from a state Stream.
        [Fact]
        public void ParameterSetRoundTripsThroughAStateStream()
        {
            var set = new ParameterSet("t5");
            set.createParameter("a:b:text", "x y ", true);
            set.createParameter("a:b:real", 0.1);
            set.createParameter("a:flag", true);
            set.createParameter("pair", new Pair { a = 1.5f, b = -2 });
            set.createParameter("colour", System.Drawing.Color.FromArgb(10, 20, 30, 40));
            set.createParameter("none", null);
            set.add(new Tag { id = 7, NeedSave = true });
            set.add(new Tag { id = 8 });
            var stream = new Stream();
            set.saveState(stream);

            var back = new ParameterSet();
            back.restoreState(stream);
            Assert.Equal("t5", back.Name);
            Assert.Equal(set.Total, back.Total);
            var names = new List<string>();
            back.loopParameters(p =>
            {
                Parameter was;
                set.findParameter(out was, p.Name);
                Assert.Equal(was.isCollection, p.isCollection);
                if (!p.isCollection) Assert.Equal(was.Value, p.Value);
                Assert.Equal(was.ReadOnly, p.ReadOnly);
                names.Add(p.Caption);
                return false;
            });
            Assert.Contains("b", names);
            var root = (ParameterCollection)back.bindObject;
            Assert.Equal(1, root.ObjectCount);
            Assert.Equal(7, ((Tag)root.GetObject(0)).id);
        }

        // A library file loads on its own thread and raises LoadCompleted; its set put on a
        // node shows in the grid and makes the node found by its parameters, with a table of
        // them; the parameters of a library that is not editable can't be removed; taking the
        // set off the node (by reference or by index) takes it out of the grid and the queries.
        // A set's library is found by the set's key; a made library takes sets.
        [Fact]
        public void ALibraryLoadsOnItsThreadAndItsSetMakesNodesFound()
        {
            Boot.Up();
            string dir = Open("t5-library");
            try
            {
                File.WriteAllText(dir + "beams.xml", Library("1.2", false));
                int thread;
                ParametersManager.Library lib = Load("beams.xml", out thread);
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, thread);
                Assert.Equal("beams.xml", lib.name);
                Assert.Same(lib, PM.addLibrary("beams.xml"));
                Assert.True(PM.ColumnsCaption.Columns.Contains("材质"));

                ParameterSet set = PM.getParameterSet("beam");
                Parameters p = PM.createParameters(N(75001));
                p.addLibrarySet(set);
                Assert.NotNull(TypeDescriptor.GetProperties(p.BindObject).Find("材质", false));
                var steel = new[] { Tuple.Create("材质", "Equal", "'steel'") };
                Assert.Equal(new[] { 75001 }, PM.findNodes(steel).Select(n => n.getID()));
                var table = PM.doQuery(steel[0], false);
                Assert.Equal(1, table.Rows.Count);
                Assert.Equal("beam", table.Rows[0]["Name"]);
                Assert.Equal("7.5", table.Rows[0]["重量"]);
                Parameter weight;
                set.findParameter(out weight, "重量");
                Assert.False(set.remove(weight));

                p.removeLibrarySet(set);
                Assert.Null(TypeDescriptor.GetProperties(p.BindObject).Find("材质", false));
                Assert.Empty(PM.findNodes(steel));
                p.removeLibrarySet(p.addLibrarySet(set));
                Assert.Null(TypeDescriptor.GetProperties(p.BindObject).Find("材质", false));

                Assert.Equal("beams.xml", PM.getLibraryName("beam"));
                Assert.Null(PM.getLibraryName("column"));
                PM.createLibrary("made.xml");
                PM.addLibrarySet("made.xml", new ParameterSet("made"));
                Assert.Equal("made", PM.getLibrarySet("made.xml", "made").Name);
            }
            finally { Close(); }
        }

        // A library entry that holds its load on the loading thread until the test lets it go.
        public class Slow : SetObject
        {
            public static readonly ManualResetEventSlim In = new ManualResetEventSlim(), Go = new ManualResetEventSlim();
            public override void loadWorld(Xml xml) { In.Set(); Go.Wait(10000); base.loadWorld(xml); }
        }

        // Clearing while a library still loads ends the load and leaves nothing for
        // getParameterSet to wait for.
        [Fact]
        public void ClearingWhileALibraryLoadsLeavesNothingToWaitFor()
        {
            Boot.Up();
            string file = Boot.Root + "t5-slow.xml";
            File.WriteAllText(file, "<parameters version=\"1.2\"><parameter_objects><parameter_object type=\"serial_object\" key=\"k\">" +
                "<object_type_info type=\"" + typeof(Slow).FullName + "\" assembly=\"draberen.tests\"/></parameter_object></parameter_objects></parameters>");
            Assert.Null(PM.addLibrary(file));
            Assert.True(Slow.In.Wait(10000));
            PM.clear();
            Assert.True(PM.ParameterIsAsyncLoaded);
            Assert.False(PM.isLibrary(file));
        }

        // A library file of another version is not added (LoadCompleted still comes).
        [Fact]
        public void ALibraryOfABadVersionIsNotAdded()
        {
            Boot.Up();
            string file = Boot.Root + "t5-old.xml";
            File.WriteAllText(file, Library("1.0", true));
            int thread;
            Assert.Equal(file, Load(file, out thread).name);
            Assert.False(PM.isLibrary(file));
            Assert.Null(PM.getParameterSet("beam"));
        }

        // The project save rewrites an editable library (with the changes to its sets and
        // its library parameters) and leaves the others; the next open loads both and puts the
        // sets back on their nodes.
        [Fact]
        public void EditableLibrariesAreSavedWithTheProject()
        {
            Boot.Up();
            string dir = Open("t5-editable");
            try
            {
                File.WriteAllText(dir + "tools.xml", Library("1.2", true).Replace("beam", "tool"));
                File.WriteAllText(dir + "beams.xml", Library("1.2", false));
                int thread;
                Load("tools.xml", out thread);
                Load("beams.xml", out thread);
                PM.getParameterSet("tool").createParameter("工具:备注", "new");
                PM.createParameters(N(75003)).addLibrarySet(PM.getParameterSet("tool"));
                PM.createParameters(N(75001)).addLibrarySet(PM.getParameterSet("beam"));
                ProjectManager.Instance.Save();
                Assert.Equal(Library("1.2", false), File.ReadAllText(dir + "beams.xml"));
                Close();

                Open("t5-editable");
                Parameters column = PM.getParameters(N(75003));
                Assert.Equal("new", column.findParameter("工具:备注", true).Value);
                Assert.Equal(7.5, column.findParameterByCaption("重量", true).Value);
                Assert.Equal(new[] { 75001, 75003 }, PM.findNodes(new[] { Tuple.Create("材质", "Like", "STEEL") }).Select(n => n.getID()).OrderBy(i => i));
            }
            finally { Close(); }
        }

        const string QueryNodes = "<node type=\"0\" id=\"76001\" name=\"a\"/><node type=\"0\" id=\"76002\" name=\"b\"/>" +
                                  "<node type=\"0\" id=\"76003\" name=\"c\" enabled=\"0\"/>";

        // The three nodes get 材质 steel-A, Steel-B and "" (76003 hidden), 76001 and 76003 also 等级 1.
        static void FillQuery()
        {
            foreach (int n in new[] { 76001, 76002, 76003 }) PM.createParameters(N(n));
            Shared("材质", "steel-A", 76001);
            Shared("材质", "Steel-B", 76002);
            Shared("材质", "", 76003);
            Shared("等级", "1", 76001, 76003);
        }

        // Each query operator picks the nodes whose value passes it (quotes trimmed).
        [Theory]
        [InlineData("Like", "'STEEL'", "76001 76002")]
        [InlineData("Not Like", "steel", "76003")]
        [InlineData("Contains", "steel", "76001")]
        [InlineData("Not Contains", "-A", "76002 76003")]
        [InlineData("In", "steel-A;iron", "76001 76003")]
        [InlineData("Not In", "steel-A;iron", "76002")]
        [InlineData("Equal", "Steel-B", "76002")]
        [InlineData("NotEqual", "Steel-B", "76001 76003")]
        [InlineData("StartsWith", "Steel", "76002")]
        [InlineData("EndsWith", "A", "76001")]
        [InlineData("Greater", "0", "")]
        [InlineData("IsNullOrEmpty", "", "76003")]
        [InlineData("Not IsNullOrEmpty", "", "76001 76002")]
        [InlineData("Other", "Steel-B", "76001 76003")]
        public void EachQueryOperatorPicksItsNodes(string op, string value, string ids)
        {
            Boot.Up();
            Open("t5-query", QueryNodes);
            FillQuery();
            try
            {
                var table = PM.doQuery(Tuple.Create("材质", op, value), true);
                Assert.Equal(ids, string.Join(" ", table.Rows.Cast<System.Data.DataRow>().Select(r => r["ID"]).OrderBy(i => i)));
            }
            finally { Close(); }
        }

        // doQuery joins conditions with And or Or and gives nothing without parameters;
        // findNodes matches by caption or by name and can skip hidden nodes; findParameters
        // matches by name; a parameter without a value is compared as empty.
        [Fact]
        public void QueriesJoinConditionsAndMatchByCaptionOrName()
        {
            Boot.Up();
            Open("t5-join", QueryNodes);
            try
            {
                Assert.Null(PM.doQuery(Tuple.Create("材质", "Equal", "x"), true));
                FillQuery();
                var both = new List<Tuple<string, string, string>> { Tuple.Create("材质", "Like", "steel"), Tuple.Create("等级", "Equal", "1") };
                Func<System.Data.DataTable, string> ids = t => string.Join(" ", t.Rows.Cast<System.Data.DataRow>().Select(r => r["ID"]).OrderBy(i => i));
                Assert.Equal("76001", ids(PM.doQuery(both, "And", true)));
                Assert.Equal("76001 76002 76003", ids(PM.doQuery(both, "Or", true)));

                var grade = new[] { Tuple.Create("等级", "Equal", "1") };
                Assert.Equal(new[] { 76001, 76003 }, PM.findNodes(grade, false, true).Select(n => n.getID()).OrderBy(i => i));
                Assert.Equal(new[] { 76001 }, PM.findNodes(grade, true, true).Select(n => n.getID()));
                Assert.Empty(PM.findNodes(grade));
                var byName = new[] { Tuple.Create("属性:等级", "Equal", "1") };
                Assert.Equal(new[] { 76001, 76003 }, PM.findNodes(byName).Select(n => n.getID()).OrderBy(i => i));
                Assert.Equal("1", PM.findParameters(byName).Single().Value);

                Shared("备注", null, 76002);
                Assert.Equal(new[] { 76002 }, PM.findNodes(new[] { Tuple.Create("备注", "Not Like", "x") }, false, true).Select(n => n.getID()));
                Assert.Null(PM.getSharedParameter("备注:x"));
            }
            finally { Close(); }
        }
    }
}
