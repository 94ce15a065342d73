/*
 * Lets the user choose and order culvert fields for leader labels and schedule table columns, and
 * set the leader text style and geometry. It stores those choices in a shared dictionary under the
 * drawing's named objects dictionary and rebuilds every culvert leader in model space. At load,
 * each tab is filled from the drawing record first, then from the static lists remembered for the
 * session, then from the built-in defaults. The leader tab's Apply saves fields and prefixed style
 * entries into one Xrecord, then, in the same transaction, replaces each culvert's old leader and
 * label entities with a new styled leader built from the culvert's metadata Xrecord. The table
 * tab's Apply writes the column list to a second Xrecord, and OK runs both Apply paths before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using MTSupport;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CulvertBuilder
{
    /// <summary>
    /// All drawing access goes through MdiActiveDocument, both at load and at each Apply. With no
    /// document open those steps are skipped, and only the list boxes, the remembered lists and the
    /// defaults are used.
    /// </summary>
    public class Style_Manager : System.Windows.Forms.Form
    {
        /// <summary>
        /// The nine names offered in the attachment combo. ParseAttachment also checks parsed enum
        /// values against this list and maps any other name to TopLeft.
        /// </summary>
        private static readonly string[] AttachmentOptions =
        {
            "TopLeft",
            "TopCenter",
            "TopRight",
            "MiddleLeft",
            "MiddleCenter",
            "MiddleRight",
            "BottomLeft",
            "BottomCenter",
            "BottomRight"
        };

        /// <summary>
        /// Full field set for leader labels. SetLayout drops any saved or remembered field that is
        /// not in this list, so a name must be added here before it can appear on the leader tab.
        /// </summary>
        internal static readonly string[] DefaultAvailableFields =
        {
            "Label",
            "size",
            "width",
            "height",
            "length",
            "roadwidth",
            "roadoverlay",
            "roadovera",
            "diameter",
            "rebarsize",
            "rebaramount",
            "rebarSpacingAverage",
            "barrels",
            "chamferInDegrees"
        };

        /// <summary>
        /// Full column set for the table tab. It has columns the leader list lacks, such as angle,
        /// cover and the areas, and SetTableLayout filters saved columns against it the same way.
        /// </summary>
        internal static readonly string[] DefaultTableAvailableFields =
        {
            "size",
            "width",
            "height",
            "length",
            "roadwidth",
            "roadoverlay",
            "roadovera",
            "angle",
            "cover",
            "diameter",
            "concretearea",
            "concretevolume",
            "dateOfConstruction",
            "rebarsize",
            "rebaramount",
            "rebarSpacingAverage",
            "roadArea",
            "roadAreaOverlay",
            "barrels",
            "chamferInDegrees"
        };

        /// <summary>
        /// These are static, so the last applied selections outlive one dialog and act as the
        /// second fallback at load, after the drawing record and before the defaults. They hold
        /// snapshots of the list boxes taken when Apply is pressed, not live views.
        /// </summary>
        private static IReadOnlyList<string> lastSelectedLayout;
        private static IReadOnlyList<string> lastSelectedTableLayout;

        /// <summary>
        /// Read-only outside the class; only the Apply handlers change these, through the private
        /// setters.
        /// </summary>
        public static IReadOnlyList<string> LastSelectedLayout => lastSelectedLayout;
        private static void SetLastSelectedLayout(IReadOnlyList<string> value) => lastSelectedLayout = value;

        public static IReadOnlyList<string> LastSelectedTableLayout => lastSelectedTableLayout;
        private static void SetLastSelectedTableLayout(IReadOnlyList<string> value) => lastSelectedTableLayout = value;

        /// <summary>
        /// Writes one Xrecord holding the leader field order followed by the style entries, and
        /// replaces any earlier record in full. Blank field names are dropped, and a null layout
        /// saves no fields. When settings is present, seven prefixed strings follow: numbers in
        /// invariant culture and the frame flag as 1 or 0. For example, layout size,width with text
        /// height 2.5 stores size, width, the text style entry, the attachment entry, then
        /// TextHeightPrefix followed by 2.5, and so on. Nothing persists unless the caller commits
        /// the transaction.
        /// </summary>
        private static void SaveLayoutStyleStateToDatabase(Database database, Transaction transaction, IEnumerable<string> layout, LeaderSettings settings)
        {
            // Without a database or a transaction nothing is written and no error is raised.
            if (database == null || transaction == null)
            {
                return;
            }

            // The shared root dictionary is created on first save. The named objects dictionary is
            // opened for read and upgraded only when the new entry must be added.
            var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary root;
            if (!nod.Contains(CulvertStyleOverridesXData.RootDictionaryKey))
            {
                nod.UpgradeOpen();
                root = new DBDictionary();
                nod.SetAt(CulvertStyleOverridesXData.RootDictionaryKey, root);
                transaction.AddNewlyCreatedDBObject(root, true);
            }
            else
            {
                root = (DBDictionary)transaction.GetObject(nod.GetAt(CulvertStyleOverridesXData.RootDictionaryKey), OpenMode.ForRead);
            }

            var cleanedLayout = new List<string>();
            // A null layout is treated as empty, so only style entries are stored.
            foreach (var field in layout ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(field))
                {
                    continue;
                }

                cleanedLayout.Add(field);
            }

            // With null settings only field names are stored, so a later load takes every style
            // value from the LeaderSettings defaults.
            if (settings != null)
            {
                cleanedLayout.Add(CulvertLayoutStyleXData.HeaderPrefix + (settings.TextStyle ?? CulvertLayoutStyleXData.DefaultTextStyle));
                cleanedLayout.Add(CulvertLayoutStyleXData.AttachmentPrefix + (settings.Attachment ?? "TopLeft"));
                cleanedLayout.Add(CulvertLayoutStyleXData.TextHeightPrefix + settings.TextHeight.ToString(CultureInfo.InvariantCulture));
                cleanedLayout.Add(CulvertLayoutStyleXData.TextFramePrefix + (settings.ShowFrame ? "1" : "0"));
                cleanedLayout.Add(CulvertLayoutStyleXData.ArrowSizePrefix + settings.ArrowSize.ToString(CultureInfo.InvariantCulture));
                cleanedLayout.Add(CulvertLayoutStyleXData.DoglegPrefix + settings.Dogleg.ToString(CultureInfo.InvariantCulture));
                cleanedLayout.Add(CulvertLayoutStyleXData.LandingGapPrefix + settings.LandingGap.ToString(CultureInfo.InvariantCulture));
            }

            // Every entry, field or style, is stored as an extended-data ASCII string, the form
            // both readers scan.
            ResultBuffer rb = new ResultBuffer(cleanedLayout
                .Select(v => new TypedValue((int)DxfCode.ExtendedDataAsciiString, v ?? string.Empty))
                .ToArray());

            // The record is overwritten in place if it exists; otherwise a new one is added under
            // LayoutStateKey and registered with the transaction.
            root.UpgradeOpen();
            if (root.Contains(CulvertLayoutStyleXData.LayoutStateKey))
            {
                var existing = (Xrecord)transaction.GetObject(root.GetAt(CulvertLayoutStyleXData.LayoutStateKey), OpenMode.ForWrite);
                existing.Data = rb;
            }
            else
            {
                var xrec = new Xrecord { Data = rb };
                root.SetAt(CulvertLayoutStyleXData.LayoutStateKey, xrec);
                transaction.AddNewlyCreatedDBObject(xrec, true);
            }
        }

        /// <summary>
        /// Starts from the LeaderSettings defaults and replaces each value only when the record
        /// holds a matching, parsable entry. A missing dictionary, record or single entry therefore
        /// never fails the load; that value just keeps its default. For example, a record with only
        /// a text height entry gives the stored height and the other six values from the defaults.
        /// </summary>
        private static LeaderSettings LoadLayoutStyleStateFromDatabase(Database database, Transaction transaction)
        {
            var settings = new LeaderSettings();
            if (database == null || transaction == null)
            {
                return settings;
            }

            var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(CulvertStyleOverridesXData.RootDictionaryKey))
            {
                return settings;
            }

            var root = (DBDictionary)transaction.GetObject(nod.GetAt(CulvertStyleOverridesXData.RootDictionaryKey), OpenMode.ForRead);
            if (!root.Contains(CulvertLayoutStyleXData.LayoutStateKey))
            {
                return settings;
            }

            var xrec = (Xrecord)transaction.GetObject(root.GetAt(CulvertLayoutStyleXData.LayoutStateKey), OpenMode.ForRead);
            if (xrec?.Data == null)
            {
                return settings;
            }

            // Each property is found by its own scan of the record, so the order of entries inside
            // the record does not matter.
            settings.TextStyle = ReadLayoutStyleValue(CulvertLayoutStyleXData.HeaderPrefix, ref xrec) ?? settings.TextStyle;
            settings.Attachment = ReadLayoutStyleValue(CulvertLayoutStyleXData.AttachmentPrefix, ref xrec) ?? settings.Attachment;
            settings.TextHeight = ReadLayoutStyleDouble(CulvertLayoutStyleXData.TextHeightPrefix, settings.TextHeight, ref xrec);
            settings.ShowFrame = ReadLayoutStyleBool(CulvertLayoutStyleXData.TextFramePrefix, settings.ShowFrame, ref xrec);
            settings.ArrowSize = ReadLayoutStyleDouble(CulvertLayoutStyleXData.ArrowSizePrefix, settings.ArrowSize, ref xrec);
            settings.Dogleg = ReadLayoutStyleDouble(CulvertLayoutStyleXData.DoglegPrefix, settings.Dogleg, ref xrec);
            settings.LandingGap = ReadLayoutStyleDouble(CulvertLayoutStyleXData.LandingGapPrefix, settings.LandingGap, ref xrec);

            return settings;
        }

        /// <summary>
        /// Scans the record in order and looks only at entries that begin with HeaderPrefix,
        /// compared ordinally. It returns the text after the first of those that also begins with
        /// prefix, compared ignoring case, or null when none matches. Entries without HeaderPrefix,
        /// which LoadSavedLayoutFromDatabase treats as field names, are never returned here.
        /// </summary>
        private static string ReadLayoutStyleValue(string prefix, ref Xrecord record)
        {
            var enumerator = record.Data.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var raw = enumerator.Current.Value?.ToString();
                if (string.IsNullOrWhiteSpace(raw) || !raw.StartsWith(CulvertLayoutStyleXData.HeaderPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                if (raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return raw.Substring(prefix.Length);
                }
            }

            return null;
        }

        /// <summary>
        /// Parses with NumberStyles.Any and invariant culture, matching how the saver writes
        /// numbers, so a decimal point is expected. A missing or unparsable entry returns fallback.
        /// </summary>
        private static double ReadLayoutStyleDouble(string prefix, double fallback, ref Xrecord record)
        {
            double value;
            if (!double.TryParse(ReadLayoutStyleValue(prefix, ref record), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// Accepts the 1 and 0 the saver writes, and also true or false text through bool.TryParse,
        /// which ignores case. Anything else, or no entry at all, returns fallback.
        /// </summary>
        private static bool ReadLayoutStyleBool(string prefix, bool fallback, ref Xrecord record)
        {
            string raw = ReadLayoutStyleValue(prefix, ref record);
            if (raw == null)
            {
                return fallback;
            }

            if (raw == "1")
            {
                return true;
            }

            if (raw == "0")
            {
                return false;
            }

            bool value;
            if (!bool.TryParse(raw, out value))
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// Returns the leader field names from the same Xrecord in stored order. It skips blank
        /// entries and every entry that begins with HeaderPrefix, which leaves the style entries
        /// out. An empty list means no saved layout, and the load handler then falls back.
        /// </summary>
        private static List<string> LoadSavedLayoutFromDatabase(Database database, Transaction transaction)
        {
            List<string> layout = new List<string>();
            if (database == null || transaction == null)
            {
                return layout;
            }

            var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(CulvertStyleOverridesXData.RootDictionaryKey))
            {
                return layout;
            }

            var root = (DBDictionary)transaction.GetObject(nod.GetAt(CulvertStyleOverridesXData.RootDictionaryKey), OpenMode.ForRead);
            if (!root.Contains(CulvertLayoutStyleXData.LayoutStateKey))
            {
                return layout;
            }

            var xrec = (Xrecord)transaction.GetObject(root.GetAt(CulvertLayoutStyleXData.LayoutStateKey), OpenMode.ForRead);
            if (xrec?.Data == null)
            {
                return layout;
            }

            var enumerator = xrec.Data.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var raw = enumerator.Current.Value?.ToString();
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith(CulvertLayoutStyleXData.HeaderPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                layout.Add(raw);
            }

            return layout;
        }

        /// <summary>
        /// Designer container; only Dispose uses it.
        /// </summary>
        private IContainer components;
        private TabControl tabControl;
        private TabPage tabLayout;
        private TabPage tabSchema;
        private Button btnMoveDown;
        private Button btnMoveUp;
        private ListBox lbSelected;
        private ListBox lbAvailable;
        private Button btnApply;
        private Button btnSave;
        private Button btnSchemaApply;
        private Button btnSchemaMoveDown;
        private Button btnSchemaMoveUp;
        private ListBox lbSchemaSelected;
        private ListBox lbSchemaAvailable;
        private Button btnMoveAllLeft;
        private Button btnMoveAllRight;
        private Button btnSchemaMoveAllLeft;
        private Button btnSchemaMoveAllRight;
        private GroupBox grpLayoutFields;
        private GroupBox grpSchemaFields;
        private GroupBox grpLeaderStyle;
        private Label lblTextStyle;
        private ComboBox cmbTextStyle;
        private Label lblTextHeight;
        private NumericUpDown nudTextHeight;
        private CheckBox chkFrame;
        private Label lblAttachment;
        private ComboBox cmbAttachment;
        private Label lblArrowSize;
        private NumericUpDown nudArrowSize;
        private Label lblDogleg;
        private NumericUpDown nudDogleg;
        private NumericUpDown nudLandingGap;
        private Label lblLandingGap;

        /// <summary>
        /// InitializeComponent must run first, so that WireCustomLogic finds the controls it
        /// attaches handlers to and reconfigures.
        /// </summary>
        public Style_Manager()
        {
            InitializeComponent();
            WireCustomLogic();
        }

        /// <summary>
        /// Apply for the leader tab. It remembers the selected fields, then, under one document
        /// lock and in one transaction, saves the layout and style to the drawing and rebuilds
        /// every culvert leader in model space. The remembered layout is set before the document
        /// check, so it changes even when no drawing is open.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            // Snapshot of the list box text in display order. The label placement below reads this
            // snapshot, not the list box.
            SetLastSelectedLayout(lbSelected.Items.Cast<object>().Select(x => x.ToString()).ToList());
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            try
            {
                // A form editing the database from outside a command needs the document lock for
                // the whole transaction.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // When a control is null, each value falls back to the same default as the
                    // designer and LeaderSettings: height 2.5, frame on, arrow 2, dogleg 10,
                    // landing gap 1.5.
                    string textStyleName = cmbTextStyle?.SelectedItem as string ?? CulvertLayoutStyleXData.DefaultTextStyle;
                    AttachmentPoint attachment = ParseAttachment(cmbAttachment?.SelectedItem as string ?? "TopLeft");
                    double textHeight = (double)(nudTextHeight?.Value ?? 2.5M);
                    bool showFrame = chkFrame?.Checked ?? true;
                    double arrowSize = (double)(nudArrowSize?.Value ?? 2.0M);
                    double dogleg = (double)(nudDogleg?.Value ?? 10.0M);
                    double landingGap = (double)(nudLandingGap?.Value ?? 1.5M);

                    // Attachment is stored as the combo's text, the same form that
                    // ReadLayoutStyleValue returns and LoadLayoutStyleSettingsToUi looks up in the
                    // combo.
                    LeaderSettings settings = new LeaderSettings
                    {
                        TextStyle = textStyleName,
                        Attachment = cmbAttachment?.SelectedItem?.ToString() ?? "TopLeft",
                        TextHeight = textHeight,
                        ShowFrame = showFrame,
                        ArrowSize = arrowSize,
                        Dogleg = dogleg,
                        LandingGap = landingGap
                    };
                    // Saved before any leader is rebuilt but in the same transaction, so the saved
                    // state and the leader changes commit together or not at all.
                    SaveLayoutStyleStateToDatabase(db, tr, LastSelectedLayout, settings);

                    // A name with no style in the drawing gets a new, bare text style record here.
                    ObjectId textStyleId = ResolveOrCreateTextStyle(db, tr, textStyleName);
                    CulvertHelpers.LeaderStyleOptions leaderOptions = new CulvertHelpers.LeaderStyleOptions
                    {
                        TextStyleId = textStyleId,
                        TextHeight = textHeight,
                        ShowFrame = showFrame,
                        Attachment = attachment,
                        ArrowSize = arrowSize,
                        Dogleg = dogleg,
                        LandingGap = landingGap
                    };

                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Opened for write because each rebuilt leader is appended to model space.
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    // Keyed by culvert name. Only model space is searched, so culverts held in
                    // other spaces are not rebuilt.
                    Dictionary<string, Entity> carriers = FindCulvertCarriers(modelSpace, tr);

                    int updated = 0;
                    foreach (KeyValuePair<string, Entity> pair in carriers)
                    {
                        string culvertName = pair.Key;
                        Entity carrier = pair.Value;
                        // Carriers whose extension dictionary or metadata record is missing are
                        // skipped and are not counted in the updated total.
                        if (carrier.ExtensionDictionary == ObjectId.Null || !carrier.ExtensionDictionary.IsValid)
                        {
                            continue;
                        }

                        DBDictionary extDict = (DBDictionary)tr.GetObject(carrier.ExtensionDictionary, OpenMode.ForRead);
                        string recordKey = culvertName + "_Metadata";
                        if (!extDict.Contains(recordKey))
                        {
                            continue;
                        }

                        Xrecord metadataRecord = (Xrecord)tr.GetObject(extDict.GetAt(recordKey), OpenMode.ForRead);
                        if (metadataRecord?.Data == null)
                        {
                            continue;
                        }

                        // Metadata lines have the form LeaderHandle=2A3F; ParseMetadata decides
                        // which lines survive.
                        Dictionary<string, string> metadata = ParseMetadata(metadataRecord.Data);
                        string leaderHandle = GetMetadataValue(metadata, "LeaderHandle");
                        string labelHandles = GetMetadataValue(metadata, "LabelEntityHandles");

                        // The old separate label entities and the old leader are gathered first
                        // and then erased, so the culvert ends with one new leader.
                        List<ObjectId> toErase = new List<ObjectId>();
                        toErase.AddRange(ResolveHandles(db, tr, labelHandles));
                        ObjectId leaderId = ResolveHandle(db, tr, leaderHandle);
                        if (!leaderId.IsNull && leaderId.IsValid)
                        {
                            toErase.Add(leaderId);
                        }

                        // Distinct stops an object listed in both handle sets from being erased
                        // twice. Erased objects may still be opened here, and a failure on one
                        // object is ignored so the rest are still erased.
                        foreach (ObjectId id in toErase.Distinct())
                        {
                            try
                            {
                                (tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity)?.Erase(true);
                            }
                            catch
                            {
                            }
                        }

                        // The label text comes from the metadata through CulvertHelpers. If that
                        // gives only whitespace, the culvert name becomes the single line.
                        string text = CulvertHelpers.FormatCulvertInfo(CulvertHelpers.CreateCulvertFromMetadata(metadata));
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            text = culvertName;
                        }

                        // Splitting only on the newline character leaves any carriage returns in
                        // the lines, and blank lines never reach the leader.
                        List<string> lines = text.Split(new[] { '\n' }, StringSplitOptions.None).ToList();
                        lines.RemoveAll(line => string.IsNullOrWhiteSpace(line));

                        // The label is placed by position only when the remembered layout contains
                        // a Label entry, matched ignoring case.
                        bool hasLabelInLayout = LastSelectedLayout != null
                            && LastSelectedLayout.Any(field => string.Equals(field, "Label", StringComparison.OrdinalIgnoreCase));

                        // Lines equal to the current label, ignoring case and surrounding spaces,
                        // are removed first, so the label is not shown twice and can go back at
                        // its layout position.
                        string currentLabel = GetMetadataValue(metadata, "Label");
                        if (!string.IsNullOrWhiteSpace(currentLabel))
                        {
                            string filterText = currentLabel.Trim();
                            lines.RemoveAll(line => string.Equals(line.Trim(), filterText, StringComparison.OrdinalIgnoreCase));
                        }

                        if (hasLabelInLayout && !string.IsNullOrWhiteSpace(currentLabel))
                        {
                            // The insert index is the position of Label in the remembered layout,
                            // clamped to the line count. For example, layout Label,size,width
                            // gives index 0, so the label becomes the first line. With Label at
                            // index 5 but only 3 lines left, the index clamps to 3 and the label
                            // goes last.
                            int insertIndex = LastSelectedLayout
                                .Select((field, index) => new { Field = field, Index = index })
                                .Where(entry => string.Equals(entry.Field, "Label", StringComparison.OrdinalIgnoreCase))
                                .Select(entry => entry.Index)
                                .DefaultIfEmpty(lines.Count)
                                .First();
                            if (insertIndex < 0)
                            {
                                insertIndex = 0;
                            }
                            if (insertIndex > lines.Count)
                            {
                                insertIndex = lines.Count;
                            }

                            // Inserts only when no remaining line already matches the label text.
                            if (!lines.Any(line => string.Equals(line.Trim(), currentLabel.Trim(), StringComparison.OrdinalIgnoreCase)))
                            {
                                lines.Insert(insertIndex, currentLabel);
                            }
                        }

                        text = string.Join("\n", lines);
                        // LeaderContents turns the joined lines into the content string the leader
                        // receives.
                        string contents = CulvertHelpers.LeaderContents(text);

                        Point3d start;
                        Point3d end;
                        double x;
                        double y;
                        // The stored leader point is used when both LeaderX and LeaderY parse; Z
                        // defaults to 0 and each offset to 10. For example, LeaderX=100 and
                        // LeaderY=50 with no offsets give a start of (100,50,0) and an end of
                        // (110,60,0).
                        if (TryGetDouble(metadata, "LeaderX", out x) && TryGetDouble(metadata, "LeaderY", out y))
                        {
                            double zValue;
                            double z = TryGetDouble(metadata, "LeaderZ", out zValue) ? zValue : 0d;
                            double offsetXValue;
                            double offsetX = TryGetDouble(metadata, "LeaderOffsetX", out offsetXValue) ? offsetXValue : 10d;
                            double offsetYValue;
                            double offsetY = TryGetDouble(metadata, "LeaderOffsetY", out offsetYValue) ? offsetYValue : 10d;
                            start = new Point3d(x, y, z);
                            end = new Point3d(x + offsetX, y + offsetY, z);
                        }
                        else
                        {
                            // Without a stored point, placement is guessed from the carrier
                            // entity, and 10 and 10 are passed, the same figures as the default
                            // offsets above.
                            var placement = CulvertHelpers.GuessLeaderPlacementFromCarrier(carrier, 10d, 10d);
                            start = placement.Item1;
                            end = placement.Item2;
                        }

                        // The new leader needs both AppendEntity and AddNewlyCreatedDBObject to
                        // become part of the drawing and of the transaction.
                        MLeader leader = CulvertHelpers.CreateStyledLeader(db, tr, contents, start, end, leaderOptions);
                        ObjectId newLeaderId = modelSpace.AppendEntity(leader);
                        tr.AddNewlyCreatedDBObject(leader, true);

                        // The new handle replaces LeaderHandle, so the next Apply erases this
                        // leader. LabelEntityHandles is written empty because the labels were
                        // erased above, and ParseMetadata drops that empty value, so the next run
                        // finds no labels to erase.
                        SetMetadataValue(extDict, metadataRecord, "LeaderHandle", GetHandleString(tr, newLeaderId));
                        SetMetadataValue(extDict, metadataRecord, "LabelEntityHandles", string.Empty);
                        updated++;
                    }

                    // The count includes every carrier that reached this point, whether its leader
                    // point was stored or guessed.
                    ed.WriteMessage($"\nUpdated {updated} culvert leader(s) with the new style.");
                    tr.Commit();
                    // Refreshes the screen after the commit so the rebuilt leaders are drawn.
                    Application.DocumentManager.MdiActiveDocument.Editor.UpdateScreen();
                }
            }
            catch (Exception ex)
            {
                // Leaving the using block without Commit aborts the transaction, so neither the
                // saved style state nor any leader change from this run is kept.
                ed.WriteMessage("\nError while applying the leader style: " + ex.Message);
                MessageBox.Show("Error while applying the leader style: " + ex.Message, "Style Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Walks every entity in the given space and reads its extension dictionary keys. Each key
        /// ending in _Metadata names a culvert, and the name is the key minus those 9 characters,
        /// so C1_Metadata gives C1. Names compare ignoring case and the first entity found for a
        /// name wins, so one entity may carry several culverts, but each name maps to one entity.
        /// </summary>
        internal static Dictionary<string, Entity> FindCulvertCarriers(BlockTableRecord space, Transaction tr)
        {
            Dictionary<string, Entity> carriers = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in space)
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null || entity.ExtensionDictionary == ObjectId.Null || !entity.ExtensionDictionary.IsValid)
                {
                    continue;
                }

                DBDictionary extDict = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in extDict)
                {
                    string key = entry.Key;
                    // The suffix test is ordinal, so only _Metadata in exactly this case marks a
                    // culvert.
                    if (!string.IsNullOrEmpty(key) && key.EndsWith("_Metadata", StringComparison.Ordinal))
                    {
                        string name = key.Substring(0, key.Length - 9);
                        if (!carriers.ContainsKey(name))
                        {
                            carriers[name] = entity;
                        }
                    }
                }
            }

            return carriers;
        }

        /// <summary>
        /// Splits each stored line into a key and a value at the first equals sign. A line is kept
        /// only when that sign is neither the first nor the last character, so =5 and Width= are
        /// dropped, while A=b=c gives key A and value b=c. Keys ignore case, and a later duplicate
        /// key overwrites an earlier one.
        /// </summary>
        internal static Dictionary<string, string> ParseMetadata(ResultBuffer data)
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (data == null)
            {
                return metadata;
            }

            var enumerator = data.GetEnumerator();
            while (enumerator.MoveNext())
            {
                string raw = enumerator.Current.Value?.ToString() ?? string.Empty;
                int separator = raw.IndexOf('=');
                if (separator > 0 && separator < raw.Length - 1)
                {
                    metadata[raw.Substring(0, separator)] = raw.Substring(separator + 1);
                }
            }

            return metadata;
        }

        /// <summary>
        /// Returns null both for a missing key and for a blank value, so callers need only one null
        /// check.
        /// </summary>
        private static string GetMetadataValue(Dictionary<string, string> metadata, string key)
        {
            string value;
            if (metadata == null || !metadata.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Rewrites the whole record. Every line that does not begin with the key and an equals
        /// sign is kept in order, empty lines included, and the new key=value line is appended at
        /// the end. For example, setting LeaderHandle on the lines Width=2 and LeaderHandle=1F
        /// gives Width=2 followed by LeaderHandle with the new handle. The record must be non-null;
        /// the caller has already checked it.
        /// </summary>
        private static void SetMetadataValue(DBDictionary dictionary, Xrecord record, string key, string value)
        {
            List<string> lines = new List<string>();
            if (record?.Data != null)
            {
                var enumerator = record.Data.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string raw = enumerator.Current.Value?.ToString() ?? string.Empty;
                    if (string.IsNullOrEmpty(raw) || !raw.StartsWith(key + "=", StringComparison.Ordinal))
                    {
                        lines.Add(raw);
                    }
                }
            }

            lines.Add(key + "=" + value);
            ResultBuffer data = new ResultBuffer(lines
                .Select(line => new TypedValue((int)DxfCode.ExtendedDataAsciiString, line))
                .ToArray());
            dictionary.UpgradeOpen();
            record.UpgradeOpen();
            record.Data = data;
        }

        /// <summary>
        /// Splits a comma-separated handle list and trims each piece. Only ids that resolve are
        /// kept, so empty pieces and unknown or malformed handles are skipped.
        /// </summary>
        private static List<ObjectId> ResolveHandles(Database database, Transaction tr, string handles)
        {
            List<ObjectId> ids = new List<ObjectId>();
            if (string.IsNullOrWhiteSpace(handles))
            {
                return ids;
            }

            foreach (string handle in handles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = ResolveHandle(database, tr, handle.Trim());
                if (!id.IsNull && id.IsValid)
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Handles are parsed as hexadecimal, so 2A3F becomes 10815, and looked up without creating
        /// an id. Blank, malformed or unknown handles all return ObjectId.Null instead of throwing.
        /// </summary>
        internal static ObjectId ResolveHandle(Database database, Transaction tr, string handle)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(handle))
                {
                    return ObjectId.Null;
                }

                return database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Returns the handle as hexadecimal text, the form ResolveHandle parses back, or empty
        /// text when the object cannot be opened.
        /// </summary>
        private static string GetHandleString(Transaction tr, ObjectId id)
        {
            try
            {
                Handle handle = tr.GetObject(id, OpenMode.ForRead).Handle;
                return handle.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true only when the key exists and its value parses with invariant culture; value
        /// is 0 on every false result.
        /// </summary>
        private static bool TryGetDouble(Dictionary<string, string> metadata, string key, out double value)
        {
            value = 0d;
            string raw;
            return metadata != null
                && metadata.TryGetValue(key, out raw)
                && double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// OK button: runs the leader Apply, then the table Apply, refreshes the screen, and always
        /// closes, because Close sits in the finally block.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                BtnApply_Click(btnApply, EventArgs.Empty);
                BtnSchemaApply_Click(btnSchemaApply, EventArgs.Empty);
            }
            finally
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                try
                {
                    doc?.Editor?.UpdateScreen();
                }
                catch
                {
                }

                Close();
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so it ends up attached exactly once. This
        /// matters because InitializeComponent already attaches Load, OK, both Apply buttons and
        /// the move buttons. The method also limits both leader list boxes to single selection,
        /// which suits the one-item move and double-click handlers.
        /// </summary>
        private void WireCustomLogic()
        {
            Load -= Style_Manager_Load;
            Load += Style_Manager_Load;

            if (btnMoveUp != null)
            {
                btnMoveUp.Click -= BtnMoveUp_Click;
                btnMoveUp.Click += BtnMoveUp_Click;
            }
            if (btnMoveDown != null)
            {
                btnMoveDown.Click -= BtnMoveDown_Click;
                btnMoveDown.Click += BtnMoveDown_Click;
            }
            if (btnMoveAllRight != null)
            {
                btnMoveAllRight.Click -= BtnMoveAllRight_Click;
                btnMoveAllRight.Click += BtnMoveAllRight_Click;
            }
            if (btnMoveAllLeft != null)
            {
                btnMoveAllLeft.Click -= BtnMoveAllLeft_Click;
                btnMoveAllLeft.Click += BtnMoveAllLeft_Click;
            }
            if (btnSchemaMoveAllRight != null)
            {
                btnSchemaMoveAllRight.Click -= BtnSchemaMoveAllRight_Click;
                btnSchemaMoveAllRight.Click += BtnSchemaMoveAllRight_Click;
            }
            if (btnSchemaMoveAllLeft != null)
            {
                btnSchemaMoveAllLeft.Click -= BtnSchemaMoveAllLeft_Click;
                btnSchemaMoveAllLeft.Click += BtnSchemaMoveAllLeft_Click;
            }
            if (btnSave != null)
            {
                btnSave.Click -= BtnSave_Click;
                btnSave.Click += BtnSave_Click;
            }
            if (btnApply != null)
            {
                btnApply.Click -= BtnApply_Click;
                btnApply.Click += BtnApply_Click;
            }
            if (lbAvailable != null)
            {
                lbAvailable.SelectionMode = SelectionMode.One;
                lbAvailable.DoubleClick -= LbAvailable_DoubleClick;
                lbAvailable.DoubleClick += LbAvailable_DoubleClick;
                lbAvailable.KeyDown -= LbAvailable_KeyDown;
                lbAvailable.KeyDown += LbAvailable_KeyDown;
            }
            if (lbSelected != null)
            {
                lbSelected.SelectionMode = SelectionMode.One;
                lbSelected.DoubleClick -= LbSelected_DoubleClick;
                lbSelected.DoubleClick += LbSelected_DoubleClick;
                lbSelected.KeyDown -= LbSelected_KeyDown;
                lbSelected.KeyDown += LbSelected_KeyDown;
            }
            if (lbSchemaAvailable != null)
            {
                lbSchemaAvailable.DoubleClick -= LbSchemaAvailable_DoubleClick;
                lbSchemaAvailable.DoubleClick += LbSchemaAvailable_DoubleClick;
                lbSchemaAvailable.KeyDown -= LbSchemaAvailable_KeyDown;
                lbSchemaAvailable.KeyDown += LbSchemaAvailable_KeyDown;
            }
            if (lbSchemaSelected != null)
            {
                lbSchemaSelected.DoubleClick -= LbSchemaSelected_DoubleClick;
                lbSchemaSelected.DoubleClick += LbSchemaSelected_DoubleClick;
                lbSchemaSelected.KeyDown -= LbSchemaSelected_KeyDown;
                lbSchemaSelected.KeyDown += LbSchemaSelected_KeyDown;
            }
            if (btnSchemaApply != null)
            {
                btnSchemaApply.Click -= BtnSchemaApply_Click;
                btnSchemaApply.Click += BtnSchemaApply_Click;
            }
            if (btnSchemaMoveUp != null)
            {
                btnSchemaMoveUp.Click -= BtnSchemaMoveUp_Click;
                btnSchemaMoveUp.Click += BtnSchemaMoveUp_Click;
            }
            if (btnSchemaMoveDown != null)
            {
                btnSchemaMoveDown.Click -= BtnSchemaMoveDown_Click;
                btnSchemaMoveDown.Click += BtnSchemaMoveDown_Click;
            }
        }


        /// <summary>
        /// Fills the table tab first, then chooses the leader layout and finally loads the style
        /// controls. The initial fill of lbSelected with defaults is replaced by SetLayout on every
        /// path.
        /// </summary>
        private void Style_Manager_Load(object sender, EventArgs e)
        {
            if (lbSelected.Items.Count == 0)
            {
                lbSelected.Items.AddRange(DefaultAvailableFields);
            }

            LoadTableLayoutFromDrawing();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            List<string> savedLayout = null;
            if (doc != null)
            {
                // Only reads; the commit just ends the transaction.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    savedLayout = LoadSavedLayoutFromDatabase(doc.Database, tr);
                    tr.Commit();
                }
            }

            // A drawing record wins over the remembered static layout, even when the remembered
            // one was applied later in another drawing.
            var displayLayout = savedLayout != null && savedLayout.Count > 0
                ? savedLayout
                : (LastSelectedLayout != null && LastSelectedLayout.Count > 0 ? LastSelectedLayout.ToList() : DefaultAvailableFields.ToList());
            SetLayout(displayLayout, DefaultAvailableFields);
            LoadLayoutStyleSettingsToUi();
        }

        /// <summary>
        /// Current leader fields in display order, taken from the list box text.
        /// </summary>
        public List<string> GetSelectedLayout()
        {
            return lbSelected.Items.Cast<object>().Select(x => x.ToString()).ToList();
        }

        /// <summary>
        /// Rebuilds both leader list boxes. The selected list keeps the caller's order after
        /// dropping blanks, duplicates and names outside allFields; the available list keeps
        /// allFields order minus the selected names. For example, with the defaults, width, foo,
        /// width, size gives selected width, size and leaves the other twelve fields available. The
        /// first selected item is highlighted so the move buttons have a target.
        /// </summary>
        public void SetLayout(IEnumerable<string> selectedLayout, IEnumerable<string> allFields = null)
        {
            var available = (allFields ?? DefaultAvailableFields).Distinct().ToList();
            var selected = (selectedLayout ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .Where(available.Contains)
                .ToList();

            var remainingAvailable = available.Except(selected).ToList();

            lbSelected.BeginUpdate();
            lbAvailable.BeginUpdate();

            try
            {
                lbSelected.Items.Clear();
                lbAvailable.Items.Clear();

                foreach (string field in selected)
                {
                    lbSelected.Items.Add(field);
                }

                foreach (string field in remainingAvailable)
                {
                    lbAvailable.Items.Add(field);
                }

                if (lbSelected.Items.Count > 0 && lbSelected.SelectedIndex < 0)
                {
                    lbSelected.SelectedIndex = 0;
                }
            }
            finally
            {
                lbSelected.EndUpdate();
                lbAvailable.EndUpdate();
            }
        }

        /// <summary>
        /// Double-click moves the highlighted field to the other list; nothing happens when no item
        /// is highlighted.
        /// </summary>
        private void LbAvailable_DoubleClick(object sender, EventArgs e)
        {
            string item = lbAvailable.SelectedItem as string;
            MoveBetweenListBoxes(lbAvailable, lbSelected, item);
        }

        private void LbSelected_DoubleClick(object sender, EventArgs e)
        {
            string item = lbSelected.SelectedItem as string;
            MoveBetweenListBoxes(lbSelected, lbAvailable, item);
        }

        /// <summary>
        /// Adds the item to the target only if it is absent, removes it from the source, and
        /// highlights the target's last item, which is the moved item unless it was already there.
        /// </summary>
        private static void MoveBetweenListBoxes(ListBox source, ListBox target, string item)
        {
            if (source == null || target == null || string.IsNullOrWhiteSpace(item))
            {
                return;
            }

            if (!target.Items.Contains(item))
            {
                target.Items.Add(item);
            }

            source.Items.Remove(item);
            MoveSelectionToEnd(target);
        }

        /// <summary>
        /// Delete or Backspace returns the field to the available list, and Ctrl+Up or Ctrl+Down
        /// reorders it. Handled is set so the list box does not also act on the key.
        /// </summary>
        private void LbSelected_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
            {
                LbSelected_DoubleClick(sender, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.Up)
            {
                MoveSelectedItem(lbSelected, -1);
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.Down)
            {
                MoveSelectedItem(lbSelected, 1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter adds the highlighted available field, the same as a double-click.
        /// </summary>
        private void LbAvailable_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                LbAvailable_DoubleClick(sender, EventArgs.Empty);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The &gt;&gt; and &lt;&lt; buttons move whole lists; both tabs use the same helper.
        /// </summary>
        private void BtnMoveAllRight_Click(object sender, EventArgs e)
        {
            MoveAllBetweenListBoxes(lbAvailable, lbSelected);
        }

        private void BtnMoveAllLeft_Click(object sender, EventArgs e)
        {
            MoveAllBetweenListBoxes(lbSelected, lbAvailable);
        }

        private void BtnSchemaMoveAllRight_Click(object sender, EventArgs e)
        {
            MoveAllBetweenListBoxes(lbSchemaAvailable, lbSchemaSelected);
        }

        private void BtnSchemaMoveAllLeft_Click(object sender, EventArgs e)
        {
            MoveAllBetweenListBoxes(lbSchemaSelected, lbSchemaAvailable);
        }

        /// <summary>
        /// Appends every source item that the target lacks, keeping source order, then empties the
        /// source and highlights the target's last item. For example, moving a,b into a target that
        /// holds c gives c,a,b. An item already in the target is not copied but is still removed
        /// from the source.
        /// </summary>
        private static void MoveAllBetweenListBoxes(ListBox source, ListBox target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.BeginUpdate();
            source.BeginUpdate();

            try
            {
                foreach (object item in source.Items.Cast<object>().ToList())
                {
                    if (!target.Items.Contains(item))
                    {
                        target.Items.Add(item);
                    }
                }

                source.Items.Clear();

                if (target.Items.Count > 0)
                {
                    target.SelectedIndex = target.Items.Count - 1;
                }
            }
            finally
            {
                source.EndUpdate();
                target.EndUpdate();
            }
        }

        private void BtnMoveDown_Click(object sender, EventArgs e)
        {
            MoveSelectedItem(lbSelected, 1);
        }

        private void BtnMoveUp_Click(object sender, EventArgs e)
        {
            MoveSelectedItem(lbSelected, -1);
        }

        /// <summary>
        /// Swaps the highlighted item with its neighbour in the given direction, -1 for up and +1
        /// for down, and keeps it highlighted. With nothing highlighted, it first selects the last
        /// item for up or the first for down. For example, a,b,c with b highlighted and +1 gives
        /// a,c,b with index 2 highlighted. An item already at the end it moves toward stays put.
        /// </summary>
        private static void MoveSelectedItem(ListBox listBox, int direction)
        {
            if (listBox == null || listBox.Items.Count == 0)
            {
                return;
            }

            if (listBox.SelectedIndex < 0)
            {
                listBox.SelectedIndex = direction < 0 ? listBox.Items.Count - 1 : 0;
            }

            int currentIndex = listBox.SelectedIndex;
            int newIndex = currentIndex + direction;
            if (newIndex < 0 || newIndex >= listBox.Items.Count)
            {
                return;
            }

            object selected = listBox.SelectedItem;
            listBox.BeginUpdate();

            try
            {
                listBox.Items.RemoveAt(currentIndex);
                listBox.Items.Insert(newIndex, selected);
                listBox.SelectedIndex = newIndex;
            }
            finally
            {
                listBox.EndUpdate();
            }
        }

        /// <summary>
        /// Highlights the last item, which is where a moved item lands.
        /// </summary>
        private static void MoveSelectionToEnd(ListBox listBox)
        {
            if (listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = listBox.Items.Count - 1;
            }
        }


        /// <summary>
        /// Maps attachment text to the enum. Text that fails Enum.TryParse, which is case-sensitive
        /// in this overload, becomes TopLeft. So does any parsed value whose name is not one of the
        /// nine AttachmentOptions.
        /// </summary>
        private static AttachmentPoint ParseAttachment(string value)
        {
            AttachmentPoint parsed;
            if (!Enum.TryParse(value ?? "TopLeft", out parsed))
            {
                parsed = AttachmentPoint.TopLeft;
            }

            if (!AttachmentOptions.Contains(parsed.ToString()))
            {
                parsed = AttachmentPoint.TopLeft;
            }

            return parsed;
        }

        /// <summary>
        /// Returns the id of the named text style. The default style name, matched ignoring case,
        /// goes through CulvertHelpers.GetOrCreateCulvertFont, and an existing style is reused.
        /// Otherwise a new record is added with only its name set, and if adding fails the default
        /// style is used instead.
        /// </summary>
        private static ObjectId ResolveOrCreateTextStyle(Database database, Transaction tr, string textStyleName)
        {
            if (string.Equals(textStyleName, CulvertLayoutStyleXData.DefaultTextStyle, StringComparison.OrdinalIgnoreCase))
            {
                return CulvertHelpers.GetOrCreateCulvertFont(database, tr, CulvertLayoutStyleXData.DefaultTextStyle);
            }

            TextStyleTable tst = (TextStyleTable)tr.GetObject(database.TextStyleTableId, OpenMode.ForRead);
            if (tst.Has(textStyleName))
            {
                return tst[textStyleName];
            }

            try
            {
                tst.UpgradeOpen();
                TextStyleTableRecord rec = new TextStyleTableRecord();
                rec.Name = textStyleName;
                // Add returns the new id; the record must also be registered with the transaction
                // to be kept.
                ObjectId id = tst.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return id;
            }
            catch
            {
                return CulvertHelpers.GetOrCreateCulvertFont(database, tr, CulvertLayoutStyleXData.DefaultTextStyle);
            }
        }

        /// <summary>
        /// Writes the table column list to its own Xrecord under TableStyleStateKey, replacing any
        /// earlier record. Unlike the leader save, names are written as given, with null turned
        /// into empty text, and no style entries follow; blank entries are dropped on load instead.
        /// </summary>
        private static void SaveTableStyleStateToDatabase_SchemaAware(Database database, Transaction transaction, IEnumerable<string> layout)
        {
            if (database == null || transaction == null)
            {
                return;
            }

            var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary root;
            if (!nod.Contains(CulvertStyleOverridesXData.RootDictionaryKey))
            {
                nod.UpgradeOpen();
                root = new DBDictionary();
                nod.SetAt(CulvertStyleOverridesXData.RootDictionaryKey, root);
                transaction.AddNewlyCreatedDBObject(root, true);
            }
            else
            {
                root = (DBDictionary)transaction.GetObject(nod.GetAt(CulvertStyleOverridesXData.RootDictionaryKey), OpenMode.ForRead);
            }

            ResultBuffer rb = new ResultBuffer();
            foreach (var name in layout ?? Enumerable.Empty<string>())
            {
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, name ?? string.Empty));
            }

            root.UpgradeOpen();
            if (root.Contains(CulvertLayoutStyleXData.TableStyleStateKey))
            {
                var existing = (Xrecord)transaction.GetObject(root.GetAt(CulvertLayoutStyleXData.TableStyleStateKey), OpenMode.ForWrite);
                existing.Data = rb;
            }
            else
            {
                var xrec = new Xrecord { Data = rb };
                root.SetAt(CulvertLayoutStyleXData.TableStyleStateKey, xrec);
                transaction.AddNewlyCreatedDBObject(xrec, true);
            }
        }

        /// <summary>
        /// Reads the table columns in stored order. A missing dictionary, key or data gives an
        /// empty list, which LoadTableLayoutFromDrawing treats as no saved table layout.
        /// </summary>
        internal static List<string> LoadSavedTableLayoutFromDatabase_SchemaAware(Database database, Transaction transaction)
        {
            List<string> layout = new List<string>();
            if (database == null || transaction == null)
            {
                return layout;
            }

            var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(CulvertStyleOverridesXData.RootDictionaryKey))
            {
                return layout;
            }

            var root = (DBDictionary)transaction.GetObject(nod.GetAt(CulvertStyleOverridesXData.RootDictionaryKey), OpenMode.ForRead);
            if (!root.Contains(CulvertLayoutStyleXData.TableStyleStateKey))
            {
                return layout;
            }

            var xrec = (Xrecord)transaction.GetObject(root.GetAt(CulvertLayoutStyleXData.TableStyleStateKey), OpenMode.ForRead);
            if (xrec?.Data == null)
            {
                return layout;
            }

            var enumerator = xrec.Data.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var value = enumerator.Current;
                // Entries of any other type code are skipped, so only the ASCII strings the table
                // saver writes count as columns.
                if (value.TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                {
                    continue;
                }

                var raw = value.Value as string;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                layout.Add(raw);
            }

            return layout;
        }


        /// <summary>
        /// Table columns in display order, or an empty list when the list box does not exist.
        /// </summary>
        public List<string> GetSelectedTableColumns()
        {
            return lbSchemaSelected?.Items.Cast<object>().Select(x => x.ToString()).ToList() ?? new List<string>();
        }

        /// <summary>
        /// Filters and orders like SetLayout, but against the table columns, and it does not
        /// highlight a first item.
        /// </summary>
        public void SetTableLayout(IEnumerable<string> selectedColumns, IEnumerable<string> allColumns = null)
        {
            var available = (allColumns ?? DefaultTableAvailableFields).Distinct().ToList();
            var selected = (selectedColumns ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .Where(available.Contains)
                .ToList();

            var remainingAvailable = available.Except(selected).ToList();

            lbSchemaSelected.BeginUpdate();
            lbSchemaAvailable.BeginUpdate();

            try
            {
                lbSchemaSelected.Items.Clear();
                lbSchemaAvailable.Items.Clear();

                foreach (string field in selected)
                {
                    lbSchemaSelected.Items.Add(field);
                }

                foreach (string field in remainingAvailable)
                {
                    lbSchemaAvailable.Items.Add(field);
                }
            }
            finally
            {
                lbSchemaSelected.EndUpdate();
                lbSchemaAvailable.EndUpdate();
            }
        }

        /// <summary>
        /// Apply for the table tab: remembers the selected columns, then saves them to the drawing
        /// under a document lock. With no open drawing, only the remembered list changes.
        /// </summary>
        private void BtnSchemaApply_Click(object sender, EventArgs e)
        {
            SetLastSelectedTableLayout(lbSchemaSelected.Items.Cast<object>().Select(x => x.ToString()).ToList());
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Database db = doc.Database;
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    SaveTableStyleStateToDatabase_SchemaAware(db, tr, LastSelectedTableLayout);
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Moves the highlighted column back to the available list, adding it only if absent, and
        /// highlights the available list's last item.
        /// </summary>
        private void LbSchemaSelected_DoubleClick(object sender, EventArgs e)
        {
            string item = lbSchemaSelected.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(item))
            {
                return;
            }

            if (!lbSchemaAvailable.Items.Contains(item))
            {
                lbSchemaAvailable.Items.Add(item);
            }

            lbSchemaSelected.Items.Remove(item);
            if (lbSchemaAvailable.Items.Count > 0)
            {
                lbSchemaAvailable.SelectedIndex = lbSchemaAvailable.Items.Count - 1;
            }
        }

        /// <summary>
        /// Moves the highlighted available column to the end of the selected columns and highlights
        /// it there.
        /// </summary>
        private void LbSchemaAvailable_DoubleClick(object sender, EventArgs e)
        {
            string item = lbSchemaAvailable.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(item))
            {
                return;
            }

            if (!lbSchemaSelected.Items.Contains(item))
            {
                lbSchemaSelected.Items.Add(item);
            }

            lbSchemaAvailable.Items.Remove(item);
            if (lbSchemaSelected.Items.Count > 0)
            {
                lbSchemaSelected.SelectedIndex = lbSchemaSelected.Items.Count - 1;
            }
        }

        /// <summary>
        /// The same keys as the leader list: Delete or Backspace removes the column, and Ctrl+Up or
        /// Ctrl+Down reorders it.
        /// </summary>
        private void LbSchemaSelected_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
            {
                LbSchemaSelected_DoubleClick(sender, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.Up)
            {
                MoveSelectedItem(lbSchemaSelected, -1);
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.Down)
            {
                MoveSelectedItem(lbSchemaSelected, 1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter adds the highlighted available column.
        /// </summary>
        private void LbSchemaAvailable_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                LbSchemaAvailable_DoubleClick(sender, EventArgs.Empty);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The table up and down buttons reuse MoveSelectedItem on the selected columns.
        /// </summary>
        private void BtnSchemaMoveUp_Click(object sender, EventArgs e)
        {
            MoveSelectedItem(lbSchemaSelected, -1);
        }

        private void BtnSchemaMoveDown_Click(object sender, EventArgs e)
        {
            MoveSelectedItem(lbSchemaSelected, 1);
        }

        /// <summary>
        /// Fills the text style combo and sets every style control, first to the built-in defaults
        /// and then to the values stored in the drawing. The combo lists the default style first,
        /// then the drawing's styles, then a fixed set of names. Duplicates are skipped only on
        /// exact text, so names that differ only in case all appear. Stored numbers must lie within
        /// the control ranges (0.10 to 1000 for height and arrow, 0 to 10000 for dogleg, 0 to 1000
        /// for landing gap), because NumericUpDown rejects values outside them.
        /// </summary>
        private void LoadLayoutStyleSettingsToUi()
        {
            cmbTextStyle.Items.Clear();
            cmbTextStyle.Items.Add(CulvertLayoutStyleXData.DefaultTextStyle);

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    TextStyleTable tst = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in tst)
                    {
                        TextStyleTableRecord rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // The default style is skipped here because it was already added first.
                        if (!string.Equals(rec.Name, CulvertLayoutStyleXData.DefaultTextStyle, StringComparison.OrdinalIgnoreCase) && cmbTextStyle.Items.IndexOf(rec.Name) < 0)
                        {
                            cmbTextStyle.Items.Add(rec.Name);
                        }
                    }
                    tr.Commit();
                }
            }

            // These names are added whether or not the drawing defines them. Choosing a missing
            // one makes ResolveOrCreateTextStyle create a bare style with that name on Apply.
            foreach (string style in new[] {
                "ISOCPEUR",
                "IsoCpeur",
                "isocpeur",
                "Isocpeur",
                "ISOCPEUR Underline",
                "ISOCPEUR UL",
                "ISOCPEUR.shx",
                "Standard",
                "Arial Narrow",
                "Tahoma",
                "MultiFemale",
                "MultiForman",
                "MultiMale",
                "RomanCondensed",
                "RomanDuplex",
                "RomanSimplex"
            })
            {
                if (cmbTextStyle.Items.IndexOf(style) < 0)
                {
                    cmbTextStyle.Items.Add(style);
                }
            }

            if (cmbTextStyle.Items.Count > 0)
            {
                cmbTextStyle.SelectedIndex = 0;
            }

            cmbAttachment.Items.Clear();
            cmbAttachment.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAttachment.Items.AddRange(AttachmentOptions);

            if (cmbAttachment.Items.Count > 0)
            {
                cmbAttachment.SelectedItem = AttachmentPoint.TopLeft.ToString();
            }
            // These defaults are set before the drawing is read, so they are what shows when there
            // is no drawing or no saved record.
            nudTextHeight.Value = 2.50M;

            chkFrame.Checked = true;
            nudArrowSize.Value = 2.00M;
            nudDogleg.Value = 10.00M;
            nudLandingGap.Value = 1.50M;

            doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    LeaderSettings settings = LoadLayoutStyleStateFromDatabase(doc.Database, tr);
                    // A stored style that is not in the list is appended so it can be selected.
                    string textStyle = settings.TextStyle ?? CulvertLayoutStyleXData.DefaultTextStyle;
                    int index = cmbTextStyle.Items.IndexOf(textStyle);
                    if (index < 0)
                    {
                        cmbTextStyle.Items.Add(textStyle);
                        index = cmbTextStyle.Items.IndexOf(textStyle);
                    }
                    cmbTextStyle.SelectedIndex = index >= 0 ? index : 0;

                    // A stored attachment that is not one of the nine options falls back to
                    // TopLeft.
                    string att = settings.Attachment ?? "TopLeft";
                    int attIndex = cmbAttachment.Items.IndexOf(att);
                    if (attIndex < 0)
                    {
                        att = AttachmentPoint.TopLeft.ToString();
                        attIndex = cmbAttachment.Items.IndexOf(att);
                    }
                    if (attIndex >= 0)
                    {
                        cmbAttachment.SelectedIndex = attIndex;
                    }

                    nudTextHeight.Value = (decimal)settings.TextHeight;
                    chkFrame.Checked = settings.ShowFrame;
                    nudArrowSize.Value = (decimal)settings.ArrowSize;
                    nudDogleg.Value = (decimal)settings.Dogleg;
                    nudLandingGap.Value = (decimal)settings.LandingGap;

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Fills the table lists from the drawing record when it has columns, otherwise from the
        /// remembered static list. When neither has any and the selected list is empty, all default
        /// columns go into the selected list and the available list is left unchanged.
        /// </summary>
        private void LoadTableLayoutFromDrawing()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    List<string> layout = LoadSavedTableLayoutFromDatabase_SchemaAware(doc.Database, tr);
                    if (layout != null && layout.Count > 0)
                    {
                        SetTableLayout(layout, DefaultTableAvailableFields);
                        return;
                    }
                }
            }

            if (LastSelectedTableLayout != null && LastSelectedTableLayout.Count > 0)
            {
                SetTableLayout(LastSelectedTableLayout, DefaultTableAvailableFields);
                return;
            }

            if (lbSchemaSelected.Items.Count == 0)
            {
                lbSchemaSelected.Items.AddRange(DefaultTableAvailableFields);
            }
        }

        /// <summary>
        /// Parses with invariant culture and rewrites with at most three decimals and no trailing
        /// zeros: 2.50000 gives 2.5, 1.23456 gives 1.235, and text that does not parse gives null.
        /// </summary>
        internal static string NormalizeNumber(string value)
        {
            double parsed;
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
            {
                return null;
            }

            return parsed.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts metres to millimetres with up to three decimals in invariant culture: 1.25
        /// gives 1250 and 0.0015 gives 1.5.
        /// </summary>
        internal static string FormatMillimeters(double meters)
        {
            return (meters * 1000d).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Releases the designer components, then the form's own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: builds the two tabs and the OK button, and sets control ranges and
        /// start values, such as text height from 0.10 to 1000 starting at 2.50 and dogleg from 0
        /// to 10000 starting at 10.00. The landing gap label and box are hidden, but their value is
        /// still saved and applied. It also attaches Load, OK, both Apply buttons and all four up
        /// and down buttons, which WireCustomLogic then keeps to one attachment each.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Style_Manager));
            tabControl = new TabControl();
            tabLayout = new TabPage();
            btnApply = new Button();
            grpLeaderStyle = new GroupBox();
            lblTextStyle = new Label();
            cmbTextStyle = new ComboBox();
            lblTextHeight = new Label();
            nudTextHeight = new NumericUpDown();
            chkFrame = new CheckBox();
            lblAttachment = new Label();
            cmbAttachment = new ComboBox();
            lblArrowSize = new Label();
            nudArrowSize = new NumericUpDown();
            lblDogleg = new Label();
            nudDogleg = new NumericUpDown();
            lblLandingGap = new Label();
            nudLandingGap = new NumericUpDown();
            grpLayoutFields = new GroupBox();
            btnMoveAllLeft = new Button();
            lbAvailable = new ListBox();
            btnMoveAllRight = new Button();
            lbSelected = new ListBox();
            btnMoveUp = new Button();
            btnMoveDown = new Button();
            tabSchema = new TabPage();
            btnSchemaApply = new Button();
            grpSchemaFields = new GroupBox();
            btnSchemaMoveAllLeft = new Button();
            btnSchemaMoveDown = new Button();
            lbSchemaAvailable = new ListBox();
            btnSchemaMoveUp = new Button();
            btnSchemaMoveAllRight = new Button();
            lbSchemaSelected = new ListBox();
            btnSave = new Button();
            tabControl.SuspendLayout();
            tabLayout.SuspendLayout();
            grpLeaderStyle.SuspendLayout();
            ((ISupportInitialize)nudTextHeight).BeginInit();
            ((ISupportInitialize)nudArrowSize).BeginInit();
            ((ISupportInitialize)nudDogleg).BeginInit();
            ((ISupportInitialize)nudLandingGap).BeginInit();
            grpLayoutFields.SuspendLayout();
            tabSchema.SuspendLayout();
            grpSchemaFields.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl
            // 
            tabControl.Controls.Add(tabLayout);
            tabControl.Controls.Add(tabSchema);
            tabControl.Location = new Point(14, 12);
            tabControl.Margin = new Padding(3, 4, 3, 4);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(496, 520);
            tabControl.TabIndex = 0;
            // 
            // tabLayout
            // 
            tabLayout.Controls.Add(btnApply);
            tabLayout.Controls.Add(grpLeaderStyle);
            tabLayout.Controls.Add(grpLayoutFields);
            tabLayout.Location = new Point(4, 29);
            tabLayout.Margin = new Padding(3, 4, 3, 4);
            tabLayout.Name = "tabLayout";
            tabLayout.Padding = new Padding(3, 4, 3, 4);
            tabLayout.Size = new Size(488, 487);
            tabLayout.TabIndex = 0;
            tabLayout.Text = "Leader layout";
            tabLayout.UseVisualStyleBackColor = true;
            // 
            // btnApply
            // 
            btnApply.Location = new Point(205, 448);
            btnApply.Margin = new Padding(3, 4, 3, 4);
            btnApply.Name = "btnApply";
            btnApply.Size = new Size(86, 31);
            btnApply.TabIndex = 4;
            btnApply.Text = "Apply";
            btnApply.UseVisualStyleBackColor = true;
            btnApply.Click += BtnApply_Click;
            // 
            // grpLeaderStyle
            // 
            grpLeaderStyle.Controls.Add(lblTextStyle);
            grpLeaderStyle.Controls.Add(cmbTextStyle);
            grpLeaderStyle.Controls.Add(lblTextHeight);
            grpLeaderStyle.Controls.Add(nudTextHeight);
            grpLeaderStyle.Controls.Add(chkFrame);
            grpLeaderStyle.Controls.Add(lblAttachment);
            grpLeaderStyle.Controls.Add(cmbAttachment);
            grpLeaderStyle.Controls.Add(lblArrowSize);
            grpLeaderStyle.Controls.Add(nudArrowSize);
            grpLeaderStyle.Controls.Add(lblDogleg);
            grpLeaderStyle.Controls.Add(nudDogleg);
            grpLeaderStyle.Controls.Add(lblLandingGap);
            grpLeaderStyle.Controls.Add(nudLandingGap);
            grpLeaderStyle.Location = new Point(6, 275);
            grpLeaderStyle.Name = "grpLeaderStyle";
            grpLeaderStyle.Size = new Size(474, 168);
            grpLeaderStyle.TabIndex = 9;
            grpLeaderStyle.TabStop = false;
            grpLeaderStyle.Text = "Leader style";
            // 
            // lblTextStyle
            // 
            lblTextStyle.AutoSize = true;
            lblTextStyle.Location = new Point(11, 28);
            lblTextStyle.Name = "lblTextStyle";
            lblTextStyle.Size = new Size(87, 20);
            lblTextStyle.TabIndex = 0;
            lblTextStyle.Text = "Text style:";
            // 
            // cmbTextStyle
            // 
            cmbTextStyle.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTextStyle.Location = new Point(117, 24);
            cmbTextStyle.Name = "cmbTextStyle";
            cmbTextStyle.Size = new Size(140, 28);
            cmbTextStyle.TabIndex = 1;
            // 
            // lblTextHeight
            // 
            lblTextHeight.AutoSize = true;
            lblTextHeight.Location = new Point(267, 33);
            lblTextHeight.Name = "lblTextHeight";
            lblTextHeight.Size = new Size(85, 20);
            lblTextHeight.TabIndex = 2;
            lblTextHeight.Text = "Text height:";
            // 
            // nudTextHeight
            // 
            nudTextHeight.DecimalPlaces = 2;
            nudTextHeight.Location = new Point(382, 27);
            nudTextHeight.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            nudTextHeight.Minimum = new decimal(new int[] { 10, 0, 0, 131072 });
            nudTextHeight.Name = "nudTextHeight";
            nudTextHeight.Size = new Size(80, 27);
            nudTextHeight.TabIndex = 3;
            nudTextHeight.Value = new decimal(new int[] { 250, 0, 0, 131072 });
            // 
            // chkFrame
            // 
            chkFrame.AutoSize = true;
            chkFrame.Checked = true;
            chkFrame.CheckState = CheckState.Checked;
            chkFrame.Location = new Point(11, 60);
            chkFrame.Name = "chkFrame";
            chkFrame.Size = new Size(178, 24);
            chkFrame.TabIndex = 4;
            chkFrame.Text = "Show text frame";
            // 
            // lblAttachment
            // 
            lblAttachment.AutoSize = true;
            lblAttachment.Location = new Point(11, 93);
            lblAttachment.Name = "lblAttachment";
            lblAttachment.Size = new Size(89, 20);
            lblAttachment.TabIndex = 5;
            lblAttachment.Text = "Attachment:";
            // 
            // cmbAttachment
            // 
            cmbAttachment.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAttachment.Location = new Point(117, 91);
            cmbAttachment.Name = "cmbAttachment";
            cmbAttachment.Size = new Size(140, 28);
            cmbAttachment.TabIndex = 6;
            // 
            // lblArrowSize
            // 
            lblArrowSize.AutoSize = true;
            lblArrowSize.Location = new Point(267, 61);
            lblArrowSize.Name = "lblArrowSize";
            lblArrowSize.Size = new Size(81, 20);
            lblArrowSize.TabIndex = 7;
            lblArrowSize.Text = "Arrow size:";
            // 
            // nudArrowSize
            // 
            nudArrowSize.DecimalPlaces = 2;
            nudArrowSize.Location = new Point(382, 60);
            nudArrowSize.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            nudArrowSize.Minimum = new decimal(new int[] { 10, 0, 0, 131072 });
            nudArrowSize.Name = "nudArrowSize";
            nudArrowSize.Size = new Size(80, 27);
            nudArrowSize.TabIndex = 8;
            nudArrowSize.Value = new decimal(new int[] { 200, 0, 0, 131072 });
            // 
            // lblDogleg
            // 
            lblDogleg.AutoSize = true;
            lblDogleg.Location = new Point(267, 93);
            lblDogleg.Name = "lblDogleg";
            lblDogleg.Size = new Size(108, 20);
            lblDogleg.TabIndex = 9;
            lblDogleg.Text = "Dogleg length:";
            // 
            // nudDogleg
            // 
            nudDogleg.DecimalPlaces = 2;
            nudDogleg.Location = new Point(382, 93);
            nudDogleg.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            nudDogleg.Name = "nudDogleg";
            nudDogleg.Size = new Size(80, 27);
            nudDogleg.TabIndex = 10;
            nudDogleg.Value = new decimal(new int[] { 1000, 0, 0, 131072 });
            // 
            // lblLandingGap
            // 
            lblLandingGap.AutoSize = true;
            lblLandingGap.Location = new Point(267, 125);
            lblLandingGap.Name = "lblLandingGap";
            lblLandingGap.Size = new Size(95, 20);
            lblLandingGap.TabIndex = 11;
            lblLandingGap.Text = "Landing gap:";
            lblLandingGap.Visible = false;
            // 
            // nudLandingGap
            // 
            nudLandingGap.DecimalPlaces = 2;
            nudLandingGap.Location = new Point(382, 125);
            nudLandingGap.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            nudLandingGap.Name = "nudLandingGap";
            nudLandingGap.Size = new Size(80, 27);
            nudLandingGap.TabIndex = 12;
            nudLandingGap.Value = new decimal(new int[] { 150, 0, 0, 131072 });
            nudLandingGap.Visible = false;
            // 
            // grpLayoutFields
            // 
            grpLayoutFields.Controls.Add(btnMoveAllLeft);
            grpLayoutFields.Controls.Add(lbAvailable);
            grpLayoutFields.Controls.Add(btnMoveAllRight);
            grpLayoutFields.Controls.Add(lbSelected);
            grpLayoutFields.Controls.Add(btnMoveUp);
            grpLayoutFields.Controls.Add(btnMoveDown);
            grpLayoutFields.Location = new Point(6, 7);
            grpLayoutFields.Name = "grpLayoutFields";
            grpLayoutFields.Size = new Size(474, 261);
            grpLayoutFields.TabIndex = 8;
            grpLayoutFields.TabStop = false;
            grpLayoutFields.Text = "Fields";
            // 
            // btnMoveAllLeft
            // 
            btnMoveAllLeft.Location = new Point(201, 185);
            btnMoveAllLeft.Margin = new Padding(3, 4, 3, 4);
            btnMoveAllLeft.Name = "btnMoveAllLeft";
            btnMoveAllLeft.Size = new Size(34, 40);
            btnMoveAllLeft.TabIndex = 7;
            btnMoveAllLeft.Text = "<<";
            btnMoveAllLeft.UseVisualStyleBackColor = true;
            // 
            // lbAvailable
            // 
            lbAvailable.FormattingEnabled = true;
            lbAvailable.Location = new Point(8, 27);
            lbAvailable.Margin = new Padding(3, 4, 3, 4);
            lbAvailable.Name = "lbAvailable";
            lbAvailable.Size = new Size(185, 224);
            lbAvailable.TabIndex = 0;
            // 
            // btnMoveAllRight
            // 
            btnMoveAllRight.Location = new Point(201, 64);
            btnMoveAllRight.Margin = new Padding(3, 4, 3, 4);
            btnMoveAllRight.Name = "btnMoveAllRight";
            btnMoveAllRight.Size = new Size(34, 40);
            btnMoveAllRight.TabIndex = 6;
            btnMoveAllRight.Text = ">>";
            btnMoveAllRight.UseVisualStyleBackColor = true;
            // 
            // lbSelected
            // 
            lbSelected.FormattingEnabled = true;
            lbSelected.Location = new Point(243, 27);
            lbSelected.Margin = new Padding(3, 4, 3, 4);
            lbSelected.Name = "lbSelected";
            lbSelected.Size = new Size(185, 224);
            lbSelected.TabIndex = 1;
            // 
            // btnMoveUp
            // 
            btnMoveUp.Font = new Font("Segoe UI", 9.2f, FontStyle.Bold);
            btnMoveUp.Location = new Point(434, 64);
            btnMoveUp.Margin = new Padding(3, 4, 3, 4);
            btnMoveUp.Name = "btnMoveUp";
            btnMoveUp.Size = new Size(34, 40);
            btnMoveUp.TabIndex = 2;
            btnMoveUp.Text = "▲";
            btnMoveUp.UseVisualStyleBackColor = true;
            btnMoveUp.Click += BtnMoveUp_Click;
            // 
            // btnMoveDown
            // 
            btnMoveDown.Font = new Font("Segoe UI", 9.2f, FontStyle.Bold);
            btnMoveDown.Location = new Point(434, 185);
            btnMoveDown.Margin = new Padding(3, 4, 3, 4);
            btnMoveDown.Name = "btnMoveDown";
            btnMoveDown.Size = new Size(34, 40);
            btnMoveDown.TabIndex = 3;
            btnMoveDown.Text = "▼";
            btnMoveDown.UseVisualStyleBackColor = true;
            btnMoveDown.Click += BtnMoveDown_Click;
            // 
            // tabSchema
            // 
            tabSchema.Controls.Add(btnSchemaApply);
            tabSchema.Controls.Add(grpSchemaFields);
            tabSchema.Location = new Point(4, 29);
            tabSchema.Margin = new Padding(3, 4, 3, 4);
            tabSchema.Name = "tabSchema";
            tabSchema.Padding = new Padding(3, 4, 3, 4);
            tabSchema.Size = new Size(488, 487);
            tabSchema.TabIndex = 1;
            tabSchema.Text = "Table layout";
            tabSchema.UseVisualStyleBackColor = true;
            // 
            // btnSchemaApply
            // 
            btnSchemaApply.Location = new Point(205, 448);
            btnSchemaApply.Margin = new Padding(3, 4, 3, 4);
            btnSchemaApply.Name = "btnSchemaApply";
            btnSchemaApply.Size = new Size(86, 31);
            btnSchemaApply.TabIndex = 10;
            btnSchemaApply.Text = "Apply";
            btnSchemaApply.UseVisualStyleBackColor = true;
            btnSchemaApply.Click += BtnSchemaApply_Click;
            // 
            // grpSchemaFields
            // 
            grpSchemaFields.Controls.Add(btnSchemaMoveAllLeft);
            grpSchemaFields.Controls.Add(btnSchemaMoveDown);
            grpSchemaFields.Controls.Add(lbSchemaAvailable);
            grpSchemaFields.Controls.Add(btnSchemaMoveUp);
            grpSchemaFields.Controls.Add(btnSchemaMoveAllRight);
            grpSchemaFields.Controls.Add(lbSchemaSelected);
            grpSchemaFields.Location = new Point(6, 7);
            grpSchemaFields.Name = "grpSchemaFields";
            grpSchemaFields.Size = new Size(474, 435);
            grpSchemaFields.TabIndex = 14;
            grpSchemaFields.TabStop = false;
            grpSchemaFields.Text = "Fields";
            // 
            // btnSchemaMoveAllLeft
            // 
            btnSchemaMoveAllLeft.Location = new Point(201, 185);
            btnSchemaMoveAllLeft.Margin = new Padding(3, 4, 3, 4);
            btnSchemaMoveAllLeft.Name = "btnSchemaMoveAllLeft";
            btnSchemaMoveAllLeft.Size = new Size(34, 40);
            btnSchemaMoveAllLeft.TabIndex = 13;
            btnSchemaMoveAllLeft.Text = "<<";
            btnSchemaMoveAllLeft.UseVisualStyleBackColor = true;
            // 
            // btnSchemaMoveDown
            // 
            btnSchemaMoveDown.Font = new Font("Segoe UI", 9.2f, FontStyle.Bold);
            btnSchemaMoveDown.Location = new Point(434, 185);
            btnSchemaMoveDown.Margin = new Padding(3, 4, 3, 4);
            btnSchemaMoveDown.Name = "btnSchemaMoveDown";
            btnSchemaMoveDown.Size = new Size(34, 40);
            btnSchemaMoveDown.TabIndex = 9;
            btnSchemaMoveDown.Text = "▼";
            btnSchemaMoveDown.UseVisualStyleBackColor = true;
            btnSchemaMoveDown.Click += BtnSchemaMoveDown_Click;
            // 
            // lbSchemaAvailable
            // 
            lbSchemaAvailable.FormattingEnabled = true;
            lbSchemaAvailable.Location = new Point(8, 27);
            lbSchemaAvailable.Margin = new Padding(3, 4, 3, 4);
            lbSchemaAvailable.Name = "lbSchemaAvailable";
            lbSchemaAvailable.Size = new Size(185, 384);
            lbSchemaAvailable.TabIndex = 6;
            // 
            // btnSchemaMoveUp
            // 
            btnSchemaMoveUp.Font = new Font("Segoe UI", 9.2f, FontStyle.Bold);
            btnSchemaMoveUp.Location = new Point(434, 64);
            btnSchemaMoveUp.Margin = new Padding(3, 4, 3, 4);
            btnSchemaMoveUp.Name = "btnSchemaMoveUp";
            btnSchemaMoveUp.Size = new Size(34, 40);
            btnSchemaMoveUp.TabIndex = 8;
            btnSchemaMoveUp.Text = "▲";
            btnSchemaMoveUp.UseVisualStyleBackColor = true;
            btnSchemaMoveUp.Click += BtnSchemaMoveUp_Click;
            // 
            // btnSchemaMoveAllRight
            // 
            btnSchemaMoveAllRight.Location = new Point(201, 64);
            btnSchemaMoveAllRight.Margin = new Padding(3, 4, 3, 4);
            btnSchemaMoveAllRight.Name = "btnSchemaMoveAllRight";
            btnSchemaMoveAllRight.Size = new Size(34, 40);
            btnSchemaMoveAllRight.TabIndex = 12;
            btnSchemaMoveAllRight.Text = ">>";
            btnSchemaMoveAllRight.UseVisualStyleBackColor = true;
            // 
            // lbSchemaSelected
            // 
            lbSchemaSelected.FormattingEnabled = true;
            lbSchemaSelected.Location = new Point(243, 27);
            lbSchemaSelected.Margin = new Padding(3, 4, 3, 4);
            lbSchemaSelected.Name = "lbSchemaSelected";
            lbSchemaSelected.Size = new Size(185, 384);
            lbSchemaSelected.TabIndex = 7;
            // 
            // btnSave
            // 
            btnSave.Location = new Point(223, 536);
            btnSave.Margin = new Padding(3, 4, 3, 4);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(86, 31);
            btnSave.TabIndex = 5;
            btnSave.Text = "OK";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += BtnSave_Click;
            // 
            // Style_Manager
            // 
            AutoScaleDimensions = new SizeF(8f, 20f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(522, 571);
            Controls.Add(tabControl);
            Controls.Add(btnSave);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(3, 4, 3, 4);
            Name = "Style_Manager";
            Text = "Style Manager";
            Load += Style_Manager_Load;
            tabControl.ResumeLayout(false);
            tabLayout.ResumeLayout(false);
            grpLeaderStyle.ResumeLayout(false);
            grpLeaderStyle.PerformLayout();
            ((ISupportInitialize)nudTextHeight).EndInit();
            ((ISupportInitialize)nudArrowSize).EndInit();
            ((ISupportInitialize)nudDogleg).EndInit();
            ((ISupportInitialize)nudLandingGap).EndInit();
            grpLayoutFields.ResumeLayout(false);
            tabSchema.ResumeLayout(false);
            grpSchemaFields.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Holds the seven leader style values passed between the drawing record and the controls.
        /// The property defaults match the designer's start values and are what a load returns for
        /// any value not stored.
        /// </summary>
        private sealed class LeaderSettings
        {
            public string TextStyle { get; set; } = CulvertLayoutStyleXData.DefaultTextStyle;
            public string Attachment { get; set; } = "TopLeft";
            public double TextHeight { get; set; } = 2.5;
            public bool ShowFrame { get; set; } = true;
            public double ArrowSize { get; set; } = 2d;
            public double Dogleg { get; set; } = 10d;
            public double LandingGap { get; set; } = 1.5;
        }
    }
}
