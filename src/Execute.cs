/*
 * AutoCAD command handlers. CulvertBuilder requires a valid licence, then opens one modeless
 * culvert window. That window is tracked in the static GuiWindow, so running the command again
 * brings it forward instead of creating another. The ribbon's plug-in buttons stay disabled while
 * it is open. RemoveCulvertRibbon takes the CULVERT_TAB tab off the ribbon and reports the
 * outcome, and CloseGuiWindow closes the tracked window from elsewhere and restores the buttons.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System.Linq;
using System.Windows.Media.Animation;


#pragma warning disable 

namespace CulvertBuilder
{
    public class Execute
    {
        /// <summary>
        /// Null or disposed means no culvert window is open; CulvertCreation sets it, and the
        /// window's FormClosed handler and CloseGuiWindow clear it.
        /// </summary>
        internal static GUI GuiWindow = null;

        [CommandMethod("ReadCulvertXData")]
        public static void Cmd_ReadCulvertXData()
        {
            DocumentEvents.ExecuteWithCulvertCheck((doc, ed) =>
            {
            });
        }

        /// <summary>
        /// The Session flag runs the command in application context, where there may be no active
        /// document; hence the alert-dialog fallback below.
        /// </summary>
        [CommandMethod("RemoveCulvertRibbon", CommandFlags.Session)]
        public static void RemoveCulvertRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return;

            // FirstOrDefault yields null when no tab has this id, which selects the not-found
            // message.
            var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == "CULVERT_TAB");
            if (tab != null)
            {
                ribbon.Tabs.Remove(tab);
                var doc = Application.DocumentManager.MdiActiveDocument;

                if (doc?.Editor != null)
                {
                    doc.Editor.WriteMessage(Text.csRemRibMsg);
                }
                else
                {
                    try { Application.ShowAlertDialog(Text.csRemRibMsg); } catch { }
                }
            }
            else
            {
                var doc = Application.DocumentManager.MdiActiveDocument;

                if (doc?.Editor != null)
                {
                    doc.Editor.WriteMessage(Text.csRemRibnfMsg);
                }
                else
                {
                    try { Application.ShowAlertDialog(Text.csRemRibnfMsg); } catch { }
                }
            }
        }

        [CommandMethod("CulvertBuilder")]
        public void CulvertCreation()
        {
            if (!LicenseManager.IsLicenseValid())
            {
                // Reopens the licence form until a key validates; a blank or whitespace key ends
                // the command without opening the window.
                while (true)
                {
                    using (var frm = new LicenseGUI())
                    {
                        frm.ShowDialog();
                        if (string.IsNullOrWhiteSpace(frm.ActivatedKey))
                        {
                            System.Windows.Forms.MessageBox.Show(
                                Text.csLiceReq,
                                Text.csLic,
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Warning);
                            return;
                        }

                        // A key was entered but validation still fails, so the user is told and
                        // the form is shown again.
                        if (!LicenseManager.IsLicenseValid())
                        {
                            System.Windows.Forms.MessageBox.Show(
                                Text.csLiceAgain,
                                Text.csNoLic,
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Error);
                            continue; // reabre o form
                        }

                        break; // licença válida, sai do loop
                    }
                }
            }
            // Reached only once a valid licence is confirmed, either at entry or through the loop.
            RibbonManager.UpdateLicenseGatedControls();

            // Recupera o documento e banco de dados ativo
            Document doc = Application.DocumentManager.MdiActiveDocument;

            if (doc == null) // doc == DisposableWrapper.Null
            {
                Application.ShowAlertDialog(Text.csCmdMsg);
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            // A live window is reused: it is restored if minimised and activated, with no new
            // instance and no reload of saved culverts.
            if (CulvertBuilder.Execute.GuiWindow != null && !CulvertBuilder.Execute.GuiWindow.IsDisposed)
            {
                if (CulvertBuilder.Execute.GuiWindow.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                    CulvertBuilder.Execute.GuiWindow.WindowState = System.Windows.Forms.FormWindowState.Normal;
                CulvertBuilder.Execute.GuiWindow.BringToFront();
                CulvertBuilder.Execute.GuiWindow.Activate();
                return;
            }
            try
            {
                // 3. Abre uma transação para manipular objetos do banco de dados☆（＾～＾）
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Obtém as tabelas
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    _ = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    // Passa o culvert para a interface gráfica
                    // ATENÇÃO☆（＾～＾）: Dependendo do Container em que este form é adicionado, pode ser necessário fechá-lo explicitamente
                    GUI instance = new GUI(new Culvert(), doc, ed, db);
                    // Recorded before showing, so a second run of the command finds this window.
                    CulvertBuilder.Execute.GuiWindow = instance;

                    RibbonManager.SetPluginButtonsEnabled(false);

                    // The window is modeless and the command returns at once, so this handler is
                    // what clears the reference and re-enables the buttons when the user closes
                    // it.
                    instance.FormClosed += (sender, args) =>
                    {
                        CulvertBuilder.Execute.GuiWindow = null;
                        RibbonManager.SetPluginButtonsEnabled(true);
                    };

                    // Saved culverts are loaded into the window before it appears.
                    LoadandSave.LoadAllCulvertsToList(instance);

                    Application.ShowModelessDialog(instance);
                }
            }
            catch (System.Exception e)
            {
                // Failures go both to the command line and to a message shown through
                // CulvertHelpers, each with the stack trace.
                ed.WriteMessage(Text.csCmdErr + e.Message + Text.csWord183 + e.StackTrace);
                // A window recorded above is closed and the buttons come back, so the next run
                // opens a new window instead of activating this one.
                CloseGuiWindow();
                CulvertHelpers.Show(Text.csWord177 + e.Message + Text.csWord3081 + e.StackTrace);
            }
        }


        /// <summary>
        /// Close raises FormClosed, which already clears the reference and re-enables the buttons;
        /// the reset afterwards covers a window that was already disposed or whose Close threw.
        /// </summary>
        internal static void CloseGuiWindow()
        {
            if (CulvertBuilder.Execute.GuiWindow != null && !CulvertBuilder.Execute.GuiWindow.IsDisposed)
            {
                try { CulvertBuilder.Execute.GuiWindow.Close(); } catch { }
            }
            CulvertBuilder.Execute.GuiWindow = null;

            RibbonManager.SetPluginButtonsEnabled(true);
        }
    }

}
