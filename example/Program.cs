/*
 * The host's part, for trying the plug-in: opens a drawing, loads CulvertBuilder.dll, starts its
 * extension applications and runs a WinForms message loop that takes commands from standard input:
 * a [CommandMethod] name, the name of a plug-in class that implements ICommand (what its ribbon
 * button runs), or one of the host commands below. Prompts take the next input line.
 *   LINE x,y[,z] x,y[,z]        ALIGNMENT x,y x,y ...   (print the new handle)
 *   ERASE handle   LIST   NEW   CLOSE   QUIT
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using WinFormsApp = System.Windows.Forms.Application;

internal static class Program
{
    private static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    private static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Type> handlers = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<IExtensionApplication> applications = new List<IExtensionApplication>();
    private static bool busy;

    [STAThread]
    private static void Main()
    {
        WinFormsApp.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        WinFormsApp.ThreadException += (s, e) => Console.WriteLine("\nError: " + e.Exception.Message);
        Editor.Input = prompt => lines.TryTake(out string line, Timeout.Infinite) ? line : null;

        Application.DocumentManager.Add("acad.dwt");
        LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CulvertBuilder.dll"));

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) => Dispatch();
        timer.Start();
        Console.Write("\nCommand: ");
        WinFormsApp.Run();
    }

    private static void LoadPlugIn(string path)
    {
        Assembly plugIn = Assembly.LoadFrom(path);
        Type[] types;
        try { types = plugIn.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
        foreach (Type type in types)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                    commands[attribute.GlobalName] = method;
            if (typeof(System.Windows.Input.ICommand).IsAssignableFrom(type) && !type.IsAbstract)
                handlers[type.Name] = type;
        }
        foreach (Type type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var application = (IExtensionApplication)Activator.CreateInstance(type);
            application.Initialize();
            applications.Add(application);
        }
    }

    private static void Dispatch()
    {
        if (busy) return;
        if (lines.IsCompleted) { Quit(); return; }
        if (!lines.TryTake(out string line)) return;
        busy = true;
        try
        {
            Run(line.Trim());
        }
        catch (System.Exception ex)
        {
            Console.WriteLine("\nError: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException.Message : ex.Message));
        }
        finally
        {
            busy = false;
        }
        Console.Write("\nCommand: ");
    }

    private static void Run(string line)
    {
        if (line.Length == 0) return;
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string name = words[0];
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (commands.TryGetValue(name, out MethodInfo method))
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
        else if (handlers.TryGetValue(name, out Type handler))
            ((System.Windows.Input.ICommand)Activator.CreateInstance(handler)).Execute(null);
        else if (name.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
            Quit();
        else if (name.Equals("NEW", StringComparison.OrdinalIgnoreCase))
            Console.Write("\nOpened " + Application.DocumentManager.Add("acad.dwt").Name);
        else if (doc == null)
            Console.Write("\nNo drawing is open.");
        else if (name.Equals("CLOSE", StringComparison.OrdinalIgnoreCase))
            doc.CloseAndDiscard();
        else if (name.Equals("LINE", StringComparison.OrdinalIgnoreCase) || name.Equals("ALIGNMENT", StringComparison.OrdinalIgnoreCase))
            Draw(doc, name, words.Skip(1).ToArray());
        else if (name.Equals("ERASE", StringComparison.OrdinalIgnoreCase) && words.Length == 2)
            Edit(doc, tr => ((Entity)tr.GetObject(doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(words[1], 16)), 0), OpenMode.ForWrite)).Erase(true));
        else if (name.Equals("LIST", StringComparison.OrdinalIgnoreCase))
            List(doc);
        else
            Console.Write("\nUnknown command \"" + name + "\".");
    }

    private static void Draw(Document doc, string kind, string[] arguments)
    {
        var points = new List<Point3d>();
        foreach (string argument in arguments)
        {
            if (!Editor.TryParsePoint(argument, out Point3d point)) { Console.Write("\nNot a point: " + argument); return; }
            points.Add(point);
        }
        bool line = kind.Equals("LINE", StringComparison.OrdinalIgnoreCase);
        if (line ? points.Count != 2 : points.Count < 2) { Console.Write(line ? "\nLINE takes two points." : "\nALIGNMENT takes two or more points."); return; }
        Entity entity = line ? new Line(points[0], points[1]) : (Entity)new Alignment(points.Select(p => new Point2d(p.X, p.Y)));
        Edit(doc, tr => ModelSpace(doc, tr).AppendEntity(entity));
        Console.Write("\n" + entity.Handle);
    }

    private static void List(Document doc)
    {
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in ModelSpace(doc, tr))
            {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                string extents;
                try { extents = entity.GeometricExtents.MinPoint + " - " + entity.GeometricExtents.MaxPoint; }
                catch (System.Exception) { extents = "(empty)"; }
                string text = entity is MLeader leader ? leader.MText?.Text
                    : entity is Table table ? string.Join(" / ", Enumerable.Range(0, table.NumRows).Select(r =>
                        string.Join(" | ", Enumerable.Range(0, table.NumColumns).Select(c => table.Cells[r, c].TextString))))
                    : null;
                Console.Write("\n" + id.Handle + "  " + entity.GetType().Name + "  layer " + entity.Layer + "  " + extents
                    + (text == null ? string.Empty : "  text: " + text.Replace("\n", " | ")));
            }
            tr.Commit();
        }
    }

    private static BlockTableRecord ModelSpace(Document doc, Transaction tr)
    {
        var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
    }

    private static void Edit(Document doc, Action<Transaction> change)
    {
        using (doc.LockDocument())
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            change(tr);
            tr.Commit();
        }
    }

    private static void Quit()
    {
        foreach (IExtensionApplication application in applications) application.Terminate();
        Console.WriteLine();
        Environment.Exit(0);
    }
}
