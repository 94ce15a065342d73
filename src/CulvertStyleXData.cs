/*
 * Keys of the style choices that the style manager saves in the drawing: the plug-in's dictionary
 * in the named objects dictionary, its two records (leader layout and table columns), and the
 * prefixes that mark the leader style entries among the field names. Every style prefix starts
 * with HeaderPrefix, which no field name does.
 */
namespace MTSupport
{
    public static class CulvertStyleOverridesXData
    {
        public const string RootDictionaryKey = "CULVERT_STYLE_OVERRIDES";
    }

    public static class CulvertLayoutStyleXData
    {
        public const string LayoutStateKey = "LAYOUT_STATE";
        public const string TableStyleStateKey = "TABLE_STATE";
        public const string HeaderPrefix = "@STYLE:";
        public const string AttachmentPrefix = HeaderPrefix + "ATTACH=";
        public const string TextHeightPrefix = HeaderPrefix + "TEXTHEIGHT=";
        public const string TextFramePrefix = HeaderPrefix + "FRAME=";
        public const string ArrowSizePrefix = HeaderPrefix + "ARROW=";
        public const string DoglegPrefix = HeaderPrefix + "DOGLEG=";
        public const string LandingGapPrefix = HeaderPrefix + "LANDINGGAP=";
        public const string DefaultTextStyle = "CulvertText";
    }
}
