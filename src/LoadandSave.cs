/*
 * Finds model-space entities in the active drawing whose extension dictionary holds an Xrecord
 * under the suffixed key, and yields each one's id, handle and decoded settings. The caller's
 * transaction must belong to the active document's database and must stay open while results are
 * pulled, because objects are opened lazily.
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
        private static IEnumerable<(ObjectId Id, string Handle, Dictionary<string,string> Data)>
               GetEntitiesWithXRecord(string dictionaryKey, Transaction Tr)
        {
            // Because this method is an iterator, this check runs on the first pull of results,
            // not when the method is called.
            if (string.IsNullOrWhiteSpace(dictionaryKey))
                throw new ArgumentException("Dictionary key cannot be null or empty.", nameof(dictionaryKey));
            // For example, a key of "Culvert" looks up the entry "Culvert_BOX".
            string fullKey = dictionaryKey + "_BOX";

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
                            Dictionary<string, string> parameters=ReadDictionaryFromResultBuffer(xrecord.Data);

                            // The handle string stays the same across drawing sessions, unlike the
                            // ObjectId.
                            yield return (ent.ObjectId,ent.Handle.ToString(),parameters);
                        }
                    }
                }
            }
        }
    }
}
