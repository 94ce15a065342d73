/*
 * Ids, labels and tooltips of the plug-in's ribbon tab. The tab id is the one that
 * Execute.RemoveCulvertRibbon looks for.
 */
namespace CulvertBuilder
{
    /// <summary>
    /// Constant texts for the plug-in's ribbon: the tab's id and title, the captions of its three
    /// panels, and an id, caption and tooltip for each of its five buttons. Two tooltips mark their
    /// commands as Enterprise features.
    /// </summary>
    internal static class Strings
    {
        public const string TabId = "CULVERT_TAB";
        public const string TabTitle = "Culvert Builder";
        public const string AutoPanelTitle = "Culvert";
        public const string StylePanelTitle = "Style";
        public const string HelpPanelTitle = "Help";
        public const string CulvertButtonId = "CULVERT_BUILDER_BTN";
        public const string CulvertButtonText = "Culvert Builder";
        public const string CulvertButtonTooltip = "Create box and pipe culverts";
        public const string MultiButtonId = "CULVERT_MULTI_BTN";
        public const string MultiButtonText = "Mass Culvert";
        public const string MultiButtonTooltip = "Mass Culvert Creation (Enterprise)";
        public const string StyleButtonId = "CULVERT_STYLE_BTN";
        public const string StyleButtonText = "Style Manager";
        public const string StyleButtonTooltip = "Leader and table style settings (Enterprise)";
        public const string HelpButtonId = "CULVERT_HELP_BTN";
        public const string HelpButtonText = "Help";
        public const string HelpButtonTooltip = "Open the Culvert Builder manual";
        public const string AboutButtonId = "CULVERT_ABOUT_BTN";
        public const string AboutButtonText = "About";
        public const string AboutButtonTooltip = "About Culvert Builder and licensing";
    }
}
