using System;
using System.Drawing;
using System.Windows.Forms;
using CsGL.OpenGL;
using MyGeometry;

namespace IsolineEditing
{
    /// <summary>
    /// Shows the mesh by an orthographic projection onto the x-y plane, fitted to the view (y up).
    /// Left-drag a rectangle: the vertices inside get Flag 1 (handle / source); right-drag: Flag 2
    /// (fixed / sink). While a deformer is set, left-drag moves the Flag-1 vertices instead and
    /// drives the deformer. Every paint calls Display.
    /// </summary>
    public class MeshView : OpenGLControl
    {
        private Mesh mesh;
        private double scale = 1, centerX, centerY;
        private Point start, last;
        private MouseButtons button = MouseButtons.None;

        /// <summary>
        /// The current tool's drawing, called on every paint.
        /// </summary>
        public Action Display;

        /// <summary>
        /// The deformer that left-drags drive, or null.
        /// </summary>
        public Deformer Deformer;

        public Mesh Mesh
        {
            get { return mesh; }
            set
            {
                mesh = value;
                FitView();
                Invalidate();
            }
        }

        /// <summary>
        /// Centres the x-y extent of the mesh and scales it to nine tenths of the view.
        /// </summary>
        private void FitView()
        {
            if (mesh == null || mesh.VertexCount == 0)
                return;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                minX = Math.Min(minX, mesh.VertexPos[i * 3]);
                maxX = Math.Max(maxX, mesh.VertexPos[i * 3]);
                minY = Math.Min(minY, mesh.VertexPos[i * 3 + 1]);
                maxY = Math.Max(maxY, mesh.VertexPos[i * 3 + 1]);
            }
            centerX = (minX + maxX) / 2;
            centerY = (minY + maxY) / 2;
            double extent = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-12);
            scale = 0.9 * Math.Min(Math.Max(Width, 1), Math.Max(Height, 1)) / extent;
        }

        /// <summary>
        /// Where vertex v appears in the view.
        /// </summary>
        public PointF Project(int v)
        {
            return new PointF((float)(Width / 2.0 + (mesh.VertexPos[v * 3] - centerX) * scale),
                (float)(Height / 2.0 - (mesh.VertexPos[v * 3 + 1] - centerY) * scale));
        }

        /// <summary>
        /// Gives the vertices projected inside the rectangle with corners a and b the flag, and
        /// returns how many there were.
        /// </summary>
        public int SelectRectangle(Point a, Point b, byte flag)
        {
            int count = 0;
            for (int v = 0; v < mesh.VertexCount; v++)
            {
                PointF p = Project(v);
                if (p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y))
                {
                    mesh.Flag[v] = flag;
                    count++;
                }
            }
            Program.PrintText(count + " vertices selected with flag " + flag);
            return count;
        }

        /// <summary>
        /// Moves the Flag-1 vertices by (dx, dy) in the view plane, in mesh units, then lets the
        /// deformer follow: Move, Deform, Update.
        /// </summary>
        public void MoveHandle(double dx, double dy)
        {
            for (int v = 0; v < mesh.VertexCount; v++)
            {
                if (mesh.Flag[v] == 1)
                {
                    mesh.VertexPos[v * 3] += dx;
                    mesh.VertexPos[v * 3 + 1] += dy;
                }
            }
            Deformer.Move();
            Deformer.Deform();
            Deformer.Update();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FitView();
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (mesh == null)
                return;
            start = last = e.Location;
            button = e.Button;
            if (Deformer != null && button == MouseButtons.Left)
                Deformer.MouseDown();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (mesh == null || Deformer == null || button != MouseButtons.Left)
                return;
            try
            {
                MoveHandle((e.X - last.X) / scale, -(e.Y - last.Y) / scale);
            }
            catch (Exception ex)
            {
                Program.PrintText("Deform failed: " + ex.Message);
            }
            last = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (mesh == null || button == MouseButtons.None)
                return;
            if (Deformer != null && button == MouseButtons.Left)
                Deformer.MouseUp();
            else if (button == MouseButtons.Left || button == MouseButtons.Right)
                SelectRectangle(start, e.Location, (byte)(button == MouseButtons.Left ? 1 : 2));
            button = MouseButtons.None;
            Invalidate();
        }

        public override void glDraw()
        {
            try
            {
                if (Display != null)
                    Display();
            }
            catch (Exception ex)
            {
                Program.PrintText("Display failed: " + ex.Message);
            }
        }
    }
}
