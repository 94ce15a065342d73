/*
 * Tests the style manager. On trial it shows the Enterprise message. On Apply it rebuilds every
 * culvert leader with the chosen field layout and text height. The schema tab sets the table
 * columns, a saved label heads the default layout, and Apply handles no culverts or an erased
 * leader. Style_Manager keeps its last leader and table layouts in static fields, so choices carry
 * over to later instances in a session. xUnit makes a new instance per test and calls Dispose
 * after each one, which clears both fields so no test sees an earlier choice.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CulvertBuilder.Tests
{
    /// <summary>
    /// Behind the Enterprise check the style manager is created directly, as its ribbon handler
    /// does once the check has passed. The layouts it remembers for the session are put back after.
    /// </summary>
    public class StyleManagerTests : IDisposable
    {
        public void Dispose()
        {
            foreach (string field in new[] { "lastSelectedLayout", "lastSelectedTableLayout" })
                typeof(Style_Manager).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        private static Style_Manager Open()
        {
            var manager = new Style_Manager();
            manager.Show();
            return manager;
        }

        [Fact]
        public void TrialIsToldThatTheStyleManagerNeedsEnterprise()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                new StyleCommandHandler().Execute(null);
                Host.Pump(300);
                // The style handler shows the same message text as the mass creation handler.
                Assert.Contains(Host.Messages, m => m.StartsWith("Mass Culvert Creation requires an Enterprise license."));
                Assert.Null(Host.Open<Style_Manager>());
            });
        }

        [Fact]
        public void ApplyReplacesEveryLeaderSavesTheChoiceAndTheTableUsesItsColumns()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                // Two box culverts 30 apart; C2 has one cell, and C1 keeps the default, which the
                // leader text shows as 2 barrels.
                Host.BoxCulvert(gui, doc, "C1", 0);
                Host.BoxCulvert(gui, doc, "C2", 30, cells: "1");
                var oldLeaders = Host.Entities(doc).OfType<MLeader>().Select(l => l.Handle.ToString()).ToList();

                var manager = Open();
                manager.SetLayout(new[] { "barrels", "length" });
                Host.Field<NumericUpDown>(manager, "nudTextHeight").Value = 5;
                Host.Click(manager, "btnApply");
                Host.Field<TabControl>(manager, "tabControl").SelectedIndex = 1;
                manager.SetTableLayout(new[] { "barrels", "cover" });
                Host.Click(manager, "btnSchemaApply");
                manager.Close();

                var leaders = Host.Entities(doc).OfType<MLeader>().ToList();
                // No old handle survives, because Apply replaces each leader with a new one.
                Assert.Empty(leaders.Select(l => l.Handle.ToString()).Intersect(oldLeaders));
                // Each layout field becomes a "name: value" line in the chosen order; length is 20
                // for both culverts.
                Assert.Equal(new[] { "barrels: 2\nlength: 20", "barrels: 1\nlength: 20" }, leaders.Select(l => l.MText.Text));
                Assert.All(leaders, l => Assert.Equal(5, l.TextHeight));

                var reopened = Open();
                // A new manager opens on the layout and text height saved by the earlier Apply.
                Assert.Equal(new[] { "barrels", "length" }, reopened.GetSelectedLayout());
                Assert.Equal(5, Host.Field<NumericUpDown>(reopened, "nudTextHeight").Value);
                reopened.Close();

                // Answers the point prompt raised by the table button.
                Host.Answer("0,-20");
                Host.Click(gui, "tableButton");
                Table table = Host.Entities(doc).OfType<Table>().Single();
                // The header row starts with name, followed by the schema columns in the order
                // they were set.
                Assert.Equal(new[] { "name", "barrels", "cover" }, Enumerable.Range(0, table.NumColumns).Select(c => table.Cells[0, c].TextString));
            });
        }

        [Fact]
        public void ApplyPutsASavedLabelAtItsPlaceInTheDefaultLayout()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                Host.BoxCulvert(gui, doc, "C1", 0);
                // Exactly one entity carries an extension dictionary; its C1_Metadata Xrecord
                // holds the culvert's key=value strings.
                Entity carrier = Host.Entities(doc).Single(e => e.ExtensionDictionary.IsValid);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var dictionary = (DBDictionary)tr.GetObject(carrier.ExtensionDictionary, OpenMode.ForRead);
                    var record = (Xrecord)tr.GetObject(dictionary.GetAt("C1_Metadata"), OpenMode.ForWrite);
                    // Appending Label=Bridge 7 gives the culvert a saved label, as if it had been
                    // stored with it.
                    record.Data = new ResultBuffer(record.Data.AsArray()
                        .Append(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "Label=Bridge 7")).ToArray());
                    tr.Commit();
                }

                var manager = Open();
                Host.Click(manager, "btnApply");
                manager.Close();

                // With the default layout the label forms the first line, ahead of the size line.
                Assert.StartsWith("Bridge 7\nsize: 2 x 3000 x 1500\n", Host.Entities(doc).OfType<MLeader>().Single().MText.Text);
            });
        }

        [Fact]
        public void ApplyWithoutCulvertsOrWithAnErasedLeader()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var manager = Open();
                Host.Click(manager, "btnApply");
                // A drawing with no culverts reports zero updated leaders without failing.
                Assert.Contains("Updated 0 culvert leader(s)", Host.Output.ToString());

                var gui = Host.CulvertWindow();
                Host.BoxCulvert(gui, doc, "C1", 0);
                MLeader leader = Host.Entities(doc).OfType<MLeader>().Single();
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Only the leader is erased and the culvert's data stays, so Apply still
                    // counts one culvert and draws a single fresh leader.
                    tr.GetObject(leader.ObjectId, OpenMode.ForWrite).Erase(true);
                    tr.Commit();
                }
                Host.Click(manager, "btnApply");
                manager.Close();

                Assert.Contains("Updated 1 culvert leader(s)", Host.Output.ToString());
                Assert.Single(Host.Entities(doc).OfType<MLeader>());
            });
        }
    }
}
