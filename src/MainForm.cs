/*
 * Builds the main window and connects its menus to the current tool. File items go through
 * OpenDialog or SaveDialog and then Run, which reports any exception in the output box. Tools
 * items call CreateTool, and each Create method works in a fixed order: SetTool(null, null)
 * disposes the old tool and empties the Operations menu, the new tool is built, SetTool installs
 * it, and only then are its operations added. The form keeps the mesh, the reference mesh, the
 * current tool and the last harmonic solver. The Deformer tool needs that solver's field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MyGeometry;

namespace IsolineEditing
{
    /// <summary>
    /// The main window: the menus, the mesh view, a grid with the current tool and its options,
    /// and the output box that Program.PrintText writes to.
    /// </summary>
    public class MainForm : Form
    {
        private Mesh mesh;
        /// <summary>
        /// The reference mesh outlives tool switches. Each new Smoother receives it when created,
        /// and a Smoother that is current when it is loaded receives it at once.
        /// </summary>
        private Mesh refMesh;
        /// <summary>
        /// Held as object: SetTool disposes it if it is IDisposable and binds its Display method by
        /// name.
        /// </summary>
        private object tool;
        /// <summary>
        /// The last harmonic solver made on this mesh and its isoline count; the deformer
        /// segments the mesh by its field.
        /// </summary>
        private HarmonicSolver harmonic;
        /// <summary>
        /// Fixed when the solver is created. Later grid edits to harmonicOption.NumberOfIsolines do
        /// not change the segmentation the deformer uses until Harmonic field is chosen again.
        /// </summary>
        private int harmonicLevels;
        /// <summary>
        /// These option objects are reused by every new Smoother or HarmonicSolver, so settings
        /// survive switching tools.
        /// </summary>
        private Smoother.SmoothOption smoothOption = new Smoother.SmoothOption();
        private HarmonicSolver.Option harmonicOption = new HarmonicSolver.Option();

        private MenuStrip menu = new MenuStrip();
        private ToolStripMenuItem operations = new ToolStripMenuItem("Operations");
        private MeshView view = new MeshView();
        private PropertyGrid grid = new PropertyGrid();
        private TextBox output = new TextBox();

        /// <summary>
        /// What the grid shows: the tool and its option object, each expandable.
        /// </summary>
        private class Selection
        {
            [TypeConverter(typeof(DeformerConverter))]
            public object Tool { get; set; }
            [TypeConverter(typeof(DeformerConverter))]
            public object Options { get; set; }
        }

        public MainForm()
        {
            Text = "Isoline Editing";
            Size = new Size(1100, 750);

            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open mesh...", null, delegate { OpenDialog("OBJ files|*.obj|All files|*.*", OpenMesh); });
            file.DropDownItems.Add("Save mesh...", null, delegate { SaveDialog("OBJ files|*.obj", SaveMesh); });
            file.DropDownItems.Add("Open reference mesh...", null, delegate { OpenDialog("OBJ files|*.obj|All files|*.*", OpenReferenceMesh); });
            file.DropDownItems.Add("Clear selection", null, delegate { ClearSelection(); });
            file.DropDownItems.Add("Exit", null, delegate { Close(); });

            ToolStripMenuItem tools = new ToolStripMenuItem("Tools");
            foreach (string name in new string[] { "Smoother", "Harmonic field", "Shape descriptor", "Spectrum", "Deformer" })
            {
                // A fresh local per item, so each menu delegate captures its own tool name.
                string chosen = name;
                tools.DropDownItems.Add(name, null, delegate { CreateTool(chosen); });
            }
            menu.Items.AddRange(new ToolStripItem[] { file, tools, operations });

            output.Multiline = true;
            output.ReadOnly = true;
            output.ScrollBars = ScrollBars.Vertical;
            output.Dock = DockStyle.Fill;
            grid.Dock = DockStyle.Fill;
            // Redraws after a grid edit, since a changed option can change what the tool draws.
            grid.PropertyValueChanged += delegate { view.Invalidate(); };
            view.Dock = DockStyle.Fill;

            SplitContainer side = new SplitContainer();
            side.Orientation = Orientation.Horizontal;
            side.Dock = DockStyle.Fill;
            side.Panel1.Controls.Add(grid);
            side.Panel2.Controls.Add(output);
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(view);
            split.Panel2.Controls.Add(side);

            Controls.Add(split);
            // The menu is added last so it docks to the top first, and the filling split takes the
            // rest of the client area.
            Controls.Add(menu);
            // Set on Load, when the split has its real width, leaving the right-hand panel about
            // 380 pixels wide.
            Load += delegate { split.SplitterDistance = split.Width - 380; };
            MainMenuStrip = menu;
            Program.Output = output;
        }

        public Mesh Mesh { get { return mesh; } }
        public object Tool { get { return tool; } }
        public MeshView View { get { return view; } }

        /// <summary>
        /// Replaces the current mesh and drops the current tool.
        /// </summary>
        public void OpenMesh(string path)
        {
            // The file is read in full before anything is replaced. If the read throws, Run
            // reports it and the current mesh and tool stay as they were.
            Mesh opened;
            using (StreamReader sr = new StreamReader(path))
                opened = new Mesh(sr);
            SetTool(null, null);
            mesh = opened;
            // The old solver's field belongs to the old mesh's vertices, so the deformer cannot
            // use it now.
            harmonic = null;
            // The view setter refits the projection to the new mesh and redraws.
            view.Mesh = mesh;
            Program.PrintText("Opened " + path + ": " + mesh.VertexCount + " vertices, " + mesh.FaceCount + " faces");
        }

        /// <summary>
        /// Writes the current positions as OBJ.
        /// </summary>
        public void SaveMesh(string path)
        {
            if (mesh == null)
                return;
            using (StreamWriter sw = new StreamWriter(path))
                mesh.Write(sw);
            Program.PrintText("Saved " + path);
        }

        /// <summary>
        /// Keeps the mesh for the smoother's error measures.
        /// </summary>
        public void OpenReferenceMesh(string path)
        {
            using (StreamReader sr = new StreamReader(path))
                refMesh = new Mesh(sr);
            // Any later Smoother gets this mesh when it is constructed.
            if (tool is Smoother)
                ((Smoother)tool).GetRefMesh(refMesh);
            Program.PrintText("Reference mesh " + path);
        }

        public void ClearSelection()
        {
            if (mesh == null)
                return;
            // Resets every vertex flag, removing both handle and fixed selections.
            for (int i = 0; i < mesh.VertexCount; i++)
                mesh.Flag[i] = 0;
            view.Invalidate();
        }

        /// <summary>
        /// Disposes the current tool and creates the chosen one on the current mesh, with its
        /// operations in the Operations menu.
        /// </summary>
        public void CreateTool(string name)
        {
            if (mesh == null)
            {
                Program.PrintText("Open a mesh first.");
                return;
            }
            // If a constructor throws, the old tool has already been disposed by SetTool(null,
            // null), so the form is left with no tool.
            try
            {
                switch (name)
                {
                    case "Smoother": CreateSmoother(); break;
                    case "Harmonic field": CreateHarmonicSolver(); break;
                    case "Shape descriptor": CreateShapeDescriptor(); break;
                    case "Spectrum": CreateSpectrum(); break;
                    case "Deformer": CreateDeformer(); break;
                }
            }
            catch (Exception ex)
            {
                Program.PrintText(name + " failed: " + ex.Message);
            }
        }

        private void CreateSmoother()
        {
            SetTool(null, null);
            Smoother smoother = new Smoother(mesh, smoothOption);
            if (refMesh != null)
                smoother.GetRefMesh(refMesh);
            SetTool(smoother, smoothOption);
            // Operations are added after SetTool because SetTool clears the Operations menu.
            AddOperation("Process", smoother.Process);
            AddOperation("Add Gaussian noise", smoother.AddGaussianNoise);
            AddOperation("Restore positions", smoother.RestorePositions);
            AddOperation("ReSolve", smoother.ReSolve);
            AddOperation("Bilateral filtering (original)", smoother.BilateralFiltering_original);
            AddOperation("Bilateral filtering (plain)", smoother.BilateralFiltering);
            AddOperation("Bilateral filtering 1", smoother.BilateralFiltering1);
            AddOperation("Global bilateral filtering", smoother.GlobalBilateralFiltering);
            AddOperation("Conformal smoothing", smoother.ConformalSmoothing);
            AddOperation("Uniform smoothing", smoother.UniformSmoothing);
            AddOperation("Vertex error", smoother.VErrorAccess);
            AddOperation("Vertex error (nearest)", smoother.VErrorAccess1);
            AddOperation("Normal error", smoother.NErrorAccess);
            // The delegate type Action<StreamWriter> selects the overload of VErrorAccess that
            // writes to the stream.
            AddOperation("Write vertex errors...", delegate { SaveDialog("Text files|*.txt", path => WriteErrors(path, smoother.VErrorAccess)); });
            AddOperation("Write normal errors...", delegate { SaveDialog("Text files|*.txt", path => WriteErrors(path, smoother.MSAE)); });
        }

        private void CreateHarmonicSolver()
        {
            SetTool(null, null);
            HarmonicSolver solver = new HarmonicSolver(mesh, harmonicOption);
            // Kept even after another tool replaces it, so Deformer can be chosen later.
            harmonic = solver;
            harmonicLevels = harmonicOption.NumberOfIsolines;
            SetTool(solver, harmonicOption);
            AddOperation("Start", solver.Start);
            AddOperation("Update field", solver.UpdateHarmonicField);
        }

        private void CreateShapeDescriptor()
        {
            SetTool(null, null);
            ShapeDescriptor descriptor = new ShapeDescriptor(mesh);
            SetTool(descriptor, null);
            // Reads FeatureNumber at each click, so a value edited in the grid takes effect at the
            // next Solve.
            AddOperation("Solve", delegate { descriptor.Solve(descriptor.FeatureNumber); });
        }

        private void CreateSpectrum()
        {
            SetTool(null, null);
            Spectrum spectrum = new Spectrum(mesh);
            SetTool(spectrum, null);
            AddOperation("Load eigenfunctions...", delegate
            {
                // Run reports any read or parse error with the file path.
                OpenDialog("All files|*.*", delegate(string path)
                {
                    using (StreamReader sr = new StreamReader(path))
                        spectrum.LoadEigenFuncs(sr);
                });
            });
            AddOperation("Process", spectrum.Process);
            AddOperation("Anchors from selection", delegate
            {
                // Collects every vertex with a nonzero flag, whether handle or fixed, in ascending
                // index order.
                List<int> anchors = new List<int>();
                for (int i = 0; i < mesh.VertexCount; i++)
                    if (mesh.Flag[i] != 0)
                        anchors.Add(i);
                spectrum.ObtainAnchors(anchors.ToArray());
            });
        }

        /// <summary>
        /// Segments the mesh by the field of the last Harmonic field > Start, and deforms it with
        /// Flag 1 as the handle and Flag 2 as fixed.
        /// </summary>
        private void CreateDeformer()
        {
            if (harmonic == null || harmonic.HarmonicField == null)
            {
                Program.PrintText("The deformer needs a harmonic field: run Tools > Harmonic field > Start first.");
                return;
            }
            SetTool(null, null);
            // With 4 levels and field values 0.1, 0.3 and 0.95, the vertices fall in intervals 0,
            // 1 and 3. Interval 2 is empty and skipped, so they become segments 1, 2 and 3.
            GeneralReducedDeformer deformer = new GeneralReducedDeformer(mesh, new MeshSegmentation(harmonic.HarmonicField, harmonicLevels));
            deformer.Update();
            SetTool(deformer, null);
            // Set after SetTool, because SetTool clears view.Deformer. This is the only tool that
            // left-drags drive.
            view.Deformer = deformer;
        }

        private void SetTool(object newTool, object options)
        {
            // Only the outgoing tool is disposed; the option objects are kept for reuse.
            if (tool is IDisposable)
                ((IDisposable)tool).Dispose();
            tool = newTool;
            view.Deformer = null;
            view.Display = null;
            if (tool != null)
                view.Display = (Action)Delegate.CreateDelegate(typeof(Action), tool, "Display");
            operations.DropDownItems.Clear();
            // Wraps the tool and its options so the grid shows both as expandable entries.
            grid.SelectedObject = tool == null ? null : new Selection { Tool = tool, Options = options };
            view.Invalidate();
        }

        private void AddOperation(string text, Action operation)
        {
            // Each item reports its own failure, then refreshes the grid and view, because an
            // operation may change the tool's properties or the mesh.
            operations.DropDownItems.Add(text, null, delegate
            {
                try
                {
                    operation();
                }
                catch (Exception ex)
                {
                    Program.PrintText(text + " failed: " + ex.Message);
                }
                grid.Refresh();
                view.Invalidate();
            });
        }

        /// <summary>
        /// The writer is closed even if write throws; the exception then reaches Run.
        /// </summary>
        private static void WriteErrors(string path, Action<StreamWriter> write)
        {
            using (StreamWriter sw = new StreamWriter(path))
                write(sw);
        }

        private void OpenDialog(string filter, Action<string> open)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = filter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Run(open, dialog.FileName);
            }
        }

        private void SaveDialog(string filter, Action<string> save)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = filter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Run(save, dialog.FileName);
            }
        }

        /// <summary>
        /// Shared by the open and save dialogs, so a bad file only prints its path and the message.
        /// </summary>
        private static void Run(Action<string> action, string path)
        {
            try
            {
                action(path);
            }
            catch (Exception ex)
            {
                Program.PrintText(path + ": " + ex.Message);
            }
        }
    }
}
