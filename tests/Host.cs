/*
 * The host's part for the tests: the plug-in started once as the host starts it (which seeds the
 * trial), a fresh drawing per test, one UI thread for every form, prompt answers given in advance,
 * and message boxes answered from the test side (their texts are kept in Messages).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using CulvertBuilder;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

// One host, one UI thread: the tests run one after the other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CulvertBuilder.Tests
{
    internal static class Host
    {
        private static readonly Control invoker;
        private static readonly Queue<string> answers = new Queue<string>();
        private static readonly List<(Type Type, Action<Form> Handle)> dialogs = new List<(Type, Action<Form>)>();

        public static readonly StringWriter Output = new StringWriter();
        public static readonly List<string> Messages = new List<string>();

        static Host()
        {
            var ready = new ManualResetEventSlim();
            Control created = null;
            var thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                var closer = new System.Windows.Forms.Timer { Interval = 100 };
                closer.Tick += (s, e) => AnswerMessageBoxes();
                closer.Start();
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            invoker = created;
            Editor.Output = Output;
            Editor.Input = prompt => answers.Count > 0 ? answers.Dequeue() : null;
            Run(() =>
            {
                Application.DocumentManager.Add("acad.dwt");
                new RibbonManager.RibbonInitializer().Initialize();
            });
        }

        /// <summary>Runs the action on the UI thread and rethrows what it throws.</summary>
        public static void Run(Action action)
        {
            ExceptionDispatchInfo error = null;
            invoker.Invoke(new Action(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            }));
            error?.Throw();
        }

        /// <summary>
        /// A new drawing in place of the last one (whose closing closes the culvert window); the
        /// prompt answers, output and messages are cleared.
        /// </summary>
        public static Document NewDrawing()
        {
            Application.DocumentManager.MdiActiveDocument?.CloseAndDiscard();
            answers.Clear();
            dialogs.Clear();
            Messages.Clear();
            Output.GetStringBuilder().Clear();
            return Application.DocumentManager.Add("acad.dwt");
        }

        public static void Answer(params string[] lines)
        {
            foreach (string line in lines) answers.Enqueue(line);
        }

        /// <summary>The next time a T opens, handle runs on it (once).</summary>
        public static void OnDialog<T>(Action<T> handle) where T : Form =>
            dialogs.Add((typeof(T), form => handle((T)form)));

        /// <summary>Keeps the message loop running for a while, so that timers tick.</summary>
        public static void Pump(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Mono's message box keeps its text in a private field.</summary>
        private static void AnswerMessageBoxes()
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                int handler = dialogs.FindIndex(d => d.Type.IsInstanceOfType(form));
                if (handler >= 0 && form.Visible)
                {
                    Action<Form> handle = dialogs[handler].Handle;
                    dialogs.RemoveAt(handler);
                    // Run after this tick, so that boxes the handler opens are answered too.
                    form.BeginInvoke(new Action(() => handle(form)));
                    continue;
                }
                if (!form.GetType().FullName.Contains("MessageBox")) continue;
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Messages.Add(text?.GetValue(form) as string ?? form.Text);
                form.Close();
            }
        }

        public static string Add(Document doc, Entity entity)
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ModelSpace(doc, tr).AppendEntity(entity);
                tr.Commit();
            }
            return entity.Handle.ToString();
        }

        /// <summary>Opens the culvert window as the CulvertBuilder command does.</summary>
        public static GUI CulvertWindow()
        {
            new Execute().CulvertCreation();
            return Open<GUI>();
        }

        /// <summary>Makes a manual box culvert in the window on a new centre line along Y at x.</summary>
        public static void BoxCulvert(GUI gui, Document doc, string name, double x, string cells = "2")
        {
            Answer(Line(doc, x, 0, 0, x, 40, 0));
            Click(gui, "pickCenterLineButton");
            Type(gui, "nameBox", name);
            Type(gui, "cellCountBox", cells);
            Type(gui, "spanBox", "3");
            Type(gui, "riseBox", "1.5");
            Type(gui, "lengthBox", "20");
            Type(gui, "dsInvertBox", "99");
            Type(gui, "usInvertBox", "100");
            Click(gui, "createButton");
        }

        public static string Line(Document doc, double x1, double y1, double z1, double x2, double y2, double z2) =>
            Add(doc, new Line(new Point3d(x1, y1, z1), new Point3d(x2, y2, z2)));

        public static string Alignment(Document doc, params double[] xy) =>
            Add(doc, new Alignment(Enumerable.Range(0, xy.Length / 2).Select(i => new Point2d(xy[2 * i], xy[2 * i + 1]))));

        public static List<Entity> Entities(Document doc)
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var list = ModelSpace(doc, tr).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                tr.Commit();
                return list;
            }
        }

        private static BlockTableRecord ModelSpace(Document doc, Transaction tr)
        {
            var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        public static T Open<T>() where T : Form =>
            System.Windows.Forms.Application.OpenForms.OfType<T>().LastOrDefault(form => !form.IsDisposed);

        /// <summary>The form's controls of type T, at any depth.</summary>
        public static System.Collections.Generic.IEnumerable<T> Controls<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Controls<T>(c)));

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        public static void Type(Form form, string box, string text) => Field<TextBox>(form, box).Text = text;

        public static void Click(Form form, string button) => Field<Button>(form, button).PerformClick();

        public static object Call(object owner, string method, params object[] arguments)
        {
            try
            {
                return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                    .Invoke(owner, arguments);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
