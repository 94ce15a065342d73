/*
 * Finds model-space entities in the active drawing whose extension dictionary holds an Xrecord
 * under the suffixed key, and yields each one's id, handle and decoded settings. The caller's
 * transaction must belong to the active document's database and must stay open while results are
 * pulled, because objects are opened lazily. The culvert window saves, lists and deletes culverts
 * through the same records: one per culvert, on the first entity it drew.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using AutoCADApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Windows.Controls;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Autodesk.AutoCAD.DatabaseServices.Filters;
namespace CulvertBuilder
{
    public class LoadandSave
    {
        internal static IEnumerable<(ObjectId Id, string Handle, Dictionary<string,string> Data)>
               GetEntitiesWithXRecord(string dictionaryKey, Transaction Tr)
        {
            // Because this method is an iterator, this check runs on the first pull of results,
            // not when the method is called.
            if (string.IsNullOrWhiteSpace(dictionaryKey))
                throw new ArgumentException("Dictionary key cannot be null or empty.", nameof(dictionaryKey));
            // For example, a key of "Culvert" looks up the entry "Culvert_Metadata".
            string fullKey = dictionaryKey + "_Metadata";

            Database currentDatabase = AutoCADApp.DocumentManager.MdiActiveDocument.Database;
            BlockTable bt = (BlockTable)Tr.GetObject(currentDatabase.BlockTableId, OpenMode.ForRead);

            // Open the Model Space block table record
            BlockTableRecord modelSpace = (BlockTableRecord)Tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            // Iterate through all objects in Model Space
            foreach (ObjectId id in modelSpace)
            {
                // Objects that are not entities come back as null here and are skipped.
                Entity ent = Tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent != null)
                {
                    // Get the extension dictionary of the entity
                    ObjectId extensionDictionaryId = ent.ExtensionDictionary;
                    // Entities that were never given an extension dictionary have an invalid id
                    // and are skipped.
                    if (extensionDictionaryId.IsValid)
                    {
                        DBDictionary extensionDict = Tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;

                        // Check if the specific key exists in the extension dictionary
                        if (extensionDict != null && extensionDict.Contains(fullKey))
                        {
                            Xrecord xrecord = Tr.GetObject(extensionDict.GetAt(fullKey), OpenMode.ForRead) as Xrecord;
                            // A matching entry that is not an Xrecord, or that has no data, is
                            // skipped without error.
                            if(xrecord?.Data==null)
                            {continue;}
                            Dictionary<string, string> parameters=Style_Manager.ParseMetadata(xrecord.Data);

                            // The handle string stays the same across drawing sessions, unlike the
                            // ObjectId.
                            yield return (ent.ObjectId,ent.Handle.ToString(),parameters);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the culvert's metadata, with its leader's, as Key=Value lines into the
        /// "name_Metadata" Xrecord in the extension dictionary of its first drawn entity, the
        /// record that the style manager and the readers above look for.
        /// </summary>
        public static void SaveAllCulvertMetadata(Culvert culvert, Transaction tr)
        {
            Entity carrier = culvert.Components.FinalCulvert.First();
            Dictionary<string, string> leader = CulvertHelpers.TakeLeaderMetadata(culvert);
            foreach (var record in Culvert.BuildCulvertMetadata(culvert))
            {
                TypedValue[] lines = record.Value.Concat(leader)
                    .Select(pair => new TypedValue((int)DxfCode.ExtendedDataAsciiString, pair.Key + "=" + pair.Value))
                    .ToArray();
                if (carrier.ExtensionDictionary == ObjectId.Null)
                {
                    carrier.UpgradeOpen();
                    carrier.CreateExtensionDictionary();
                }
                DBDictionary extensionDict = (DBDictionary)tr.GetObject(carrier.ExtensionDictionary, OpenMode.ForWrite);
                Xrecord xrecord = new Xrecord { Data = new ResultBuffer(lines) };
                extensionDict.SetAt(record.Key, xrecord);
                tr.AddNewlyCreatedDBObject(xrecord, true);
            }
        }

        /// <summary>Adds the name of each culvert saved in the active drawing to the window's list, once.</summary>
        public static void LoadAllCulvertsToList(GUI gui)
        {
            Database currentDatabase = AutoCADApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = currentDatabase.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(currentDatabase.BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (string name in Style_Manager.FindCulvertCarriers(modelSpace, tr).Keys)
                {
                    if (!gui.CreatedCulvertsList.Items.Contains(name))
                        gui.CreatedCulvertsList.Items.Add(name);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Erases what the named culvert drew (its solids and arrows, leader and labels); the
        /// picked lines stay. Its metadata goes with the entity that carries it.
        /// </summary>
        public static void DeleteCulvertByName(string name, GUI gui)
        {
            Database currentDatabase = AutoCADApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = currentDatabase.TransactionManager.StartTransaction())
            {
                foreach (var carrier in GetEntitiesWithXRecord(name, tr).ToList())
                {
                    var handles = new[] { "FinalCulvert", "LeaderHandle", "LabelEntityHandles", "SettingOutLine" }
                        .SelectMany(key => carrier.Data.TryGetValue(key, out string value) ? value.Split(';', ',') : new string[0]);
                    foreach (string handle in handles)
                    {
                        ObjectId id = Style_Manager.ResolveHandle(currentDatabase, tr, handle.Trim());
                        if (!id.IsNull && !id.IsErased)
                            (tr.GetObject(id, OpenMode.ForWrite) as Entity)?.Erase(true);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>Deletes every checked culvert and takes it off the list.</summary>
        public static void DeleteCheckedCulvertsMetaHandle(GUI gui)
        {
            var document = AutoCADApp.DocumentManager.MdiActiveDocument;
            List<string> names = gui.CreatedCulvertsList.CheckedItems.Cast<object>().Select(item => item.ToString()).ToList();
            using (document.LockDocument())
            {
                foreach (string name in names)
                {
                    DeleteCulvertByName(name, gui);
                    gui.CreatedCulvertsList.Items.Remove(name);
                }
            }
            gui.SetUiAfterDelete();
        }
    }
}
