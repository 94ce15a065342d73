/*
 * Exercises the ribbon code against a tab built by PluginTab, whose five buttons sit in three
 * panels. The tests cover removal with and without the tab present, enabling by licence and by an
 * open window, and teardown by the initializer. PluginTab adds the tab to the live ribbon, so each
 * test either expects the code under test to remove it or removes it in a finally block.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Windows;
using Xunit;

namespace CulvertBuilder.Tests
{
    /// <summary>
    /// The ribbon's own logic on a tab laid out as CreateRibbonButton lays it out (that method
    /// sets WPF properties, which Mono lacks, so the tab is built here).
    /// </summary>
    public class RibbonTests
    {
        /// <summary>
        /// The panel and button order fixes the order in which Enabled flattens the buttons, which
        /// gives the five-element arrays asserted below.
        /// </summary>
        private static RibbonTab PluginTab()
        {
            var tab = new RibbonTab { Id = "CULVERT_TAB", Title = "Culvert Builder" };
            foreach (var ids in new[] { new[] { "CULVERT_BUILDER_BTN", "CULVERT_MULTI_BTN" }, new[] { "CULVERT_STYLE_BTN" }, new[] { "CULVERT_HELP_BTN", "CULVERT_ABOUT_BTN" } })
            {
                var source = new RibbonPanelSource();
                foreach (string id in ids) source.Items.Add(new RibbonButton { Id = id });
                tab.Panels.Add(new RibbonPanel { Source = source });
            }
            ComponentManager.Ribbon.Tabs.Add(tab);
            return tab;
        }

        private static bool[] Enabled(RibbonTab tab) =>
            tab.Panels.SelectMany(p => p.Source.Items).Select(i => i.IsEnabled).ToArray();

        [Fact]
        public void RemoveCulvertRibbonRemovesTheTabOrSaysItIsNotThere()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                Execute.RemoveCulvertRibbon();
                // With no plug-in tab on the ribbon, the command only reports that the tab is
                // missing.
                Assert.Contains("Culvert Builder ribbon tab not found.", Host.Output.ToString());

                var tab = PluginTab();
                Execute.RemoveCulvertRibbon();
                Assert.DoesNotContain(tab, ComponentManager.Ribbon.Tabs);
                Assert.Contains("Culvert Builder ribbon tab removed.", Host.Output.ToString());
            });
        }

        [Fact]
        public void TrialGatesTheEnterpriseButtonsAndAnOpenWindowDisablesTheRest()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                var tab = PluginTab();
                try
                {
                    RibbonManager.UpdateLicenseGatedControls();
                    // On trial, the multi and style buttons at positions 2 and 3 are disabled,
                    // while builder, help and about stay enabled.
                    Assert.Equal(new[] { true, false, false, true, true }, Enabled(tab));

                    var form = new MultiGUI();
                    // All buttons are disabled as when a window opens. Showing and closing the
                    // form then restores the licence-gated state rather than enabling all five.
                    RibbonManager.SetPluginButtonsEnabled(false);
                    Assert.All(Enabled(tab), Assert.False);
                    form.Show();
                    form.Close();
                    Assert.Equal(new[] { true, false, false, true, true }, Enabled(tab));
                }
                finally
                {
                    // Takes the tab off the shared ribbon even when an assert fails, so later
                    // tests start without it.
                    RibbonManager.RemoveRibbon();
                }
            });
        }

        [Fact]
        public void TerminateRemovesTheTabAndStopsFollowingDrawings()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var tab = PluginTab();
                var initializer = new RibbonManager.RibbonInitializer();
                // Terminate alone is enough to take the tab off the ribbon.
                initializer.Terminate();
                Assert.DoesNotContain(tab, ComponentManager.Ribbon.Tabs);

                try
                {
                    var gui = Host.CulvertWindow();
                    // After Terminate, closing the drawing no longer closes the culvert window, so
                    // it stays undisposed and is closed by hand.
                    doc.CloseAndDiscard();
                    Assert.False(gui.IsDisposed);
                    gui.Close();
                }
                finally
                {
                    // The host loads the plug-in once; starting it again needs its guard reset.
                    typeof(RibbonManager.RibbonInitializer).GetField("_isInitialized", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
                    // Runs again only because the guard was cleared above, which restores the
                    // plug-in for later tests.
                    initializer.Initialize();
                }
            });
        }
    }
}
