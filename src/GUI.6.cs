/*
 * Lazily collects every text box under a control, walking depth first so that boxes nested inside
 * containers are found too.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD;

namespace CulvertBuilder
{
    public class GUI : Form
    {
        private IEnumerable<TextBox> EnumerateTextBoxes(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is TextBox tb)
                    yield return tb;

                // The recursion runs for every child, so a box is yielded before any boxes nested
                // inside it.
                foreach (var tb2 in EnumerateTextBoxes(control))
                    yield return tb2;
            }
        }
    }
}
