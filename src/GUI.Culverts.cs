/*
 * Drives a modeless Windows Forms dialog that reads culvert dimensions into one shared culvert
 * object and builds that culvert in the active drawing's model space under a single document lock
 * and transaction. ResetCulvertInputs replaces the shared object and refills the inputs with its
 * defaults. The create handler then copies the text boxes into it in a fixed order and stops at
 * the first invalid box. The checked list box mirrors culverts saved in the drawing: the lock
 * check box switches it between single selection, which loads a culvert for editing, and checking
 * items for deletion. Database erase events restart a timer so that a burst of deletions is
 * handled once, and the form drops that subscription when it closes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace CulvertBuilder
{
    public partial class GUI : Form
    {
        /// <summary>
        /// Validates and copies every input into the shared culvert, builds its entities, replaces
        /// any culvert with the same name, and then draws and saves it. Each
        /// CulvertHelpers.SetValueFromBox call returns false when its box fails, and the handler
        /// returns at once. The culvert keeps the values already copied, but nothing reaches the
        /// drawing until every box has passed.
        /// </summary>
        private void CreateCulvertClicked(object sender, EventArgs e)
        {
            // The limit is compared with the number of listed names before any input is read. With
            // licenseLimit 3 and three names listed, the handler stops here even when the entered
            // name is already in the list.
            if (CreatedCulvertsList.Items.Count >= licenseLimit)
            {
                // A limit of zero selects a separate message; any other limit is placed between
                // two text pieces, so a limit of 5 produces a message built around "5".
                string limitMessage = LocalizedStrings.cm(325715232) + licenseLimit + LocalizedStrings.cm(325715307), message = (licenseLimit != 0) ? limitMessage : LocalizedStrings.cm(325716103);
                MessageBox.Show(message, LocalizedStrings.cm(325715622), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdateCreateButtons();
                return;
            }

            // In automatic preparation all six picked references must be present before any box is
            // parsed. The first null one is named in the warning, and the culvert is left
            // unchanged.
            if (advancedPrepRadio.Checked)
            {
                // Each reference is boxed to object so that references of different types can
                // share one array and go through the same null test, each paired with the label
                // used in the warning.
                var requiredObjects = new[]
                {
            (Entity: (object)culvert.Entities.Alignment,
             Name: LocalizedStrings.cm(325716165)),
            (Entity: (object)culvert.Entities.RoadEdge1,
             Name: LocalizedStrings.cm(325716184)),
            (Entity: (object)culvert.Entities.RoadEdge2,
             Name: LocalizedStrings.cm(325716014)),
            (Entity: (object)culvert.Entities.Daylight1,
             Name: LocalizedStrings.cm(325715975)),
            (Entity: (object)culvert.Entities.Daylight2,
             Name: LocalizedStrings.cm(325716065)),
            (Entity: (object)culvert.Entities.CulvertCenterLine,
             Name: LocalizedStrings.cm(325716090))
                };

                foreach (var required in requiredObjects)
                {
                    if (required.Entity == null)
                    {
                        MessageBox.Show(
                            LocalizedStrings.cm(325716052) +
                            required.Name +
                            LocalizedStrings.cm(325716357),
                            LocalizedStrings.cm(325716457),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                }
            }

            // The type is set before the box values are read, so a failed box still leaves the
            // culvert marked as Box.
            if (boxRadio.Checked)
            {
                culvert.Type = Culvert.CulvertType.Box;

                if (!CulvertHelpers.SetStringValueFromBox(nameBox, culvert, LocalizedStrings.cm(325724032),
                        (c, v) => c.Name = v)) return;
                if (!CulvertHelpers.SetValueFromBox<int>(cellCountBox, culvert, LocalizedStrings.cm(325723945),
                        (c, v) => c.Geometry.Cells = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(spanBox, culvert, LocalizedStrings.cm(325724099),
                        (c, v) => c.Geometry.Width = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(riseBox, culvert, LocalizedStrings.cm(325724111),
                        (c, v) => c.Geometry.Rise = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(sideWallBox, culvert, LocalizedStrings.cm(325716476),
                        (c, v) => c.Thickness.Tw_ext = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(cellGapBox, culvert, LocalizedStrings.cm(325716442),
                        (c, v) => c.Thickness.Tw_int = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(topSlabBox, culvert, LocalizedStrings.cm(325716280),
                        (c, v) => c.Thickness.Ts_top = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(bottomSlabBox, culvert, LocalizedStrings.cm(325716243),
                        (c, v) => c.Thickness.Ts_bottom = v)) return;
            }
            else if (pipeRadio.Checked)
            {
                if (!CulvertHelpers.SetStringValueFromBox(nameBox, culvert, LocalizedStrings.cm(325724032),
                        (c, v) => c.Name = v)) return;
                // The count is read before the type is switched, so a count that fails to parse
                // returns with the culvert's previous type still in place.
                if (!CulvertHelpers.SetValueFromBox<int>(cellCountBox, culvert, LocalizedStrings.cm(325723945),
                        (c, v) => c.Geometry.Cells = v)) return;

                culvert.Type = Culvert.CulvertType.Pipe;

                if (!CulvertHelpers.SetValueFromBox<double>(diameterBox, culvert, LocalizedStrings.cm(325730133),
                        (c, v) => c.Geometry.Diameter = v / 1000.0)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(pipeWallBox, culvert, LocalizedStrings.cm(325716335),
                        (c, v) => c.Thickness.Ts_pipe = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(pipeGapBox, culvert, LocalizedStrings.cm(325716290),
                        (c, v) => c.Thickness.Gap_int = v)) return;
            }

            // Wingwall angles and the shared slab, head, key and wall thicknesses are read for
            // both culvert types, after the type-specific values.
            if (!CulvertHelpers.SetValueFromBox<double>(dsRightWallAngleBox, culvert, LocalizedStrings.cm(325716645),
                    (c, v) => c.Wall.DSRightWallAngle = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(dsLeftWallAngleBox, culvert, LocalizedStrings.cm(325716615),
                    (c, v) => c.Wall.DSLeftWallAngle = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(usRightWallAngleBox, culvert, LocalizedStrings.cm(325716710),
                    (c, v) => c.Wall.USRightWallAngle = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(usLeftWallAngleBox, culvert, LocalizedStrings.cm(325716678),
                    (c, v) => c.Wall.USLeftWallAngle = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(headwallThicknessBox, culvert, LocalizedStrings.cm(325716519),
                    (c, v) => c.Thickness.Ts_head = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(headwallHeightBox, culvert, LocalizedStrings.cm(325716481),
                    (c, v) => c.Thickness.H_head = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(keyDepthBox, culvert, LocalizedStrings.cm(325716502),
                    (c, v) => c.Thickness.KeyDepth = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(floorThicknessBox, culvert, LocalizedStrings.cm(325716582),
                    (c, v) => c.Thickness.Ts_floor = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(wingWallThicknessBox, culvert, LocalizedStrings.cm(325716604),
                    (c, v) => c.Thickness.Tw_wall = v)) return;
            if (!CulvertHelpers.SetValueFromBox<double>(outerGapBox, culvert, LocalizedStrings.cm(325716563),
                    (c, v) => c.Thickness.Gap_ext = v)) return;

            // Length, downstream and upstream inverts, the four wingwall lengths and skew are read
            // from the boxes only in manual preparation. In automatic mode the culvert keeps
            // whatever values it already holds for these fields.
            if (basicPrepRadio.Checked)
            {
                if (!CulvertHelpers.SetValueFromBox<double>(lengthBox, culvert, LocalizedStrings.cm(325716900),
                        (c, v) => c.Geometry.TotalLength = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(dsInvertBox, culvert, LocalizedStrings.cm(325723957),
                        (c, v) => c.Elevation.DSIL = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(usInvertBox, culvert, LocalizedStrings.cm(325723966),
                        (c, v) => c.Elevation.USIL = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(dsRightWallLengthBox, culvert, LocalizedStrings.cm(325716923),
                        (c, v) => c.Wall.DSRightWallLength = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(dsLeftWallLengthBox, culvert, LocalizedStrings.cm(325716892),
                        (c, v) => c.Wall.DSLeftWallLength = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(usRightWallLengthBox, culvert, LocalizedStrings.cm(325716990),
                        (c, v) => c.Wall.USRightWallLength = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(usLeftWallLengthBox, culvert, LocalizedStrings.cm(325716769),
                        (c, v) => c.Wall.USLeftWallLength = v)) return;
                if (!CulvertHelpers.SetValueFromBox<double>(skewBox, culvert, LocalizedStrings.cm(325724332),
                        (c, v) => c.Geometry.Skew = v)) return;
            }

            // A missing box or null text yields an empty comment rather than null.
            culvert.Comment = commentBox?.Text?.Trim() ?? string.Empty;
            culvert.Continous = continuousCheck.Checked;
            // The form's own document is made active before locking, because the screen update
            // after the transaction goes through the active document.
            Application.DocumentManager.MdiActiveDocument = activeDocument;

            try
            {
                // Everything below runs inside one lock and one transaction. An exception before
                // Commit disposes the transaction without committing it, so work done through tr
                // is abandoned and control jumps to the alert.
                using (DocumentLock docLock = activeDocument.LockDocument())
                using (Transaction tr = database.TransactionManager.StartTransaction())
                {
                    // The block table is only read to find model space, which is opened for write
                    // so the finished entities can be appended to it.
                    BlockTable bt = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace],
                        OpenMode.ForWrite);

                    // PrepMode is set from the radio buttons immediately before building, whatever
                    // value the radio handlers stored earlier.
                    if (advancedPrepRadio.Checked)
                    {
                        culvert.PrepMode = Culvert.PreparationMode.Automatic;
                        Culvert.CreateAutomaticFinalizedCulvert(culvert, tr, editor);
                    }
                    else
                    {
                        culvert.PrepMode = Culvert.PreparationMode.Manual;
                        Culvert.CreateManualFinalizedCulvert(culvert, tr, editor);
                    }

                    // If edit existing ones then delete and recreate.
                    if (CreatedCulvertsList.Items.Contains(culvert.Name))
                        LoadandSave.DeleteCulvertByName(culvert.Name, this);

                    // Builders that produce no final entities cause an exception here, which skips
                    // drawing, saving and Commit.
                    if (culvert.Components.FinalCulvert == null || !culvert.Components.FinalCulvert.Any())
                        throw new Exception(LocalizedStrings.cm(325716737));

                    // The entities are appended to model space before the leader and the layer
                    // assignment, which both act on the culvert after its geometry is in place.
                    CulvertHelpers.DrawMultiEntities(culvert.Components.FinalCulvert, tr, btr); // Finish the creation of culvert regardless of the existance of leader.
                    CulvertHelpers.AddCulvertLeader(culvert, activeDocument);
                    CulvertHelpers.AssignCulvertToLayer(culvert, LocalizedStrings.cm(325717152), database);
                    // Metadata is written through the same transaction, so it is committed
                    // together with the geometry.
                    LoadandSave.SaveAllCulvertMetadata(culvert, tr);

                    // The name is added only once, so recreating an existing culvert keeps a
                    // single entry in the list.
                    if (!CreatedCulvertsList.Items.Contains(culvert.Name))
                    {
                        CreatedCulvertsList.Items.Add(culvert.Name); // Add to listbox
                    }

                    // Commit comes before ResetCulvertInputs because the reset replaces the shared
                    // culvert object that the transaction's work referred to.
                    tr.Commit();

                    ResetCulvertInputs();
                }

                // The screen is refreshed after the lock and the transaction have both been
                // released.
                Application.DocumentManager.MdiActiveDocument.Editor.UpdateScreen();
                UpdateCreateButtons();
            }
            catch (Exception ex)
            {
                // Any failure is shown as an alert with the exception's message. The inputs are
                // not reset, so the user can correct them and try again.
                Application.ShowAlertDialog(LocalizedStrings.cm(325717126) + ex.Message);
            }
        }


        //リストボックス選択するとそれを読み込みGUIを更新
        private void CreatedListSelectionChanged(object sender, EventArgs e)
        {
            // isInitialized serves as a re-entry guard: code that changes the selection itself
            // sets it to true so that this handler ignores the event that change raises.
            if (isInitialized) return;
            // Outside edit mode a selection is cleared at once. The flag is set around
            // ClearSelected so the event raised by clearing does not enter this handler again.
            if (!lockCheck.Checked)
            {
                // ★編集できない状態では、リストの選択状態を自動でクリア
                isInitialized = true;
                CreatedCulvertsList.ClearSelected();
                isInitialized = false;
                return;
            }
            // A SelectedIndex of -1 means nothing is selected, so the form returns to the blank
            // new-culvert state.
            if (CreatedCulvertsList.SelectedIndex == -1)
            {
                // 新規作成初期画面にしたい場合はこちらを使用
                ResetCulvertInputs();
                nameBox.ReadOnly = false;
                RefreshStatusLabels();
                return;
            }
            var selectedName = CreatedCulvertsList.SelectedItem?.ToString();
            if (!string.IsNullOrEmpty(selectedName))
            {
                // Selecting by the user passes true, while the reselection after a list rebuild
                // passes false.
                LoadCulvertIntoGui(selectedName, true);
            }
            nameStatusLabel.Text = string.Empty;
            nameBox.ReadOnly = false;
            // Create stays disabled while a listed culvert is loaded; Change Parameters is enabled only
            // when hasPendingChanges is false.
            createButton.Enabled = false;

            changeParametersButton.Enabled = !hasPendingChanges;


        }

        //複数選択してメタデータ削除
        private void DeleteCheckedClicked(object sender, EventArgs e)
        {
            // Uses the same delete helper as DeleteMetadataClicked, but also resets the inputs and
            // the create buttons afterwards.
            LoadandSave.DeleteCheckedCulvertsMetaHandle(this);
            ResetCulvertInputs();
            UpdateCreateButtons();
            RefreshStatusLabels();
        }
        //指定したカルバート複数選択メタデータ削除
        private void DeleteMetadataClicked(object sender, EventArgs e)
        {
            LoadandSave.DeleteCheckedCulvertsMetaHandle(this);
            RefreshStatusLabels();
        }
        //チェックボックスの状態が変わったときに実行される
        private void PreventCheckWhileEditing(object sender, ItemCheckEventArgs e)
        {
            // 編集モードが有効な場合は、ユーザーのクリックを強制的に元に戻す
            if (lockCheck.Checked)
            {
                // ItemCheck fires before the check state changes, so writing CurrentValue back
                // into NewValue cancels the click while edit mode is on.
                e.NewValue = e.CurrentValue;
            }
        }
        //指定点に出力表を作図
        private void ExportOutputTableClicked(object sender, EventArgs e)
        {
            // The form is hidden so the user can pick a point in the drawing without the dialog
            // covering it.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // Hide the window.
            this.Hide();

            var ppr = new PromptPointOptions(LocalizedStrings.cm(325717189));

            var ptRes = ed.GetPoint(ppr);
            // A cancelled or otherwise unsuccessful pick writes a message, shows the form again,
            // and returns without creating a table.
            if (ptRes.Status != PromptStatus.OK)
            {
                ed.WriteMessage(LocalizedStrings.cm(325717208));
                this.Show();
                return;
            }

            var pt = ptRes.Value;
            ed.WriteMessage($"{LocalizedStrings.cm(325717019)}{pt}");

            // The table is anchored at the picked point; the form is shown again on this path too,
            // once the helper returns.
            CulvertHelpers.CreateOutputTable(pt, this);
            this.Show();
        }
        private void CheckAllClicked(object sender, EventArgs e)
        {
            // Checks every listed item by index so that the delete handlers can act on the whole
            // list.
            for (int i = 0; i < CreatedCulvertsList.Items.Count; i++)
            {
                CreatedCulvertsList.SetItemChecked(i, true);
            }
        }
        private void CloseClicked(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The database outlives the form, so the erase handler is detached here to stop it from
        /// referring to a closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (database != null)
            {
                database.ObjectErased -= OnObjectErasedRefresh;
            }
        }

        /// <summary>
        /// オブジェクト削除イベントハンドラ
        /// </summary>
        private void OnObjectErasedRefresh(object sender, ObjectErasedEventArgs e)
        {
            // Erase events can still arrive while the form is closing or before the timer exists,
            // so both cases are ignored.
            if (this.IsDisposed || refreshTimer == null)
            {
                return;
            }

            // タイマーをリセット（最後の変更から一定時間後に実行）
            refreshTimer.Stop();
            // Stopping and restarting resets the interval, so five erasures in quick succession
            // lead to one tick, counted from the last erasure.
            refreshTimer.Start();
        }
        /// <summary>
        /// GUIのリストボックスを最新の図面情報で再構築する
        /// </summary>
        private void RefreshCulvertList()
        {
            // Called off the UI thread, the method queues itself with BeginInvoke and returns
            // without waiting for the rebuild.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(RefreshCulvertList));
                return;
            }

            // 現在の選択アイテムを保持
            string currentSelection = CreatedCulvertsList.SelectedItem as string;

            // 一度UI更新を止めて全削除（チラつき防止）
            CreatedCulvertsList.BeginUpdate();
            // EndUpdate sits in finally so the list repaints even when loading throws partway
            // through.
            try
            {
                CreatedCulvertsList.Items.Clear();
                // 図面からカルバート情報を取得してリストに入れる
                LoadandSave.LoadAllCulvertsToList(this);
            }
            catch (Exception ex)
            {
                // editor may be null, in which case the failure is not reported; the list keeps
                // whatever items were loaded before the error.
                editor?.WriteMessage(LocalizedStrings.cm(325717056) + ex.Message);
            }
            finally
            {
                CreatedCulvertsList.EndUpdate();
            }

            // 以前選択していたものがまだ存在すれば再選択する
            if (!string.IsNullOrEmpty(currentSelection) && CreatedCulvertsList.Items.Contains(currentSelection))
            {
                isInitialized = true;
                CreatedCulvertsList.SelectedItem = currentSelection;
                isInitialized = false;
                LoadCulvertIntoGui(currentSelection, false);
            }
            else
            {
                // 消えたカルバートに関する操作中だったらフォームを初期化
                ResetIfListEmpty();
            }

            // リスト更新によって生成数が変わった可能性があるので番号も更新
            UpdateCreateButtons();
            RefreshStatusLabels();
        }

        /// <summary>
        /// カルバートを選択していない/対象が消えた場合に新規作成状態へ戻す
        /// </summary>
        private void ResetIfListEmpty()
        {
            // The inputs are cleared only when the list is empty. If the selected culvert
            // disappeared but others remain, the inputs keep their values.
            if (CreatedCulvertsList.Items.Count == 0)
            {
                ResetCulvertInputs();
            }

        }

        /// <summary>
        /// 新規作成状態へ戻す（フォーム初期化）
        /// </summary>
        private void ResetCulvertInputs()
        {
            // 変数初期化
            culvert = new Culvert();
            // current is an alias for the new object, so the defaults shown below are the ones
            // that the new culvert holds.
            Culvert current = culvert;

            // ラジオボタン初期化
            if (boxRadio != null) boxRadio.Checked = true;
            if (pipeRadio != null) pipeRadio.Checked = false;

            // 各テキストボックス・ラベル初期化
            nameBox?.Clear();
            cellCountBox?.Clear();
            spanBox?.Clear();
            riseBox?.Clear();
            diameterBox?.Clear();
            lengthBox?.Clear();
            dsInvertBox?.Clear();
            usInvertBox?.Clear();
            skewBox?.Clear();
            dsRightWallLengthBox?.Clear();
            dsLeftWallLengthBox?.Clear();
            usRightWallLengthBox?.Clear();
            usLeftWallLengthBox?.Clear();
            commentBox?.Clear();

            // Thickness defaults are copied into the new culvert and its boxes before the angle
            // and length boxes are filled.
            LoadThicknessIntoInputs();
            // 勾配情報の初期化（既定値をUIに反映）
            if (dsRightWallAngleBox != null) dsRightWallAngleBox.Text = FormatInvariant(current.Wall.DSRightWallAngle);
            if (dsLeftWallAngleBox != null) dsLeftWallAngleBox.Text = FormatInvariant(current.Wall.DSLeftWallAngle);
            if (usRightWallAngleBox != null) usRightWallAngleBox.Text = FormatInvariant(current.Wall.USRightWallAngle);
            if (usLeftWallAngleBox != null) usLeftWallAngleBox.Text = FormatInvariant(current.Wall.USLeftWallAngle);

            if (dsRightWallLengthBox != null) dsRightWallLengthBox.Text = FormatInvariant(current.Wall.DSRightWallLength);
            if (dsLeftWallLengthBox != null) dsLeftWallLengthBox.Text = FormatInvariant(current.Wall.DSLeftWallLength);
            if (usRightWallLengthBox != null) usRightWallLengthBox.Text = FormatInvariant(current.Wall.USRightWallLength);
            if (usLeftWallLengthBox != null) usLeftWallLengthBox.Text = FormatInvariant(current.Wall.USLeftWallLength);
            if (skewBox != null) skewBox.Text = FormatInvariant(current.Geometry.Skew);

            if (upstreamCheck != null) upstreamCheck.Checked = current.US_Connection;
            if (downstreamCheck != null) downstreamCheck.Checked = current.DS_Connection;
            if (autoModeRadio != null) autoModeRadio.Checked = false;

            // 詳細設定の有効/無効を更新
            UpdateAdvancedControls();

            // ステータス表示更新
            if (nameStatusLabel != null)
            {
                nameStatusLabel.Text = string.Empty;
                nameStatusLabel.ForeColor = System.Drawing.Color.Black;
            }

            // Clearing the picked references means automatic preparation requires them to be
            // picked again before the next create.
            current.Entities.Alignment = null;
            current.Entities.RoadEdge1 = null;
            current.Entities.RoadEdge2 = null;
            current.Entities.Daylight1 = null;
            current.Entities.Daylight2 = null;

            // リスト側の選択を外す（リスト自体があれば）
            CreatedCulvertsList?.ClearSelected();

            RefreshStatusLabels();
        }

        /// <summary>
        /// Returns the fallback for a null dictionary, a missing key, or a blank value; for
        /// example, a value of "  " yields the fallback.
        /// </summary>
        private static string GetStringOrDefault(Dictionary<string, string> dict, string key, string fallback)
        {
            if (dict != null &&
                dict.TryGetValue(key, out var v) &&
                !string.IsNullOrWhiteSpace(v))
                return v;

            return fallback;
        }

        /// <summary>
        /// Parser exceptions are swallowed, so "abc" passed to a double parser yields the fallback
        /// instead of throwing.
        /// </summary>
        private static T GetParsedOrDefault<T>(Dictionary<string, string> dict, string key, T fallback, Func<string, T> parser)
        {
            if (dict != null && dict.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
            {
                try { return parser(v); }
                catch { /* パース失敗時は fallback へ */ }
            }
            return fallback;
        }
        /// <summary>
        /// Reads a stored handle as hexadecimal text: "1A3" becomes 419 and is resolved in db. A
        /// blank string, the special sentinel string, or any exception yields ObjectId.Null.
        /// </summary>
        private static ObjectId ParseObjectId(string handleStr, Database db)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(handleStr) || handleStr == LocalizedStrings.cm(325724852))
                    return ObjectId.Null;

                Handle h = new Handle(Convert.ToInt64(handleStr, 16)); // ← 16 を渡す
                // GetObjectId is asked not to create an id; any exception from the lookup is
                // caught below and gives ObjectId.Null.
                return db.GetObjectId(false, h, 0);
            }
            catch
            {
                return ObjectId.Null;
            }

        }
        /// <summary>
        /// Opens with openErased set to true so an erased object does not throw. That object is
        /// then turned into null, as is any object that is not an Entity.
        /// </summary>
        private static Entity OpenEntityOrNull(ObjectId id, Transaction tr, string keyName)
        {
            try
            {
                if (id.IsNull || !id.IsValid) return null;
                var dbObj = tr.GetObject(id, OpenMode.ForRead, true);
                if (dbObj == null || dbObj.IsErased) return null;
                return dbObj as Entity;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Works the same way as OpenEntityOrNull, but returns null for any object that is not an
        /// Alignment.
        /// </summary>
        private static Alignment OpenAlignmentOrNull(ObjectId id, Transaction tr, string keyName)
        {
            try
            {
                if (id.IsNull || !id.IsValid) return null;
                var dbObj = tr.GetObject(id, OpenMode.ForRead, true);
                if (dbObj == null || dbObj.IsErased) return null;
                return dbObj as Alignment;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the defaults from defaultCulvert into the shared culvert and into the matching
        /// boxes. It relies on culvert already being replaced, so it must run after the culvert
        /// object is assigned.
        /// </summary>
        private void LoadThicknessIntoInputs()
        {
            var th = defaultCulvert.Thickness;
            culvert.Thickness.Tw_ext = th.Tw_ext;
            culvert.Thickness.Tw_int = th.Tw_int;
            culvert.Thickness.Ts_top = th.Ts_top;
            culvert.Thickness.Ts_bottom = th.Ts_bottom;
            culvert.Thickness.Ts_pipe = th.Ts_pipe;
            culvert.Thickness.Ts_floor = th.Ts_floor;
            culvert.Thickness.Ts_head = th.Ts_head;
            culvert.Thickness.H_head = th.H_head;
            culvert.Thickness.KeyDepth = th.KeyDepth;
            culvert.Thickness.Tw_wall = th.Tw_wall;
            culvert.Thickness.Gap_ext = th.Gap_ext;
            culvert.Thickness.Gap_int = th.Gap_int;

            if (sideWallBox != null) sideWallBox.Text = FormatInvariant(th.Tw_ext);
            if (cellGapBox != null) cellGapBox.Text = FormatInvariant(th.Tw_int);
            if (topSlabBox != null) topSlabBox.Text = FormatInvariant(th.Ts_top);
            if (bottomSlabBox != null) bottomSlabBox.Text = FormatInvariant(th.Ts_bottom);
            if (pipeWallBox != null) pipeWallBox.Text = FormatInvariant(th.Ts_pipe);
            if (floorThicknessBox != null) floorThicknessBox.Text = FormatInvariant(th.Ts_floor);
            if (headwallThicknessBox != null) headwallThicknessBox.Text = FormatInvariant(th.Ts_head);
            if (headwallHeightBox != null) headwallHeightBox.Text = FormatInvariant(th.H_head);
            if (keyDepthBox != null) keyDepthBox.Text = FormatInvariant(th.KeyDepth);
            if (wingWallThicknessBox != null) wingWallThicknessBox.Text = FormatInvariant(th.Tw_wall);
            if (outerGapBox != null) outerGapBox.Text = FormatInvariant(th.Gap_ext);
            if (pipeGapBox != null) pipeGapBox.Text = FormatInvariant(th.Gap_int);
        }

        /// <summary>
        /// The thickness, box and pipe groups are enabled only when autoModeRadio is checked, and
        /// the box or pipe group also needs its own type to be selected. The non-short-circuit
        /// &amp; gives the same result as &amp;&amp; for these bool values.
        /// </summary>
        private void UpdateAdvancedControls()
        {
            // CulvertTypeに関する判定
            bool isBoxSelected = boxRadio?.Checked == true;
            bool isPipeSelected = pipeRadio?.Checked == true;

            // 詳細モードが選択されているかを判定
            bool isAdvancedSelected = autoModeRadio?.Checked == true;

            //共通項目の有効/無効
            if (thicknessGroup != null)
                thicknessGroup.Enabled = isAdvancedSelected;

            // Boxサブ項目の有効/無効
            if (boxGroup != null)
                boxGroup.Enabled = isAdvancedSelected & isBoxSelected;

            // Pipeサブ項目の有効/無効
            if (pipeGroup != null)
                pipeGroup.Enabled = isAdvancedSelected & isPipeSelected;

            // Box以外では無効化してチェックを外す
            if (chamfersCheck != null)
            {
                // Chamfers apply only to box culverts, so for any other type the check box is both
                // disabled and unchecked.
                chamfersCheck.Enabled = isBoxSelected;
                if (!isBoxSelected)
                    chamfersCheck.Checked = false;
            }
        }

        /// <summary>
        /// Escape clears the list selection, and SuppressKeyPress stops the key from reaching the
        /// control. This handler also switches daylightModeRadio on.
        /// </summary>
        private void HandleEscapeCheck(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                ClearListSelection();
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (daylightModeRadio != null)
                    daylightModeRadio.Checked = true;
            }
        }

        /// <summary>
        /// Handles Escape the same way as HandleEscapeCheck but leaves the radio buttons untouched.
        /// </summary>
        private void ClearListSelectionOnEscape(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                ClearListSelection();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void ClearListSelection()
        {
            if (CreatedCulvertsList == null) return;
            CreatedCulvertsList.ClearSelected();
        }

        private void SyncEditModeOnToggle(object sender, EventArgs e)
        {
            SetEditMode(lockCheck.Checked);
        }

        /// <summary>
        /// Entering edit mode allows a single selection with no check-on-click and disables
        /// delete-checked, the table and check-all. Leaving it resets the inputs first and then
        /// returns the list to checking only. Either way, hasPendingChanges is cleared.
        /// </summary>
        private void SetEditMode(bool isEditMode)
        {
            hasPendingChanges = false;
            createButton.Enabled = !isEditMode;
            changeParametersButton.Enabled = isEditMode;
            nameBox.ReadOnly = false;
            CreatedCulvertsList.Enabled = true;

            if (isEditMode)
            {
                CreatedCulvertsList.SelectionMode = SelectionMode.One;
                CreatedCulvertsList.CheckOnClick = false;
                deleteCheckedButton.Enabled = false;
                tableButton.Enabled = false;
                checkAllButton.Enabled = false;
                skewBox.Enabled = true;
            }
            else
            {
                ResetCulvertInputs();
                CreatedCulvertsList.SelectionMode = SelectionMode.None;
                CreatedCulvertsList.CheckOnClick = true;
                CreatedCulvertsList.ClearSelected();
                deleteCheckedButton.Enabled = true;
                tableButton.Enabled = true;
                checkAllButton.Enabled = true;
            }

            RefreshStatusLabels();
        }

        /// <summary>
        /// The prep controls are synced once before the handlers are attached. Because the handlers
        /// are not yet attached, this initial sync does not set PrepMode or refresh the status
        /// labels.
        /// </summary>
        private void WireRadioHandlers()
        {
            UpdatePrepControls();
            advancedPrepRadio.CheckedChanged += AutomaticPrepChecked;
            basicPrepRadio.CheckedChanged += ManualPrepChecked;
        }

        /// <summary>
        /// Toggles the same controls as the two radio handlers but leaves culvert.PrepMode
        /// unchanged. When neither radio is checked, nothing changes.
        /// </summary>
        private void UpdatePrepControls()
        {
            if (advancedPrepRadio.Checked)
            {
                parametersGroup.Enabled = false;
                wallLengthLabel.Enabled = false;
                dsRightWallLengthBox.Enabled = false;
                dsLeftWallLengthBox.Enabled = false;
                usRightWallLengthBox.Enabled = false;
                usLeftWallLengthBox.Enabled = false;
                entitiesGroup.Enabled = true;
                return;
            }

            if (basicPrepRadio.Checked)
            {
                parametersGroup.Enabled = true;
                wallLengthLabel.Enabled = true;
                dsRightWallLengthBox.Enabled = true;
                dsLeftWallLengthBox.Enabled = true;
                usRightWallLengthBox.Enabled = true;
                usLeftWallLengthBox.Enabled = true;
                entitiesGroup.Enabled = false;
                skewBox.Enabled = true;
            }
        }

        /// <summary>
        /// CheckedChanged fires for both the radio being cleared and the one being set, so only the
        /// sender that is now checked does anything.
        /// </summary>
        private void AutomaticPrepChecked(object sender, EventArgs e)
        {
            if (((RadioButton)sender).Checked)
            {
                culvert.PrepMode = Culvert.PreparationMode.Automatic;
                parametersGroup.Enabled = false;
                wallLengthLabel.Enabled = false;
                dsRightWallLengthBox.Enabled = false;
                dsLeftWallLengthBox.Enabled = false;
                usRightWallLengthBox.Enabled = false;
                usLeftWallLengthBox.Enabled = false;
                entitiesGroup.Enabled = true;
                RefreshStatusLabels();
            }
        }

        private void ManualPrepChecked(object sender, EventArgs e)
        {
            if (((RadioButton)sender).Checked)
            {
                culvert.PrepMode = Culvert.PreparationMode.Manual;
                parametersGroup.Enabled = true;
                wallLengthLabel.Enabled = true;
                dsRightWallLengthBox.Enabled = true;
                dsLeftWallLengthBox.Enabled = true;
                usRightWallLengthBox.Enabled = true;
                usLeftWallLengthBox.Enabled = true;
                entitiesGroup.Enabled = false;
                RefreshStatusLabels();

                // Switching to manual while a listed culvert is selected in edit mode clears the
                // pending-changes flag and enables Change Parameters again.
                if (hasPendingChanges && lockCheck.Checked && CreatedCulvertsList.SelectedIndex >= 0)
                {
                    hasPendingChanges = false;
                    changeParametersButton.Enabled = true;
                }
            }
        }

        private void NoOpHandler(object sender, EventArgs e) { }

        // フォーム内の全テキストボックスを取得するヘルパー関数

        private IEnumerable<TextBox> EnumerateTextBoxes(Control parent)
        {
            // Walks the controls depth first and lazily. Each text box is yielded before any of
            // its own children, and nested containers are found through HasChildren.
            foreach (Control child in parent.Controls)
            {
                // テキストボックスクラスである場合
                if (child is TextBox textBox)
                {
                    yield return textBox;
                }

                // 子コントロールを持つ場合は再帰的に探索
                if (child.HasChildren)
                {
                    foreach (var descendantTextBox in EnumerateTextBoxes(child))
                    {
                        yield return descendantTextBox;
                    }
                }
            }
        }
    }
}
