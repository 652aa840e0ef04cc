using System;
using System.Text;
using System.Windows.Forms;
using CsGL.OpenGL;
using MyGeometry;

namespace IsolineEditing
{
    public static class Program
    {
        public static DisplayProperty displayProperty = new DisplayProperty();

        /// <summary>
        /// The main window's output box; PrintText appends to it once the window exists.
        /// </summary>
        public static TextBox Output;

        [STAThread]
        public static void Main()
        {
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Writes the text to standard output and to the window's output box.
        /// </summary>
        public static void PrintText(string text)
        {
            text = text.TrimEnd('\n');
            Console.WriteLine(text);
            if (Output != null)
                Output.AppendText(text + Environment.NewLine);
        }

        /// <summary>
        /// Hands the label to the renderer at that position, as ASCII display-list names.
        /// </summary>
        public static void Print3DText(Vector3d p, string text)
        {
            OpenGL.glRasterPos3d(p.x, p.y, p.z);
            OpenGL.glCallLists(text.Length, OpenGL.GL_UNSIGNED_BYTE, Encoding.ASCII.GetBytes(text));
        }
    }
}
