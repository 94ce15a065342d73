/*
 * Stand-in for the host's API: Autodesk.AutoCAD.EditorInput. Messages go to Editor.Output (the
 * console unless a host sets another writer). Prompts ask Editor.Input for the next line: a handle
 * in hexadecimal picks an entity, "x,y[,z]" gives a point, and an empty line (or no more input)
 * cancels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Has only four of AutoCAD's prompt statuses; AutoCAD's enum also has others, such as Keyword.
    /// </summary>
    public enum PromptStatus { OK, Cancel, Error, None }

    public class PromptPointOptions
    {
        public PromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public class PromptEntityOptions
    {
        private readonly List<(Type Type, bool Exact)> allowed = new List<(Type, bool)>();
        private string rejectMessage = "\n*Invalid selection*";

        public PromptEntityOptions(string message) { Message = message; }
        public string Message { get; set; }

        public void SetRejectMessage(string message) => rejectMessage = message;

        /// <summary>
        /// Adds the class without any check here, whereas AutoCAD throws unless SetRejectMessage
        /// was called first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));

        internal string RejectMessage => rejectMessage;

        internal bool Allows(DBObject obj) =>
            allowed.Count == 0 || allowed.Any(a => a.Exact ? obj.GetType() == a.Type : a.Type.IsInstanceOfType(obj));
    }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public class PromptEntityResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) { Status = status; ObjectId = id; }
        public PromptStatus Status { get; }
        public ObjectId ObjectId { get; }
    }

    public class Editor
    {
        private readonly Document document;

        internal Editor(Document document) { this.document = document; }

        /// <summary>Where command-line text goes.</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>Answers a prompt with the next input line; null means no more input.</summary>
        public static Func<string, string> Input { get; set; } = prompt => Console.ReadLine();

        public void WriteMessage(string message, params object[] parameter)
        {
            Output.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
            Output.Flush();
        }

        /// <summary>
        /// Does nothing in this stub; in AutoCAD it redraws the drawing area.
        /// </summary>
        public void UpdateScreen() { }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (string.IsNullOrWhiteSpace(line)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (TryParsePoint(line, out Point3d point)) return new PromptPointResult(PromptStatus.OK, point);
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (string.IsNullOrWhiteSpace(line)) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                ObjectId id = ObjectId.Null;
                try { id = document.Database.GetObjectId(false, new Handle(Convert.ToInt64(line.Trim(), 16)), 0); }
                catch (Exception) { }
                DBObject obj = id.IsNull ? null : id.GetObject();
                if (!(obj is Entity) || obj.IsErased)
                    WriteMessage("\n*Invalid selection*");
                else if (!options.Allows(obj))
                    WriteMessage(options.RejectMessage);
                else
                    return new PromptEntityResult(PromptStatus.OK, id);
            }
        }

        private string Ask(string message)
        {
            WriteMessage(message ?? string.Empty);
            return Input(message);
        }

        /// <summary>Reads "x,y" or "x,y,z" in invariant culture.</summary>
        public static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            string[] parts = text.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }
}
