// Stand-in for the CsGL.OpenGL renderer binding: the gl*/glu* members the program calls, with the
// real GL constant values, doing nothing, and an OpenGLControl whose paint calls glDraw. Nothing is
// drawn; the tools' display code still runs through it.
using System.Windows.Forms;

namespace CsGL.OpenGL
{
    public class OpenGL
    {
        public const uint GL_LINES = 0x0001;
        public const uint GL_POINTS = 0x0000;
        public const uint GL_TRIANGLES = 0x0004;
        public const uint GL_CULL_FACE = 0x0B44;
        public const uint GL_LIGHTING = 0x0B50;
        public const uint GL_LINE_SMOOTH = 0x0B20;
        public const uint GL_NORMALIZE = 0x0BA1;
        public const uint GL_POLYGON_OFFSET_FILL = 0x8037;
        public const uint GL_FRONT_AND_BACK = 0x0408;
        public const uint GL_LINE = 0x1B01;
        public const uint GL_FILL = 0x1B02;
        public const uint GL_FLAT = 0x1D00;
        public const uint GL_SMOOTH = 0x1D01;
        public const uint GL_DOUBLE = 0x140A;
        public const uint GL_UNSIGNED_BYTE = 0x1401;
        public const uint GL_UNSIGNED_INT = 0x1405;
        public const uint GL_VERTEX_ARRAY = 0x8074;
        public const uint GL_NORMAL_ARRAY = 0x8075;
        public const uint GL_COLOR_ARRAY = 0x8076;
        public const uint GL_LIGHTING_BIT = 0x00000040;
        public const uint GL_POLYGON_BIT = 0x00000008;
        public const uint GL_LINE_BIT = 0x00000004;
        public const uint GL_ENABLE_BIT = 0x00002000;

        public static void glEnable(uint cap) { }
        public static void glDisable(uint cap) { }
        public static void glEnableClientState(uint array) { }
        public static void glDisableClientState(uint array) { }
        public static void glPushAttrib(uint mask) { }
        public static void glPopAttrib() { }
        public static void glPushMatrix() { }
        public static void glPopMatrix() { }
        public static void glPolygonMode(uint face, uint mode) { }
        public static void glShadeModel(uint mode) { }
        public static void glLineWidth(float width) { }
        public static void glPointSize(float size) { }
        public static void glBegin(uint mode) { }
        public static void glEnd() { }
        public static void glColor3f(float r, float g, float b) { }
        public static void glColor3d(double r, double g, double b) { }
        public static void glColor3ub(byte r, byte g, byte b) { }
        public static void glVertex3d(double x, double y, double z) { }
        public static void glNormal3d(double x, double y, double z) { }
        public static unsafe void glNormal3dv(double* v) { }
        public static void glTranslated(double x, double y, double z) { }
        public static void glRasterPos3d(double x, double y, double z) { }
        public static void glArrayElement(int i) { }
        /// <summary>
        /// glCallLists ignores its arguments in this stub, so Print3DText draws no label, whereas
        /// OpenGL runs the display list named by each byte, in order.
        /// </summary>
        public static void glCallLists(int n, uint type, byte[] lists) { }
        public static unsafe void glVertexPointer(int size, uint type, int stride, void* pointer) { }
        public static unsafe void glColorPointer(int size, uint type, int stride, void* pointer) { }
        public static unsafe void glNormalPointer(uint type, int stride, void* pointer) { }
        public static unsafe void glDrawElements(uint mode, int count, uint type, void* indices) { }
    }

    public class GLUquadric
    {
    }

    public class GLU
    {
        public static GLUquadric gluNewQuadric() { return new GLUquadric(); }
        public static void gluSphere(GLUquadric quad, double radius, int slices, int stacks) { }
        public static void gluDeleteQuadric(GLUquadric quad) { }
    }

    /// <summary>
    /// A control whose paint calls glDraw, where a subclass issues its drawing.
    /// </summary>
    public class OpenGLControl : Control
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            glDraw();
        }

        public virtual void glDraw()
        {
        }
    }
}
