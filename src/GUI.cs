/*
 * Drives the culvert dialog. It holds one Culvert whose type, preparation mode, connection flags,
 * name and picked drawing entities are edited through the form's controls. Pick buttons hide the
 * dialog, prompt in the editor, read the picked object in a transaction and store it on
 * culvert.Entities, after which RefreshStatusLabels recolours the status labels. A licence tier
 * read through LicenseManager sets licenseLimit, which UpdateCreateButtons compares with the
 * number of CreatedCulvertsList items to enable Create and to warn once when the limit is reached.
 * Radio and checkbox handlers keep culvert.Type and the enabled state of the pipe, box and
 * connection groups in step, and the name handler rejects names already in the list.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using static CulvertBuilder.LocalizedStrings;
using Label = System.Windows.Forms.Label;

namespace CulvertBuilder
{
    public partial class GUI : System.Windows.Forms.Form
    {
        private static readonly Culvert defaultCulvert = new Culvert();
        private static WeakReference<Style_Manager> cachedStyleManager;
        private Autodesk.AutoCAD.ApplicationServices.Document activeDocument;
        private Autodesk.AutoCAD.EditorInput.Editor editor;
        private Culvert culvert;
        private Autodesk.AutoCAD.DatabaseServices.Database database;
        private Timer refreshTimer;
        /// <summary>
        /// Set once a limit message box has been shown, so UpdateCreateButtons warns only once each
        /// time the limit is reached. It is cleared when the count drops back under the limit or
        /// the licence is unlimited.
        /// </summary>
        private bool limitWarningShown;
        private bool isInitialized;
        private Icon alternateIcon;
        /// <summary>
        /// While true, WndProc swallows WM_SETICON messages.
        /// </summary>
        private bool isUpdatingIcon;
        private bool hasPendingChanges;
        /// <summary>
        /// Maximum number of list entries allowed before Create is disabled. int.MaxValue means no
        /// limit and 0 means creation is never allowed; see GetLicenseLimit for how the tier maps
        /// to these values.
        /// </summary>
        private int licenseLimit;
        /// <summary>
        /// Win32 message number for setting a window icon, matched in WndProc.
        /// </summary>
        private const int WM_SETICON = 0x0080;
        private bool hasPreview;
        private bool isClosing;

        private System.ComponentModel.IContainer components;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private System.Windows.Forms.GroupBox settingsGroup;
        private System.Windows.Forms.Label typeLabel;
        private System.Windows.Forms.Label lengthLabel;
        private System.Windows.Forms.CheckBox downstreamCheck;
        private System.Windows.Forms.CheckBox upstreamCheck;
        private System.Windows.Forms.RadioButton boxRadio;
        private System.Windows.Forms.RadioButton pipeRadio;
        private System.Windows.Forms.Label pipeDiameterLabel;
        private System.Windows.Forms.Label riseLabel;
        private System.Windows.Forms.Label spanLabel;
        private System.Windows.Forms.TextBox riseBox;
        private System.Windows.Forms.TextBox spanBox;
        private System.Windows.Forms.TextBox cellCountBox;
        private System.Windows.Forms.Label slopeLabel;
        private System.Windows.Forms.TextBox diameterBox;
        private System.Windows.Forms.Button pickCenterLineButton;
        private System.Windows.Forms.GroupBox installGroup;
        private System.Windows.Forms.RadioButton autoModeRadio;
        private System.Windows.Forms.RadioButton daylightModeRadio;
        private System.Windows.Forms.TextBox topSlabBox;
        private System.Windows.Forms.TextBox sideWallBox;
        private System.Windows.Forms.Label lengthUnitLabel;
        private System.Windows.Forms.TextBox cellGapBox;
        private System.Windows.Forms.Label invertLabel;
        private System.Windows.Forms.Label coverLabelTop;
        private System.Windows.Forms.TextBox headwallHeightBox;
        private System.Windows.Forms.Label coverLabel;
        private System.Windows.Forms.TextBox pipeWallBox;
        private System.Windows.Forms.TextBox bottomSlabBox;
        private System.Windows.Forms.GroupBox boxGroup;
        private System.Windows.Forms.Label boxSpanLabel;
        private System.Windows.Forms.Label boxRiseLabel;
        private System.Windows.Forms.GroupBox pipeGroup;
        private System.Windows.Forms.TextBox pipeGapBox;
        private System.Windows.Forms.Label pipeCountLabel;
        private System.Windows.Forms.GroupBox thicknessGroup;
        private System.Windows.Forms.Label skewLabel;
        private System.Windows.Forms.TextBox wingWallThicknessBox;
        private System.Windows.Forms.Label angleLabel;
        private System.Windows.Forms.TextBox floorThicknessBox;
        private System.Windows.Forms.Label offsetLabel;
        private System.Windows.Forms.TextBox headwallThicknessBox;
        private System.Windows.Forms.Label gradeLabel;
        private System.Windows.Forms.TextBox keyDepthBox;
        private System.Windows.Forms.Label elevationLabel;
        private System.Windows.Forms.TextBox outerGapBox;
        private System.Windows.Forms.GroupBox wingWallGroup;
        private System.Windows.Forms.TextBox usLeftWallAngleBox;
        private System.Windows.Forms.Label outletWidthLabel;
        private System.Windows.Forms.TextBox usRightWallAngleBox;
        private System.Windows.Forms.Label outletHeightLabel;
        private System.Windows.Forms.TextBox dsLeftWallAngleBox;
        private System.Windows.Forms.Label outletDepthLabel;
        private System.Windows.Forms.TextBox dsRightWallAngleBox;
        private System.Windows.Forms.Label outletOffsetLabel;
        private System.Windows.Forms.TextBox nameBox;
        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.Button createButton;
        private System.Windows.Forms.Button changeParametersButton;
        private System.Windows.Forms.Label centerLineStatusLabel;
        private System.Windows.Forms.GroupBox listGroup;
        /// <summary>
        /// Public so code outside the form can read and fill the created-culvert list. Its item
        /// count drives the licence limit and its items' ToString values drive the duplicate-name
        /// check.
        /// </summary>
        public System.Windows.Forms.CheckedListBox CreatedCulvertsList;
        private System.Windows.Forms.Label nameStatusLabel;
        private System.Windows.Forms.Button deleteCheckedButton;
        private System.Windows.Forms.Button tableButton;
        private System.Windows.Forms.Button checkAllButton;
        private System.Windows.Forms.Label edge1Label;
        private System.Windows.Forms.Label edge2Label;
        private System.Windows.Forms.Label daylight1Label;
        private System.Windows.Forms.Label daylight2Label;
        private System.Windows.Forms.Label centerLabel;
        private System.Windows.Forms.Button pickAlignmentButton;
        private System.Windows.Forms.Button pickRoadEdge1Button;
        private System.Windows.Forms.Button pickDaylight1Button;
        private System.Windows.Forms.Button pickRoadEdge2Button;
        private System.Windows.Forms.Button pickDaylight2Button;
        private System.Windows.Forms.Label alignmentStatusLabel;
        private System.Windows.Forms.Label edge1StatusLabel;
        private System.Windows.Forms.Label edge2StatusLabel;
        private System.Windows.Forms.Label daylight1StatusLabel;
        private System.Windows.Forms.Label daylight2StatusLabel;
        private System.Windows.Forms.GroupBox entitiesGroup;
        private System.Windows.Forms.Label modeLabel;
        private System.Windows.Forms.TextBox usLeftWallLengthBox;
        private System.Windows.Forms.TextBox usRightWallLengthBox;
        private System.Windows.Forms.TextBox dsLeftWallLengthBox;
        private System.Windows.Forms.TextBox dsRightWallLengthBox;
        private System.Windows.Forms.Label wallLengthLabel;
        private System.Windows.Forms.Label wallAngleLabel;
        private System.Windows.Forms.Label flowLabel;
        private System.Windows.Forms.Label velocityLabel;
        private System.Windows.Forms.GroupBox parametersGroup;
        private System.Windows.Forms.TextBox usInvertBox;
        private System.Windows.Forms.TextBox dsInvertBox;
        private System.Windows.Forms.TextBox lengthBox;
        private System.Windows.Forms.Label bevelLabel;
        private System.Windows.Forms.RadioButton basicPrepRadio;
        private System.Windows.Forms.RadioButton advancedPrepRadio;
        private System.Windows.Forms.Label prepLabel;
        private System.Windows.Forms.TextBox skewBox;
        private System.Windows.Forms.CheckBox lockCheck;
        private System.Windows.Forms.TextBox commentBox;
        private System.Windows.Forms.Label limitLabel;
        private System.Windows.Forms.CheckBox continuousCheck;
        private System.Windows.Forms.CheckBox chamfersCheck;
        private System.Windows.Forms.GroupBox detailsGroup;
        private System.Windows.Forms.PictureBox previewPicture;
        private System.Windows.Forms.Button modelButton;
        private System.Windows.Forms.Label previewLabel;

        public GUI(Culvert culvert, Autodesk.AutoCAD.ApplicationServices.Document doc, Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Must run first, because every later statement touches designer-created controls.
            InitializeComponent();
            alternateIcon = Icon;
            Shown += OnBlinkTick;
            WireRadioHandlers();
            // A null culvert is replaced with a fresh one, so the handlers can dereference culvert
            // without a null check.
            this.culvert = culvert ?? new Culvert();
            activeDocument = doc;
            editor = ed;
            database = db;
            // Handlers are attached before lockCheck is forced to false, so SyncEditModeOnToggle
            // runs if that assignment changes the state. SetEditMode(false) then applies non-edit
            // mode either way.
            lockCheck.CheckedChanged += SyncEditModeOnToggle;
            CreatedCulvertsList.ItemCheck += PreventCheckWhileEditing;
            CreatedCulvertsList.MouseDown += ToggleClickedItem;
            lockCheck.Checked = false;
            SetEditMode(false);
            // licenseLimit must be set before UpdateCreateButtons below reads it.
            licenseLimit = GetLicenseLimit();
            // Passing true also unchecks the advanced radio when the licence does not allow it.
            // Any exception from the licence lookup or the prep controls is swallowed, so the
            // dialog still opens.
            try
            {
                ApplyLicenseToPrepControls(true);
            }
            catch { }
            changeParametersButton.Enabled = false;
            createButton.Enabled = true;
            KeyPreview = true;
            KeyDown += HandleEscapeCheck;
            CreatedCulvertsList.KeyDown += ClearListSelectionOnEscape;
            // The timer is only created and wired here; once started, it ticks every 250 ms.
            refreshTimer = new Timer();
            refreshTimer.Interval = 250;
            refreshTimer.Tick += OnStopTimerTick;
            // Subscribed only when a database was passed; erasures of drawing objects then reach
            // OnObjectErasedRefresh.
            if (database != null) database.ObjectErased += OnObjectErasedRefresh;
            // Runs after the handlers and the limit are in place. With a zero limit, this already
            // shows the information box during construction.
            UpdateCreateButtons();
            RefreshStatusLabels();
            WireUpEvents();
        }

        protected override void WndProc(ref Message m)
        {
            // Ignore icon changes while the icon is being swapped
            if (m.Msg == WM_SETICON && isUpdatingIcon)
                return;

            // All other messages, and WM_SETICON when no swap is in progress, go through normal
            // window handling.
            base.WndProc(ref m);
        }


        /// <summary>
        /// Maps the licence tier to a creation limit. Trial allows 3 culverts and Unlicensed allows
        /// 0. Every other tier, and a failed lookup, returns int.MaxValue, which
        /// UpdateCreateButtons treats as unlimited.
        /// </summary>
        private static int GetLicenseLimit()
        {
            LicenseManager.LicenseType t;
            // A failed lookup counts as unlimited here, whereas ApplyLicenseToPrepControls treats
            // a failed lookup as non-advanced.
            if (!LicenseManager.TryGetLicenseType(out t)) return int.MaxValue;
            switch (t)
            {
                case LicenseManager.LicenseType.Trial: return 3;
                case LicenseManager.LicenseType.Unlicensed: return 0;
                default: return int.MaxValue;
            }
        }


        /// <summary>
        /// Re-reads the tier after a licence change and reapplies both the create limit and the
        /// prep-mode gating. Passing false skips the explicit uncheck of the advanced radio, but
        /// the basic radio is still checked when the tier is not advanced.
        /// </summary>
        public void RefreshLicenseLimit()
        {
            licenseLimit = GetLicenseLimit();
            UpdateCreateButtons();
            try
            {
                ApplyLicenseToPrepControls(false);
            }
            catch { }
        }

        /// <summary>Enables the advanced preparation mode only for advanced licences.</summary>
        private void ApplyLicenseToPrepControls(bool uncheckAdvanced)
        {
            // Stays false when the tier cannot be read, so the advanced radio is disabled and
            // basic is forced.
            bool isAdvanced = false;
            if (LicenseManager.TryGetLicenseType(out LicenseManager.LicenseType t))
                isAdvanced = (t == LicenseManager.LicenseType.Advanced || t == LicenseManager.LicenseType.Enterprise);
            if (advancedPrepRadio != null) advancedPrepRadio.Enabled = isAdvanced;

            // Basic is enabled and checked, so a non-advanced licence is left with a usable mode
            // selected.
            if (!isAdvanced && basicPrepRadio != null)
            {
                basicPrepRadio.Enabled = true;
                basicPrepRadio.Checked = true;
            }
            if (uncheckAdvanced && !isAdvanced && advancedPrepRadio != null && advancedPrepRadio.Checked) advancedPrepRadio.Checked = false;

            // Refreshes the dependent controls and the status labels, because the selected mode
            // may just have changed.
            UpdatePrepControls();
            RefreshStatusLabels();
        }

        /// <summary>
        /// Threshold-gate for createButton.
        /// </summary>
        private void UpdateCreateButtons()
        {
            // Number of entries in the created list, compared with licenseLimit in the limited
            // case.
            int count = CreatedCulvertsList.Items.Count;

            // Unlimited: Create is always on, Change Parameters is on only with a selected entry, and
            // the warning flag is cleared.
            if (licenseLimit == int.MaxValue)
            {
                createButton.Enabled = true;
                changeParametersButton.Enabled = CreatedCulvertsList.SelectedIndex >= 0;
                limitWarningShown = false;
                return;
            }

            // Zero limit: Create stays off whatever the count, and the information box appears
            // only the first time.
            if (licenseLimit == 0)
            {
                createButton.Enabled = false;
                changeParametersButton.Enabled = CreatedCulvertsList.SelectedIndex >= 0;
                if (!limitWarningShown)
                {
                    limitWarningShown = true;
                    MessageBox.Show(
                        cm(325715334),
                        cm(325715404),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // Worked example with the Trial limit of 3: at 2 entries Create is enabled. At 3
            // entries it is disabled and the warning shows once. Deleting back to 2 clears the
            // flag, so reaching 3 again shows the warning again.
            bool limitReached = count >= licenseLimit;
            createButton.Enabled = !limitReached;
            changeParametersButton.Enabled = CreatedCulvertsList.SelectedIndex >= 0;

            if (limitReached && !limitWarningShown)
            {
                limitWarningShown = true;
                MessageBox.Show(
                    cm(325715232) + licenseLimit + cm(325715307),
                    cm(325715622), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!limitReached) limitWarningShown = false;
        }


        /// <summary>
        /// Resets the buttons after a delete. When called off the UI thread, it re-queues itself
        /// with BeginInvoke and returns at once, so the changes happen later on the UI thread.
        /// </summary>
        public void SetUiAfterDelete()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(SetUiAfterDelete));
                return;
            }

            createButton.Enabled = true;
            changeParametersButton.Enabled = false;
            nameBox.Enabled = true;
        }

        /// <summary>Pipe/Box radio handler, Pipe branch: clears the box inputs then toggles the two per-type groups.</summary>
        private void OnPipeTypeChecked(object sender, EventArgs e)
        {
            // CheckedChanged also fires when a radio is unchecked, so only the newly checked radio
            // acts.
            if (((RadioButton)sender).Checked)
            {
            culvert.Type = Culvert.CulvertType.Pipe; spanBox?.Clear(); riseBox?.Clear();
                // The per-type group is enabled only in auto mode; in any other mode both groups
                // stay disabled.
                if (autoModeRadio.Checked) { pipeGroup.Enabled = true; boxGroup.Enabled = false; }
                else { pipeGroup.Enabled = false; boxGroup.Enabled = false; }
            }
        }
        /// <summary>Pipe/Box radio handler, Box branch. mirror of OnPipeTypeChecked.</summary>
        private void OnBoxTypeChecked(object sender, EventArgs e)
        {
            if (((RadioButton)sender).Checked)
            {
            culvert.Type = Culvert.CulvertType.Box; diameterBox?.Clear();
                if (autoModeRadio.Checked) { boxGroup.Enabled = true; pipeGroup.Enabled = false; }
                else { boxGroup.Enabled = false; pipeGroup.Enabled = false; }
            }
        }


        /// <summary>
        /// Recomputes the five entity status labels and the centre-line label from
        /// culvert.Entities. Call it after any change to the picked entities, the prep mode, or the
        /// lock and selection state.
        /// </summary>
        private void RefreshStatusLabels()
        {
            // True when the basic prep radio is checked or the culvert is already in Manual mode.
            // In that case the alignment, edge and daylight labels all show the same fixed text
            // and never turn green, whatever is stored.
            bool isManual =
                (basicPrepRadio != null && basicPrepRadio.Checked)
                || (culvert != null && culvert.PrepMode == Culvert.PreparationMode.Manual);

            // Edit-ready state means the lock is checked and an entry is selected. In that state
            // an empty slot gets the text that SetStatusLabel colours red.
            bool editReady =
                lockCheck.Checked &&
                CreatedCulvertsList.SelectedIndex >= 0;

            // The alignment needs a non-null, non-erased ObjectId, which is the same test
            // IsEntityValid applies to the other entities.
            bool alignOk = !isManual &&
                           culvert?.Entities?.Alignment is not null &&
                           !culvert.Entities.Alignment.ObjectId.IsNull &&
                           culvert.Entities.Alignment.ObjectId.IsValid;

            SetStatusLabel(
                alignmentStatusLabel, cm(325715642),
                alignOk,
                isManual
                    ? cm(325715700)
                    : (editReady && culvert?.Entities?.Alignment == null
                        ? cm(325715686)
                        : cm(325715605)));

            bool e1ok = !isManual && IsEntityValid(culvert?.Entities?.RoadEdge1);
            SetStatusLabel(
                edge1StatusLabel, cm(325715660),
                e1ok,
                isManual
                    ? cm(325715700)
                    : (editReady && culvert?.Entities?.RoadEdge1 == null
                        ? cm(325715686)
                        : cm(325715605)));

            bool e2ok = !isManual && IsEntityValid(culvert?.Entities?.RoadEdge2);
            SetStatusLabel(
                edge2StatusLabel, cm(325715495),
                e2ok,
                isManual
                    ? cm(325715700)
                    : (editReady && culvert?.Entities?.RoadEdge2 == null
                        ? cm(325715686)
                        : cm(325715605)));

            bool d1ok = !isManual && IsEntityValid(culvert?.Entities?.Daylight1);
            SetStatusLabel(
                daylight1StatusLabel, cm(325715518),
                d1ok,
                isManual
                    ? cm(325715700)
                    : (editReady && culvert?.Entities?.Daylight1 == null
                        ? cm(325715686)
                        : cm(325715605)));

            bool d2ok = !isManual && IsEntityValid(culvert?.Entities?.Daylight2);
            SetStatusLabel(
                daylight2StatusLabel, cm(325715481),
                d2ok,
                isManual
                    ? cm(325715700)
                    : (editReady && culvert?.Entities?.Daylight2 == null
                        ? cm(325715686)
                        : cm(325715605)));

            // The centre line ignores the manual mode and is judged only by IsEntityValid and the
            // edit-ready state.
            var centerLine = culvert?.Entities?.CulvertCenterLine;
            SetStatusLabel(centerLineStatusLabel, cm(325715568), IsEntityValid(centerLine),
                editReady && centerLine == null ? cm(325715686) : cm(325715605));
        }

        /// <summary>Status label updater: green when found, red when the entity must be selected, black otherwise.</summary>
        private static void SetStatusLabel(Label lb, String id, Boolean found, String offText)
        {
            if (lb == null) return;
            // Red is chosen by comparing offText with one specific text, so a caller gets red only
            // by passing exactly that value.
            bool mustSelect = offText == cm(325715686);
            // When found, the label shows a fixed prefix joined with the id text.
            lb.Text = found ? cm(325715530) + id
                : offText;
            lb.ForeColor = found ? Color.Green : (mustSelect ? Color.Red : Color.Black);
        }

        /// <summary>returns true only when the entity is non-null AND its ObjectId is valid (i.e. attached to the database and not erased).</summary>
        private static Boolean IsEntityValid(Autodesk.AutoCAD.DatabaseServices.Entity e) =>
            e != null && !e.ObjectId.IsNull && e.ObjectId.IsValid;

        /// <summary>
        /// Two-state variant of SetStatusLabel: green with the prefixed id when found, otherwise a
        /// fixed text in black, never red.
        /// </summary>
        private static void SetSimpleStatus(Label lb, String id, Boolean found)
        {
            if (lb == null) return;
            lb.Text = found ? cm(325715530) + id
                : cm(325715605);
            lb.ForeColor = found ? Color.Green : Color.Black;
        }


        /// <summary>
        /// Hides the dialog so the user can pick in the drawing. The finally block restores the
        /// dialog and refreshes the labels, and it runs on cancel and on exceptions too.
        /// </summary>
        private void OnAlignmentPickClick(object sender, EventArgs e)
        {
            try
            {
                Hide();
                // Selection is delegated to CulvertHelpers.AlignmentSelection, and only an OK
                // status stores anything.
                PromptEntityResult per = CulvertHelpers.AlignmentSelection(
                    new PromptEntityOptions(cm(325715543)), editor);
                if (per.Status == PromptStatus.OK)
                {
                    using (Transaction tr = activeDocument.TransactionManager.StartTransaction())
                    { Alignment al = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Alignment;
                      // The as-cast yields null when the object is not an Alignment, and that null
                      // is stored, so the alignment label then reads as not found.
                      culvert.Entities.Alignment = al; tr.Commit(); }
                } else {
                    // Any non-OK status, including a cancel, shows a message box and leaves the
                    // stored alignment unchanged.
                    MessageBox.Show(
                        cm(325715891),
                        cm(325715853));

                    }
            }
            catch (System.Exception ex) { MessageBox.Show(cm(325714615) + ex.Message); }
            finally { Show(); RefreshStatusLabels(); }
        }
        
        /// <summary>
        /// Same hide, prompt, read and restore flow as OnAlignmentPickClick, but it accepts any
        /// line through AnyLineSelection and stores the result as RoadEdge1. An object that is not
        /// an Entity stores null.
        /// </summary>
        private void OnRoadEdge1PickClick(object sender, EventArgs e)
        {
            try
            {
                Hide();
                PromptEntityResult per = CulvertHelpers.AnyLineSelection(
                    new PromptEntityOptions(cm(325715938)), editor);
                if (per.Status == PromptStatus.OK)
                {
                    using (Transaction tr = activeDocument.TransactionManager.StartTransaction())
                    { Autodesk.AutoCAD.DatabaseServices.Entity en = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                      culvert.Entities.RoadEdge1 = en; tr.Commit(); }
                } else {
                    MessageBox.Show(
                        cm(325715891),
                        cm(325715853));

                    }
            }
            catch (System.Exception ex) { MessageBox.Show(cm(325714615) + ex.Message); }
            finally { Show(); RefreshStatusLabels(); }
        }

        /// <summary>
        /// Same flow as OnRoadEdge1PickClick, storing the result into RoadEdge2.
        /// </summary>
        private void OnRoadEdge2PickClick(object sender, EventArgs e)
        {
            try
            {
                Hide();
                PromptEntityResult per = CulvertHelpers.AnyLineSelection(
                    new PromptEntityOptions(cm(325715907)), editor);
                if (per.Status == PromptStatus.OK)
                {
                    using (Transaction tr = activeDocument.TransactionManager.StartTransaction())
                    { Autodesk.AutoCAD.DatabaseServices.Entity en = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                      culvert.Entities.RoadEdge2 = en; tr.Commit(); }
                } else {
                    MessageBox.Show(
                        cm(325715891),
                        cm(325715853));

                    }
            }
            catch (System.Exception ex) { MessageBox.Show(cm(325714615) + ex.Message); }
            finally { Show(); RefreshStatusLabels(); }
        }

        /// <summary>
        /// Same flow as OnRoadEdge1PickClick, storing the result into Daylight1.
        /// </summary>
        private void OnDaylight1PickClick(object sender, EventArgs e)
        {
            try
            {
                Hide();
                PromptEntityResult per = CulvertHelpers.AnyLineSelection(
                    new PromptEntityOptions(cm(325715747)), editor);
                if (per.Status == PromptStatus.OK)
                {
                    using (Transaction tr = activeDocument.TransactionManager.StartTransaction())
                    { Autodesk.AutoCAD.DatabaseServices.Entity en = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                      culvert.Entities.Daylight1 = en; tr.Commit(); }
                } else {
                    MessageBox.Show(
                        cm(325715891),
                        cm(325715853));

                    }
            }
            catch (System.Exception ex) { MessageBox.Show(cm(325714615) + ex.Message); }
            finally { Show(); RefreshStatusLabels(); }
        }

        /// <summary>
        /// Same flow as OnRoadEdge1PickClick, storing the result into Daylight2.
        /// </summary>
        private void OnDaylight2PickClick(object sender, EventArgs e)
        {
            try
            {
                Hide();
                PromptEntityResult per = CulvertHelpers.AnyLineSelection(
                    new PromptEntityOptions(cm(325715747)), editor);
                if (per.Status == PromptStatus.OK)
                {
                    using (Transaction tr = activeDocument.TransactionManager.StartTransaction())
                    { Autodesk.AutoCAD.DatabaseServices.Entity en = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                      culvert.Entities.Daylight2 = en; tr.Commit(); }
                } else {
                    MessageBox.Show(
                        cm(325715891),
                        cm(325715853));

                    }
            }
            catch (System.Exception ex) { MessageBox.Show(cm(325714615) + ex.Message); }
            finally { Show(); RefreshStatusLabels(); }
        }

        /// <summary>
        /// Same flow as OnRoadEdge1PickClick, storing the result into CulvertCenterLine, which
        /// drives the separate centerLineStatusLabel.
        /// </summary>
        private void OnCenterLinePickClick(object sender, EventArgs e)
        {
            try
            {
                Hide();
                PromptEntityResult per = CulvertHelpers.AnyLineSelection(
                    new PromptEntityOptions(cm(325715719)), editor);
                if (per.Status == PromptStatus.OK)
                {
                    using (Transaction tr = activeDocument.TransactionManager.StartTransaction())
                    { Autodesk.AutoCAD.DatabaseServices.Entity en = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                      culvert.Entities.CulvertCenterLine = en; tr.Commit(); }
                } else {
                    MessageBox.Show(
                        cm(325715891),
                        cm(325715853));

                    }
            }
            catch (System.Exception ex) { MessageBox.Show(cm(325714615) + ex.Message); }
            finally { Show(); RefreshStatusLabels(); }
        }


        /// <summary>
        /// Resets the alignment, both road edges and both daylight lines to null, then refreshes so
        /// those labels return to their unselected text.
        /// </summary>
        private void OnClearEntitiesClick(object sender, EventArgs e)
        {
            culvert.Entities.Alignment = null; culvert.Entities.RoadEdge1 = null; culvert.Entities.RoadEdge2 = null; culvert.Entities.Daylight1 = null; culvert.Entities.Daylight2 = null; RefreshStatusLabels();
        }


        /// <summary>
        /// Switches to pipe: the box inputs are cleared and disabled, the diameter is enabled, and
        /// the pipe group is enabled only in auto mode.
        /// </summary>
        private void OnPipeModeSelected(object sender, EventArgs e)
        {
            culvert.Type = Culvert.CulvertType.Pipe; spanBox?.Clear(); riseBox?.Clear();
            spanLabel.Enabled = false; spanBox.Enabled = false;
            riseLabel.Enabled = false; riseBox.Enabled = false;
            pipeDiameterLabel.Enabled = true; diameterBox.Enabled = true;
            if (autoModeRadio.Checked) { boxGroup.Enabled = false; pipeGroup.Enabled = true; }
            // Chamfers are a box-only option, so the checkbox is disabled and unchecked for pipes.
            if (chamfersCheck != null) { chamfersCheck.Enabled = false; chamfersCheck.Checked = false; }
        }

        private void OnBoxModeSelected(object sender, EventArgs e)
        {
            culvert.Type = Culvert.CulvertType.Box; diameterBox?.Clear();
            spanLabel.Enabled = true; spanBox.Enabled = true;
            riseLabel.Enabled = true; riseBox.Enabled = true;
            pipeDiameterLabel.Enabled = false; diameterBox.Enabled = false;
            if (autoModeRadio.Checked) { boxGroup.Enabled = true; pipeGroup.Enabled = false; }
            // Re-enabled for box but left unchecked, so the user must tick it again.
            if (chamfersCheck != null) { chamfersCheck.Enabled = true; }
        }

        /// <summary>
        /// Disables the thickness, box and pipe groups every time this handler runs, even on
        /// uncheck. The rest runs only when the daylight radio ends up checked.
        /// </summary>
        private void OnDaylightOnlyChecked(object sender, EventArgs e)
        {
            thicknessGroup.Enabled = false;
            boxGroup.Enabled = false;
            pipeGroup.Enabled = false;
            if (daylightModeRadio != null && daylightModeRadio.Checked)
            {
                // Auto is unchecked explicitly, so it does not stay checked alongside daylight.
                if (autoModeRadio != null) autoModeRadio.Checked = false;
                LoadThicknessIntoInputs();
                UpdateAdvancedControls();
            }
        }

        /// <summary>
        /// Re-enables the thickness group and the group matching the chosen type. Box takes
        /// precedence, and with neither radio checked both groups keep their current state.
        /// </summary>
        private void OnPreparationModeChanged(object sender, EventArgs e)
        {
            thicknessGroup.Enabled = true;
            if (boxRadio.Checked) { boxGroup.Enabled = true; pipeGroup.Enabled = false; return; }
            if (pipeRadio.Checked) { boxGroup.Enabled = false; pipeGroup.Enabled = true; }
        }

        /// <summary>
        /// These three one-line handlers copy checkbox state straight onto the culvert model.
        /// </summary>
        private void OnChamfersChanged(object sender, EventArgs e) => culvert.Chamfers = chamfersCheck.Checked;
        private void OnUsConnectionChanged(object sender, EventArgs e) => culvert.US_Connection = upstreamCheck.Checked;
        private void OnDsConnectionChanged(object sender, EventArgs e) => culvert.DS_Connection = downstreamCheck.Checked;
        /// <summary>
        /// Keeps culvert.Name in step with the text box and validates it against the created list.
        /// </summary>
        private void OnNameChanged(object sender, EventArgs e)
        {
            String culvertName = nameBox.Text.Trim();
            // The trimmed name is stored even when it is empty or a duplicate; only the Create
            // button reflects whether it is valid.
            culvert.Name = culvertName;
            if (String.IsNullOrEmpty(culvertName))
            {
                // An empty name clears the status text and disables Create.
                nameStatusLabel.Text = String.Empty; createButton.Enabled = false; return;
            }
            // Compares case-insensitively against each list entry's trimmed ToString, so " Culvert
            // A" and "culvert a" count as the same name.
            bool alreadyUsed = CreatedCulvertsList.Items.Cast<Object>().Any(item => String.Equals(item.ToString().Trim(), culvertName, StringComparison.OrdinalIgnoreCase));
            if (alreadyUsed) { nameStatusLabel.Text = cm(325715817); nameStatusLabel.ForeColor = Color.Red; createButton.Enabled = false; }
            else
            {
                nameStatusLabel.Text = cm(325715800);
                nameStatusLabel.ForeColor = Color.Green;
                // With an entry selected the form is editing, so Create stays off even for a new
                // name.
                bool editMode = CreatedCulvertsList.SelectedIndex >= 0;
                createButton.Enabled = !editMode;
            }
        }
    }
}
