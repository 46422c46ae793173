// Stand-in for the Inventor API (a CAD system that can't be had here): a plain in-memory model with
// only the members that the add-in and its example host call. Lengths are in centimetres, as the API
// gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Inventor
{
    public enum DocumentTypeEnum { kPartDocumentObject, kAssemblyDocumentObject, kDrawingDocumentObject }

    public enum UnitsTypeEnum
    {
        kMillimeterLengthUnits, kCentimeterLengthUnits, kMeterLengthUnits, kInchLengthUnits, kFootLengthUnits,
        kGramMassUnits, kKilogramMassUnits, kLbMassMassUnits, kOunceMassUnits
    }

    public enum CommandTypesEnum { kNonShapeEditCmdType }

    public class Point
    {
        public double X, Y, Z;
    }

    public class Vector
    {
        public double X, Y, Z;
    }

    /// <summary>
    /// A 4x4 transform applied to column vectors: p' = M p.
    /// </summary>
    public class Matrix
    {
        internal double[,] m = new double[4, 4];

        public Matrix() { SetToIdentity(); }

        public void SetToIdentity()
        {
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = r == c ? 1 : 0;
        }

        /// <summary>
        /// Rotation by Angle (radians) about Axis through Center (Rodrigues' formula).
        /// </summary>
        public void SetToRotation(double Angle, Vector Axis, Point Center)
        {
            double len = Math.Sqrt(Axis.X * Axis.X + Axis.Y * Axis.Y + Axis.Z * Axis.Z);
            double[] u = { Axis.X / len, Axis.Y / len, Axis.Z / len }, p = { Center.X, Center.Y, Center.Z };
            double cos = Math.Cos(Angle), sin = Math.Sin(Angle);
            double[,] k = { { 0, -u[2], u[1] }, { u[2], 0, -u[0] }, { -u[1], u[0], 0 } };
            SetToIdentity();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = (r == c ? cos : 0) + (1 - cos) * u[r] * u[c] + sin * k[r, c];
            for (int r = 0; r < 3; r++)
                m[r, 3] = p[r] - (m[r, 0] * p[0] + m[r, 1] * p[1] + m[r, 2] * p[2]);
        }

        public void SetTranslation(Vector Translation)
        {
            m[0, 3] = Translation.X; m[1, 3] = Translation.Y; m[2, 3] = Translation.Z;
        }

        /// <summary>
        /// This transform followed by Matrix.
        /// </summary>
        public void TransformBy(Matrix Matrix)
        {
            m = Matrix.Times(this).m;
        }

        public Vector Translation
        {
            get { return new Vector { X = m[0, 3], Y = m[1, 3], Z = m[2, 3] }; }
        }

        internal Matrix Times(Matrix b)
        {
            Matrix result = new Matrix();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result.m[r, c] = m[r, 0] * b.m[0, c] + m[r, 1] * b.m[1, c] + m[r, 2] * b.m[2, c] + m[r, 3] * b.m[3, c];
            return result;
        }

        /// <summary>
        /// Transforms the triples of xyz; w is 1 for points and 0 for directions.
        /// </summary>
        internal double[] Apply(double[] xyz, double w)
        {
            double[] result = new double[xyz.Length];
            for (int i = 0; i + 2 < xyz.Length; i += 3)
                for (int r = 0; r < 3; r++)
                    result[i + r] = m[r, 0] * xyz[i] + m[r, 1] * xyz[i + 1] + m[r, 2] * xyz[i + 2] + m[r, 3] * w;
            return result;
        }
    }

    public class TransientGeometry
    {
        public Matrix CreateMatrix() { return new Matrix(); }
        public Vector CreateVector(double X, double Y, double Z) { return new Vector { X = X, Y = Y, Z = Z }; }
        public Point CreatePoint(double X, double Y, double Z) { return new Point { X = X, Y = Y, Z = Z }; }
    }

    public class Camera
    {
        public Vector UpVector = new Vector { Y = 1 };
    }

    public class View
    {
        public Camera Camera = new Camera();
    }

    public class FileOptions
    {
        public string UndoPath;
    }

    public class UnitsOfMeasure
    {
        public UnitsTypeEnum LengthUnits = UnitsTypeEnum.kMillimeterLengthUnits;
        public UnitsTypeEnum MassUnits = UnitsTypeEnum.kKilogramMassUnits;
    }

    public class Color
    {
        public byte Red, Green, Blue;

        public Color(byte Red, byte Green, byte Blue) { this.Red = Red; this.Green = Green; this.Blue = Blue; }
    }

    public class MassProperties
    {
        public double Mass, Volume, Area;
    }

    /// <summary>
    /// A face with one stored tessellation: flat xyz triples and 1-based triangle indices.
    /// </summary>
    public class Face
    {
        internal double[] coords, normals;
        internal int[] indices;

        public Face(double[] VertexCoords, double[] Normals, int[] TriangleIndices)
        {
            coords = VertexCoords; normals = Normals; indices = TriangleIndices;
        }

        public void GetExistingFacetTolerances(out int ToleranceCount, out double[] Tolerances)
        {
            ToleranceCount = 1;
            Tolerances = new double[] { 0.01 };
        }

        public void GetExistingFacets(double Tolerance, out int VertexCount, out int FacetCount, out double[] VertexCoordinates, out double[] NormalVectors, out int[] VertexIndices)
        {
            VertexCount = coords.Length / 3;
            FacetCount = indices.Length / 3;
            VertexCoordinates = coords; NormalVectors = normals; VertexIndices = indices;
        }
    }

    /// <summary>
    /// A part's face seen from an assembly: its facets are the native face's, moved by the
    /// occurrence's transformation.
    /// </summary>
    public class FaceProxy : Face
    {
        public Face NativeObject;

        internal FaceProxy(Face native, Matrix transformation)
            : base(transformation.Apply(native.coords, 1), transformation.Apply(native.normals, 0), native.indices)
        {
            NativeObject = native;
        }
    }

    public class SurfaceBody
    {
        public bool Visible = true;
        public List<Face> Faces = new List<Face>();
        internal List<Color> faceColors;

        /// <summary>
        /// FaceColors gives a colour per face; null makes a body without colours.
        /// </summary>
        public SurfaceBody(List<Color> FaceColors) { faceColors = FaceColors; }

        public List<Color> GetFaceColors()
        {
            if (faceColors == null)
                throw new InvalidOperationException("The body has no face colours.");
            return faceColors;
        }
    }

    public class ComponentDefinition
    {
        public ComponentOccurrences Occurrences { get; protected set; }
    }

    public class PartComponentDefinition : ComponentDefinition
    {
        public List<SurfaceBody> SurfaceBodies = new List<SurfaceBody>();
        public MassProperties MassProperties = new MassProperties();
    }

    public class AssemblyComponentDefinition : ComponentDefinition
    {
        internal AssemblyComponentDefinition(AssemblyDocument doc) { Occurrences = new ComponentOccurrences(doc); }

        /// <summary>
        /// The sum over the unsuppressed parts of the assembly.
        /// </summary>
        public MassProperties MassProperties
        {
            get
            {
                MassProperties sum = new MassProperties();
                foreach (ComponentOccurrence occ in Occurrences)
                {
                    if (occ.Suppressed)
                        continue;
                    MassProperties one = occ.doc is PartDocument ? ((PartDocument)occ.doc).ComponentDefinition.MassProperties : ((AssemblyDocument)occ.doc).ComponentDefinition.MassProperties;
                    sum.Mass += one.Mass; sum.Volume += one.Volume; sum.Area += one.Area;
                }
                return sum;
            }
        }
    }

    public class Document
    {
        internal Application app;
        public string FullFileName;
        public UnitsOfMeasure UnitsOfMeasure = new UnitsOfMeasure();

        /// <summary>
        /// Opens a new document of that file name in the application.
        /// </summary>
        public Document(Application Application, string FullFileName)
        {
            app = Application;
            this.FullFileName = FullFileName;
            app.Documents.Add(this);
        }

        public string DisplayName { get { return Path.GetFileName(FullFileName); } }

        public DocumentTypeEnum DocumentType
        {
            get { return this is PartDocument ? DocumentTypeEnum.kPartDocumentObject : this is AssemblyDocument ? DocumentTypeEnum.kAssemblyDocumentObject : DocumentTypeEnum.kDrawingDocumentObject; }
        }

        /// <summary>
        /// Writes a plain text file: a line per sheet for a drawing, else a line per visible part body.
        /// </summary>
        public void SaveAs(string FileName, bool SaveCopyAs)
        {
            List<string> lines = new List<string>();
            if (this is DrawingDocument)
                lines.AddRange(((DrawingDocument)this).Sheets.Select(s => "sheet " + s));
            if (this is PartDocument)
                AddBodies(lines, DisplayName, ((PartDocument)this).ComponentDefinition.SurfaceBodies);
            if (this is AssemblyDocument)
                AddBodies(lines, ((AssemblyDocument)this).ComponentDefinition.Occurrences);
            File.WriteAllLines(FileName, lines);
        }

        private static void AddBodies(List<string> lines, IEnumerable occurrences)
        {
            foreach (ComponentOccurrence occ in occurrences)
            {
                if (occ.Suppressed || !occ.Visible)
                    continue;
                if (occ.doc is PartDocument)
                    AddBodies(lines, occ.Name, occ.SurfaceBodies);
                AddBodies(lines, occ.SubOccurrences);
            }
        }

        private static void AddBodies(List<string> lines, string owner, List<SurfaceBody> bodies)
        {
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i].Visible)
                    lines.Add("body " + (i + 1) + " of " + owner + " faces " + bodies[i].Faces.Count);
        }
    }

    public class PartDocument : Document
    {
        public PartComponentDefinition ComponentDefinition = new PartComponentDefinition();

        public PartDocument(Application Application, string FullFileName) : base(Application, FullFileName) { }
    }

    public class SelectSet : List<object>
    {
    }

    public class AssemblyDocument : Document
    {
        public AssemblyComponentDefinition ComponentDefinition;
        public SelectSet SelectSet = new SelectSet();

        public AssemblyDocument(Application Application, string FullFileName) : base(Application, FullFileName)
        {
            ComponentDefinition = new AssemblyComponentDefinition(this);
        }
    }

    public class DrawingDocument : Document
    {
        public List<string> Sheets = new List<string>();

        public DrawingDocument(Application Application, string FullFileName) : base(Application, FullFileName) { }
    }

    /// <summary>
    /// A read-only list of occurrences, indexed from 1.
    /// </summary>
    public class ComponentOccurrencesEnumerator : IEnumerable
    {
        internal List<ComponentOccurrence> items = new List<ComponentOccurrence>();

        public int Count { get { return items.Count; } }

        public ComponentOccurrence this[int Index] { get { return items[Index - 1]; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ComponentOccurrences : ComponentOccurrencesEnumerator
    {
        private AssemblyDocument owner;

        internal ComponentOccurrences(AssemblyDocument owner) { this.owner = owner; }

        /// <summary>
        /// Places the open document of that file, named after it with the next free number.
        /// </summary>
        public ComponentOccurrence Add(string FullDocumentName, Matrix Position)
        {
            Document doc = owner.app.Documents.Last(d => d.FullFileName == FullDocumentName);
            string name = Path.GetFileNameWithoutExtension(FullDocumentName) + ":";
            int number = 1;
            while (items.Any(o => o.Name == name + number))
                number++;
            ComponentOccurrence occ = new ComponentOccurrence { Name = name + number, doc = doc, local = Position, collection = this };
            items.Add(occ);
            return occ;
        }
    }

    public class ReferencedFileDescriptor
    {
        public string FullFileName;
    }

    public class DocumentDescriptor
    {
        public ReferencedFileDescriptor ReferencedFileDescriptor;
    }

    /// <summary>
    /// An occurrence, or a proxy of one inside a subassembly occurrence (then ParentOccurrence is
    /// set and Visible and Suppressed are its own, starting from the native occurrence's).
    /// </summary>
    public class ComponentOccurrence
    {
        internal Document doc;
        internal Matrix local;
        internal ComponentOccurrences collection;
        private ComponentOccurrencesEnumerator subOccurrences;

        public string Name;
        public bool Visible = true;
        public bool Suppressed;
        public ComponentOccurrence ParentOccurrence;

        public DocumentTypeEnum DefinitionDocumentType { get { return doc.DocumentType; } }

        public ComponentDefinition Definition
        {
            get { return doc is PartDocument ? (ComponentDefinition)((PartDocument)doc).ComponentDefinition : ((AssemblyDocument)doc).ComponentDefinition; }
        }

        public DocumentDescriptor ReferencedDocumentDescriptor
        {
            get { return new DocumentDescriptor { ReferencedFileDescriptor = new ReferencedFileDescriptor { FullFileName = doc.FullFileName } }; }
        }

        /// <summary>
        /// The placement in the top assembly: the parents' transformations, then this one's.
        /// </summary>
        public Matrix Transformation
        {
            get { return ParentOccurrence == null ? local : ParentOccurrence.Transformation.Times(local); }
            set { local = value; }
        }

        public ComponentOccurrencesEnumerator SubOccurrences
        {
            get
            {
                if (subOccurrences == null)
                {
                    subOccurrences = new ComponentOccurrencesEnumerator();
                    if (doc is AssemblyDocument)
                        foreach (ComponentOccurrence native in ((AssemblyDocument)doc).ComponentDefinition.Occurrences)
                            subOccurrences.items.Add(new ComponentOccurrence { Name = native.Name, doc = native.doc, local = native.local, Visible = native.Visible, Suppressed = native.Suppressed, ParentOccurrence = this });
                }
                return subOccurrences;
            }
        }

        /// <summary>
        /// The part's bodies with their faces as proxies in the top assembly's space.
        /// </summary>
        public List<SurfaceBody> SurfaceBodies
        {
            get
            {
                List<SurfaceBody> bodies = new List<SurfaceBody>();
                Matrix transformation = Transformation;
                if (doc is PartDocument)
                    foreach (SurfaceBody native in ((PartDocument)doc).ComponentDefinition.SurfaceBodies)
                        bodies.Add(new SurfaceBody(native.faceColors) { Visible = native.Visible, Faces = native.Faces.Select(f => (Face)new FaceProxy(f, transformation)).ToList() });
                return bodies;
            }
        }

        public void Delete()
        {
            collection.items.Remove(this);
        }
    }

    public class ApplicationAddInSite
    {
        public Application Application;

        public ApplicationAddInSite(Application Application) { this.Application = Application; }
    }

    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
    }

    public class NameValueMap
    {
    }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

    public class ButtonDefinition
    {
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

        /// <summary>
        /// Presses the button, as the host does on a click.
        /// </summary>
        public void Execute()
        {
            if (OnExecute != null)
                OnExecute(new NameValueMap());
        }
    }

    public class ControlDefinitions
    {
        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, string ClientId, string DescriptionText, string ToolTipText)
        {
            return new ButtonDefinition();
        }
    }

    public class CommandManager
    {
        public ControlDefinitions ControlDefinitions = new ControlDefinitions();
    }

    /// <summary>
    /// Items by internal name, made on first use.
    /// </summary>
    public class NamedItems<T> where T : new()
    {
        private Dictionary<string, T> items = new Dictionary<string, T>();

        public T this[string InternalName]
        {
            get
            {
                if (!items.ContainsKey(InternalName))
                    items[InternalName] = new T();
                return items[InternalName];
            }
        }
    }

    public class CommandControls : List<ButtonDefinition>
    {
        public void AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon)
        {
            Add(ButtonDefinition);
        }
    }

    public class RibbonPanel
    {
        public CommandControls CommandControls = new CommandControls();
    }

    public class RibbonPanels : NamedItems<RibbonPanel>
    {
        public RibbonPanel Add(string DisplayName, string InternalName, string ClientId)
        {
            return this[InternalName];
        }
    }

    public class RibbonTab
    {
        public RibbonPanels RibbonPanels = new RibbonPanels();
    }

    public class Ribbon
    {
        public NamedItems<RibbonTab> RibbonTabs = new NamedItems<RibbonTab>();
    }

    public class UserInterfaceManager
    {
        public NamedItems<Ribbon> Ribbons = new NamedItems<Ribbon>();
    }

    public class Application
    {
        public List<Document> Documents = new List<Document>();
        public Document ActiveDocument;
        public View ActiveView = new View();
        public TransientGeometry TransientGeometry = new TransientGeometry();
        public FileOptions FileOptions = new FileOptions();
        public CommandManager CommandManager = new CommandManager();
        public UserInterfaceManager UserInterfaceManager = new UserInterfaceManager();
    }
}
