/*
 * Publishes Inventor models and files into a CADLib database through two connections opened by
 * InitConverter: an MSDbPublisher for files, elements and graphics, and a CAD3DLibrary for object
 * records. PrepareSATGeometry exports SAT files into a temp folder under Inventor's undo path, one
 * per model, top-level occurrence, part or selection depending on the mode, and records in
 * m_SATNames which file belongs to which occurrence path name. The ConvertAssembly and ConvertPart
 * overloads walk visible, unsuppressed occurrences and tessellate surface bodies into CSMesh
 * triangles. Some of them reload SAT bytes into m_SATData before publishing elements with their
 * mass properties, mesh and SAT data. Progress shows on the shared m_ProgressForm, and
 * PublishDrawings closes both connections when it ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CADLibKernel;
using CSAppServices;
using CSProject3D;
using FLib;
using LightweightDataAccess;
using MSDbPublish;
using ModelStudio.Graphics3D;
using Inventor;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Reflection;

namespace InventorToCADLib
{
    partial class CadLibConverter
    {
        #region Fields

            /// <summary>
            /// Must be set through InventorApplication before the SAT, rotation, tessellation or
            /// drawing methods run, because they read the camera, transient geometry, undo path and
            /// active document from it.
            /// </summary>
            private Inventor.Application m_inventorApplication;

            /// <summary>
            /// Set in pairs by GetRotMatrixAndUnits: m_BackRotMatrix turns by the negative angle
            /// about the same axis, so it undoes m_RotMatrix. Both stay null until one of the
            /// camera checks there matches.
            /// </summary>
            private Inventor.Matrix m_RotMatrix = null;
            private Inventor.Matrix m_BackRotMatrix = null;
            private Inventor.Matrix m_ScaleMatr = null;
            /// <summary>
            /// Its PublicationMode decides, in the two face tessellation methods, whether a proxy
            /// face or its native face is read. It must be set before SurfaceBodyToCSMesh runs.
            /// </summary>
            private PubOptsForm m_PubOptsForm = null;

            /// <summary>
            /// Stored only when the publisher's Connect returns an id other than -1 and a non-null
            /// name was passed; otherwise it keeps its previous value.
            /// </summary>
            private string m_CoordGridName = null; //имя сетки координат
            /// <summary>
            /// Running number for SAT file names in the PartAsObject and SelectedElements modes. It
            /// is reset to 1 before each pass and increased after each export, so the files are
            /// 1.SAT, 2.SAT and so on.
            /// </summary>
            private int m_SATIndex = 0;
            /// <summary>
            /// When true, ConvertAssembly (in AssemblyAsObject mode) and ConvertPart(PartDocument)
            /// reload SAT files from the temp folder into m_SATData before publishing.
            /// </summary>
            private bool m_IsSATPublish = false;
            /// <summary>
            /// InitConverter stores here whatever Connect returns, and the code treats -1 as no
            /// connection.
            /// </summary>
            private int m_UserId = -1; //идентификатор пользователя, под именем которого опубликовывал сборку
            /// <summary>
            /// Starts at 1. PublishElement takes the current value for each element and then
            /// increments it.
            /// </summary>
            private int m_CurElId = 1; //переменная для того, чтобы все элементы имели уникальные идентификаторы
            /// <summary>
            /// GetRotMatrixAndUnits sets this and m_MassMul from the document's units, for example
            /// 1000 for metres; an unlisted unit gives 1.
            /// </summary>
            private float m_LengthMul = 1; //множитель для пересчета длины в мм
            private float m_MassMul = 1;	//множитель для пересчета единиц измерения массы в кг
            /// <summary>
            /// Shared mesh buffer. In AssemblyAsObject mode ConvertAssembly clears it before
            /// gathering each subassembly, then publishes it if anything was added.
            /// </summary>
            private CSMesh m_Mesh = null;
            private int m_PartsNumber = 0;
            /// <summary>
            /// SAT bytes that PublishCSMesh sends with the next mesh. ConvertAssembly and
            /// ConvertPart replace it with a new stream that starts with the encoded
            /// LOW_DETAILED_MESH_ACIS_SAT_STR tag, while the copies made by PrepareSATGeometry
            /// carry no tag.
            /// </summary>
            private System.IO.MemoryStream m_SATData = null;
            /// <summary>
            /// CAD3DLibrary connection opened in InitConverter. PublishDirectory uses it to create
            /// an object record for each subfolder, and Disconnect closes it.
            /// </summary>
            CAD3DLibrary m_DB = null;

            /// <summary>
            /// Publisher for files, elements and graphics. It is created and connected in
            /// InitConverter, and its Connect result becomes m_UserId.
            /// </summary>
            private MSDbPublisher m_publisher;
            /// <summary>
            /// Shared progress window. It must exist before the file, SAT and mesh methods run,
            /// because they set its text, step its bar and show or hide it.
            /// </summary>
            private ProgressForm m_ProgressForm;
            /// <summary>
            /// Mode read by PrepareSATGeometry. It is a separate value from the PublicationMode
            /// property used by ConvertAssembly and from m_PubOptsForm.PublicationMode used by the
            /// face methods.
            /// </summary>
            private PublicationMode m_PubMode;
            /// <summary>
            /// Maps an occurrence path name to its SAT file name in the temp folder. The path name
            /// is the occurrence name followed by each parent's name, joined with "-".
            /// PrepareSATGeometry creates it anew for each pass, and ConvertAssembly looks names up
            /// in it. Hashtable.Add throws on a repeated name.
            /// </summary>
            private Hashtable m_SATNames;

            /// <summary>
            /// Occurrences chosen for SelectedElements mode. When it is null or empty,
            /// PrepareSATGeometry returns without exporting anything for that mode.
            /// </summary>
            List<Inventor.ComponentOccurrence> m_ObjectsToPub;

        #endregion // Fields


        #region Constants

            /// <summary>
            /// Tag that ConvertAssembly and ConvertPart(PartDocument) encode as UTF-16 and write at
            /// the start of m_SATData, ahead of the SAT file bytes.
            /// </summary>
            private const string LOW_DETAILED_MESH_ACIS_SAT_STR = "ACIS_ZIP";

        #endregion // Constants


        #region CommandProperties

            public Inventor.Application InventorApplication
            {
                get { return m_inventorApplication; }
                set { m_inventorApplication = value; }
            }

            /// <summary>
            /// Private mode, separate from m_PubMode. InitConverter sets it to ModelAsObject, and
            /// ConvertAssembly checks it for AssemblyAsObject to decide whether subassemblies
            /// become single elements.
            /// </summary>
            private PublicationMode PublicationMode { get; set; }

        #endregion // CommandProperties


        /// <summary>
        /// Opens both database connections from one set of credentials. The publisher connects
        /// first and gives m_UserId. The CAD3DLibrary then connects with OS authentication when
        /// Password is the empty string, and with a DBMS login otherwise, so a null password takes
        /// the DBMS branch. Any exception is shown in a message box and swallowed, so the method
        /// can return with only some fields set.
        /// </summary>
        private void InitConverter(string ServerName, string DBName, string UserName, string Password, string DbProvider, string CoordGridName)
        {
            try
            {
                // Makes the folder of the running assembly the process's current directory, so
                // relative paths opened later resolve against it.
                System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                MSDbPublish.DBPlatform platform;
                // Only the exact, case-sensitive string "MSSQL" selects DBPlatform.MSSQL; any
                // other value, null included, selects DBPlatform.Oracle.
                if (DbProvider == "MSSQL")
                    platform = DBPlatform.MSSQL;
                else
                    platform = DBPlatform.Oracle;

                m_publisher = new MSDbPublisher();

                // Connect returns the user id, and the grid name is stored only when that id is
                // not -1.
                m_UserId = m_publisher.Connect(ServerName, DBName, UserName, Password, platform, CoordGridName);
                if (m_UserId != -1)
                    if (CoordGridName != null)
                        m_CoordGridName = CoordGridName;
                // Sets the property, not m_PubMode, so the mode PrepareSATGeometry reads is not
                // changed here.
                PublicationMode = PublicationMode.ModelAsObject;

                // Creates the shared mesh that ConvertAssembly fills for subassemblies. Clear
                // leaves it empty, so IsEmpty holds until triangles are added.
                m_Mesh = new CSMesh();
                m_Mesh.Clear();

                // Устанавливаем соединение с библиотекой CADLIB.Project
                m_DB = new CAD3DLibrary();
                DbConnectParameters DbConParams = null;
                    // For example, Password "" gives OS-authenticated parameters built without the
                    // user name, while "abc" gives DBMS parameters with UserName and Password.
                    // Both branches set the same minimum-version and timeout options.
                    if (Password == "")
                    {
                        DbConParams = DbConnectParameters.CreateWithOSAuth(true, EServerType.SystemDefault, ServerName, DBName);
                        DbConParams.UseMinimumDbVersion = true;
                        DbConParams.ConnectTimeout = new TimeSpan(0);
                    }
                    else
                    {
                        DbConParams = DbConnectParameters.CreateWithDbmsAuth(true, EServerType.SystemDefault, ServerName, DBName, UserName, Password);
                        DbConParams.UseMinimumDbVersion = true;
                        DbConParams.ConnectTimeout = new TimeSpan(0);
                    }

                    // Runs after the publisher has connected, so if this call throws, m_publisher
                    // stays connected while m_DB does not.
                    m_DB.Connect(DbConParams);
            }

            catch (Exception e)
            {
                // The error is only shown and callers get no signal, so later calls may find m_DB
                // not connected.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Closes the CADLib library first and then the publisher. Both must have been created by
        /// InitConverter. PublishDrawings calls this at its end.
        /// </summary>
        private void Disconnect()
        {
            m_DB.Disconnect(true, true);
            m_publisher.Disconnect();
        }

        /// <summary>
        /// Publishes every file in the document's folder tree and rebuilds the folder structure as
        /// object records under DocumentOwnerId. The bar's maximum counts all files recursively
        /// plus one for the commit. Skipped .lck files take no step, so the bar can stop short of
        /// the end. Unlike PublishInventorFiles, this method opens no transaction.
        /// </summary>
        private void PublishInvFilesWithStruc(Inventor.Document doc, int DocumentOwnerId)
        {
            string path = System.IO.Path.GetDirectoryName(doc.FullFileName);
            string[] FileArr = System.IO.Directory.GetFiles(path, "*.*", System.IO.SearchOption.AllDirectories);

            m_ProgressForm.progressBar1.Maximum = FileArr.Length + 1;
            m_ProgressForm.Text = "Публикация исходных файлов Inventor";
            m_ProgressForm.progressBar1.Value = 0;
            m_ProgressForm.Show();

            // The file count passed to BeginPublication includes the .lck files that
            // PublishDirectory later skips.
            m_publisher.BeginPublication(FileArr.Length);

            PublishDirectory(DocumentOwnerId, path);
            m_publisher.CommitPublication();
            m_ProgressForm.progressBar1.PerformStep();
            m_ProgressForm.BringToFront();


            m_ProgressForm.Hide();
        }

        /// <summary>
        /// Works depth-first. It publishes the files directly in Directory under idObject, then
        /// gives each subfolder a new object record under idObject and recurses with that record's
        /// id. Each file therefore sits under the record of the folder that holds it.
        /// </summary>
        private void PublishDirectory(int idObject, string Directory)
        {
            string[] FileArr = System.IO.Directory.GetFiles(Directory, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            string FileExt;
            for (int i = 0; i < FileArr.Length; i++)
            {
                FileExt = System.IO.Path.GetExtension(FileArr[i]);
                // The comparison is exact and case-sensitive, so files ending in ".LCK" are
                // published.
                if (FileExt == ".lck")
                    continue;

                m_publisher.PublishFile(idObject, FileArr[i], CADSystem.Inventor);
                m_ProgressForm.progressBar1.PerformStep();
                m_ProgressForm.BringToFront();

            }
            string[] DirecArr = System.IO.Directory.GetDirectories(Directory);
            for (int j = 0; j < DirecArr.Length; j++)
            {
                string objName;
                // Strips the parent path and its separator to keep only the subfolder's own name:
                // Directory "C:\A" and subfolder "C:\A\B" give "B". This depends on GetDirectories
                // returning paths that start with Directory exactly as it was given.
                objName = DirecArr[j].Substring(Directory.Length + 1);
                // The returned id becomes the parent of everything inside this subfolder.
                int id = m_DB.CreateObjectRecord(objName,1, idObject, 1, 1, m_DB.CurrentUser);
                PublishDirectory(id, DirecArr[j]);
            }

        }

        /// <summary>
        /// Publishes only drawing, assembly and part files from the document's folder tree, all
        /// flat under DocumentOwnerId, inside one transaction. The extension test is exact and
        /// lowercase, so ".IPT" is skipped. Every file found counts towards the bar's maximum, but
        /// only published files take a step.
        /// </summary>
        private void PublishInventorFiles(Inventor.Document doc, int DocumentOwnerId)
        {
            string path = System.IO.Path.GetDirectoryName(doc.FullFileName);
            string[] FileArr = System.IO.Directory.GetFiles(path, "*.*", System.IO.SearchOption.AllDirectories);

            m_ProgressForm.progressBar1.Maximum = FileArr.Length + 1;
            m_ProgressForm.Text = "Публикация исходных файлов Inventor";
            m_ProgressForm.progressBar1.Value = 0;
            m_ProgressForm.Show();

            m_publisher.BeginPublication(FileArr.Length);
            m_publisher.BeginTransaction();

            for (int i = 0; i < FileArr.Length; ++i)
            {
                string FileExt = System.IO.Path.GetExtension(FileArr[i]);

                if (FileExt == ".idw" || FileExt == ".iam" || FileExt == ".ipt")
                {
                    m_publisher.PublishFile(DocumentOwnerId, FileArr[i], CADSystem.Inventor);

                    m_ProgressForm.progressBar1.PerformStep();
                    m_ProgressForm.BringToFront();
                }
            }
            // The transaction commits before the publication does; PublishDrawings uses the same
            // order.
            m_publisher.CommitTransation();
            m_publisher.CommitPublication();
            m_ProgressForm.progressBar1.PerformStep();
            m_ProgressForm.BringToFront();
            m_ProgressForm.Hide();
        }

        /// <summary>
        /// Picks a rotation from the camera's up vector and sets the unit multipliers. 0.71 is
        /// about cos 45°, so the axis closest to "up" decides. The turns are 90° and 180°. Later
        /// checks override earlier ones when more than one matches.
        /// </summary>
        private void GetRotMatrixAndUnits(Inventor.Document Doc)
        {
            // When Y is up within 45° in either direction, the rotation is +90° about the X axis
            // through the origin.
            if ((m_inventorApplication.ActiveView.Camera.UpVector.Y >= .71) ||
                   (m_inventorApplication.ActiveView.Camera.UpVector.Y <= -.71))
            {
                m_RotMatrix = m_inventorApplication.TransientGeometry.CreateMatrix();
                m_BackRotMatrix = m_inventorApplication.TransientGeometry.CreateMatrix();

                Inventor.Vector Vec = m_inventorApplication.TransientGeometry.CreateVector(1, 0, 0);
                Inventor.Point Point = m_inventorApplication.TransientGeometry.CreatePoint(0, 0, 0);

                m_RotMatrix.SetToRotation(Math.PI / 2, Vec, Point);
                m_BackRotMatrix.SetToRotation(-Math.PI / 2, Vec, Point);
            }

            // When X is up, the rotation is +90° about Y. For example, the up vector (0.8, 0.6, 0)
            // passes only this check, because 0.6 is under 0.71.
            if ((m_inventorApplication.ActiveView.Camera.UpVector.X >= .71) ||
                   (m_inventorApplication.ActiveView.Camera.UpVector.X <= -.71))
            {
                m_RotMatrix = m_inventorApplication.TransientGeometry.CreateMatrix();
                m_BackRotMatrix = m_inventorApplication.TransientGeometry.CreateMatrix();

                Inventor.Vector Vec = m_inventorApplication.TransientGeometry.CreateVector(0, 1, 0);
                Inventor.Point Point = m_inventorApplication.TransientGeometry.CreatePoint(0, 0, 0);

                m_RotMatrix.SetToRotation(Math.PI / 2, Vec, Point);
                m_BackRotMatrix.SetToRotation(-Math.PI / 2, Vec, Point);
            }

            // Only a downward Z, with a component of −0.71 or less, gets a 180° turn about Y. A
            // camera with Z up matches none of the checks and leaves both matrices as they were.
            if (m_inventorApplication.ActiveView.Camera.UpVector.Z <= -.71)
            {
                m_RotMatrix = m_inventorApplication.TransientGeometry.CreateMatrix();
                m_BackRotMatrix = m_inventorApplication.TransientGeometry.CreateMatrix();

                Inventor.Vector Vec = m_inventorApplication.TransientGeometry.CreateVector(0, 1, 0);
                Inventor.Point Point = m_inventorApplication.TransientGeometry.CreatePoint(0, 0, 0);

                m_RotMatrix.SetToRotation(Math.PI, Vec, Point);
                m_BackRotMatrix.SetToRotation(-Math.PI, Vec, Point);
            }

            //Вычисление множителей для преобразования единиц измерения массы и длины в СПДС (мм, кг)
            UnitsOfMeasure uom = Doc.UnitsOfMeasure;

            // Units come from the document, not the camera. The switches below always set both
            // multipliers, whichever rotation branch ran.
            if (uom.LengthUnits == UnitsTypeEnum.kCentimeterLengthUnits)
                m_LengthMul = 10;

            // Example: a document in inches gives m_LengthMul = 25.4. Millimetres and any unlisted
            // unit give 1.
            switch (uom.LengthUnits)
            {
                case UnitsTypeEnum.kCentimeterLengthUnits:
                    m_LengthMul = 10;
                    break;

                case UnitsTypeEnum.kMeterLengthUnits:
                    m_LengthMul = 1000;
                    break;

                case UnitsTypeEnum.kFootLengthUnits:
                    m_LengthMul = 304.8F;
                    break;

                case UnitsTypeEnum.kInchLengthUnits:
                    m_LengthMul = 25.4F;
                    break;

                default:
                    m_LengthMul = 1;
                    break;
            }

            // For example, grams give 0.001, so a mass of 500 in document units becomes 0.5 kg;
            // unlisted units keep 1.
            switch (uom.MassUnits)
            {
                case UnitsTypeEnum.kGramMassUnits:
                    m_MassMul = 0.001F;
                    break;

                case UnitsTypeEnum.kKilogramMassUnits:
                    m_MassMul = 1;
                    break;

                case UnitsTypeEnum.kLbMassMassUnits:
                    m_MassMul = 0.454F;
                    break;

                case UnitsTypeEnum.kOunceMassUnits:
                    m_MassMul = 0.02835F;
                    break;

                default:
                    m_MassMul = 1;
                    break;
            }
        }

        /// <summary>
        /// For a single part, and only in ModelAsObject mode, exports the part to TEST.SAT in the
        /// temp folder and copies the bytes into m_SATData. The folder path is built by plain
        /// string concatenation with the undo path, which must therefore end with a separator.
        /// ConvertPart(PartDocument) reopens the same TEST.SAT when m_IsSATPublish is true.
        /// </summary>
        private void PrepareSATGeometry(Inventor.PartDocument partDoc)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it and files from earlier runs stay.
            System.IO.Directory.CreateDirectory(m_inventorApplication.FileOptions.UndoPath + "temp");

            // запись детали в SAT-файл
            if (m_PubMode == PublicationMode.ModelAsObject)
            {
                CreateSATFile(partDoc as Inventor.Document, m_inventorApplication.FileOptions.UndoPath + "temp\\", "TEST.SAT");
                System.IO.FileStream srcFile = new System.IO.FileStream(m_inventorApplication.FileOptions.UndoPath + "temp\\" + "TEST.SAT", System.IO.FileMode.Open);
                m_SATData = new System.IO.MemoryStream();

                // After the copy, the memory stream is left positioned at its end.
                srcFile.CopyTo(m_SATData);
                srcFile.Close();
            }
        }

        /// <summary>
        /// For an assembly, prepares SAT files for the mode held in m_PubMode. doc must be an
        /// assembly document, because otherwise the cast at the start gives null and the occurrence
        /// access throws. Every mode except ModelAsObject exports by changing visibility and adding
        /// temporary occurrences in the open assembly, then restoring it. The per-part and
        /// selection branches add those occurrences to the active document while exporting doc, so
        /// doc must be that active document.
        /// </summary>
        private void PrepareSATGeometry(Inventor.Document doc)
        {
            ComponentOccurrences Occ = (doc as AssemblyDocument).ComponentDefinition.Occurrences;

            System.IO.Directory.CreateDirectory(m_inventorApplication.FileOptions.UndoPath + "temp");
            // The whole assembly goes into one TEST.SAT, which is copied into m_SATData in the
            // same way as in the part overload.
            if (m_PubMode == PublicationMode.ModelAsObject) //публикация сборки как одного объекта
            {
                CreateSATFile(doc, m_inventorApplication.FileOptions.UndoPath + "temp\\", "TEST.SAT");
                System.IO.FileStream srcFile = new System.IO.FileStream(m_inventorApplication.FileOptions.UndoPath + "temp\\" + "TEST.SAT", System.IO.FileMode.Open);
                m_SATData = new MemoryStream();

                srcFile.CopyTo(m_SATData);
                srcFile.Close();
            }

            // Each unsuppressed top-level occurrence is exported alone. All of them are hidden,
            // then each one is shown just for its own export of the whole document. Its key is the
            // bare occurrence name, which equals the path name ConvertAssembly builds for a
            // top-level occurrence, since that occurrence has no parent.
            if (m_PubMode == PublicationMode.AssemblyAsObject) //публикация сборки как объекта по подсборкам
            {
                m_SATNames = new Hashtable();
                // One slot larger than Count because Inventor's occurrence collections are indexed
                // from 1; slot 0 is unused.
                bool[] WasVisible = new bool[Occ.Count + 1];

                for (int i = 1; i <= Occ.Count; i++)
                {
                    WasVisible[i] = Occ[i].Visible;
                    Occ[i].Visible = false;
                }
                for (int i = 1; i <= Occ.Count; i++)
                {
                    if (!Occ[i].Suppressed)
                    {
                        Occ[i].Visible = true;
                        // The file is named by the loop index, so a suppressed occurrence leaves a
                        // gap in the numbering: 1.SAT and 3.SAT when the second occurrence is
                        // suppressed.
                        CreateSATFile(doc, m_inventorApplication.FileOptions.UndoPath + "temp\\", i + ".SAT");
                        m_SATNames.Add(Occ[i].Name, i + ".SAT");
                        Occ[i].Visible = false;
                    }
                }
                // The final loop gives every top-level occurrence back the visibility it had.
                for (int i = 1; i <= Occ.Count; i++)
                {
                    Occ[i].Visible = WasVisible[i];
                }
            }

            // SetOccsVisible fills it with the parts that were already hidden before export, so
            // the final pass can leave them hidden.
            List<Inventor.ComponentOccurrence> InvisibleOccsList = new List<Inventor.ComponentOccurrence>();

            // Exports every part in the tree to its own numbered SAT file. It first hides all
            // parts, then lets GetSATForParts walk each top-level occurrence, then restores
            // visibility.
            if (m_PubMode == PublicationMode.PartAsObject) //публикация сборки как объекта по деталям
            {
                m_ProgressForm.Text = "Подготовка SAT-геометрии";
                m_ProgressForm.Show();
                m_SATNames = new Hashtable();
                #region Запись SAT-файлов деталей

                for (int i = 1; i <= Occ.Count; i++)
                {
                    SetOccsVisible(Occ[i], false, InvisibleOccsList);
                }
                m_SATIndex = 1;

                for (int i = 1; i <= Occ.Count; i++)
                {
                    // The list holds part occurrences only, so this test can skip a top-level part
                    // that was already hidden. GetSATForParts does not test deeper parts against
                    // the list.
                    if ((!Occ[i].Suppressed) && (!InvisibleOccsList.Contains(Occ[i])))
                        GetSATForParts(Occ[i], doc);
                }

                for (int i = 1; i <= Occ.Count; i++)
                {
                    SetOccsVisible(Occ[i], true, InvisibleOccsList);
                }

                #endregion
                m_ProgressForm.progressBar1.Value = 0;
                m_ProgressForm.Hide();
            }
            // Exports each selected, unsuppressed occurrence to its own numbered SAT file. All
            // parts of the assembly are hidden, so the temporary copy of the selected component is
            // the visible geometry in each export.
            if (m_PubMode == PublicationMode.SelectedElements)  //публикация компонентов сборки, выделенных пользователем
            {
                if ((m_ObjectsToPub == null) || (m_ObjectsToPub.Count == 0))
                    return;

                m_ProgressForm.Text = "Подготовка SAT-геометрии";
                m_ProgressForm.progressBar1.Maximum = m_ObjectsToPub.Count;
                m_ProgressForm.Show();
                m_SATNames = new Hashtable();
                #region
                for (int i = 1; i <= Occ.Count; i++)
                {
                    SetOccsVisible(Occ[i], false, InvisibleOccsList);
                }
                m_SATIndex = 1;
                foreach (var SelectedOcc in m_ObjectsToPub)
                {
                    if (SelectedOcc.Suppressed)
                        continue;


                    AssemblyDocument asmDoc = m_inventorApplication.ActiveDocument as AssemblyDocument;
                    // The temporary copy is placed with this newly created matrix rather than with
                    // the selected occurrence's own transformation.
                    Inventor.Matrix matr = m_inventorApplication.TransientGeometry.CreateMatrix();
                    // добавляет очередной объект из объектов, выделенных пользователем
                    Inventor.ComponentOccurrence newOcc = asmDoc.ComponentDefinition.Occurrences.Add(SelectedOcc.ReferencedDocumentDescriptor.ReferencedFileDescriptor.FullFileName, matr);
                    // создает SAT-файл добавленного объекта
                    CreateSATFile(doc, m_inventorApplication.FileOptions.UndoPath + "temp\\", m_SATIndex + ".SAT");
                    // Deleting the temporary occurrence right after its export returns the
                    // assembly to its earlier content.
                    newOcc.Delete();

                    #region (2) Добавление SAT-имени компонента в таблицу
                    string SATName = "";
                    Inventor.ComponentOccurrence Occ1 = SelectedOcc;
                    SATName = Occ1.Name;

                    // Builds the same path name that ConvertAssembly builds, so lookups match. For
                    // example, occurrence "Bolt:1" inside "Sub:2" gives "Bolt:1-Sub:2".
                    while (Occ1.ParentOccurrence != null)
                    {
                        SATName = SATName + "-" + Occ1.ParentOccurrence.Name;
                        Occ1 = Occ1.ParentOccurrence;
                    }
                    #endregion

                    // Unlike in GetSATForParts, a repeated path name is not caught here, so
                    // selecting the same occurrence twice makes Hashtable.Add throw.
                    m_SATNames.Add(SATName, m_SATIndex + ".SAT");
                    m_ProgressForm.progressBar1.PerformStep();
                    m_ProgressForm.BringToFront();

                    // The index grows once per exported selection; a suppressed selection skips
                    // both the export and the increment.
                    m_SATIndex++;
                }
                #endregion
                for (int i = 1; i <= Occ.Count; i++)
                {
                    SetOccsVisible(Occ[i], true, InvisibleOccsList);
                }
                m_ProgressForm.Hide();
            }
        }

        /// <summary>
        /// Works on part occurrences at any depth under Occ and leaves suppressed occurrences and
        /// their children alone. With Visible false it hides visible parts and adds already hidden
        /// parts to InvisibleOccsList. With Visible true it shows hidden parts that are not in that
        /// list. Example: with part A visible and part B hidden, the hiding pass adds B and hides
        /// A, and the showing pass makes A visible again while B stays hidden.
        /// </summary>
        private void SetOccsVisible(Inventor.ComponentOccurrence Occ, bool Visible, List<Inventor.ComponentOccurrence> InvisibleOccsList)
        {
            /// Вспомогательная функция, используемая в PrepareSATGeometry
            if (Occ.Suppressed)
                return;

            #region Если Occ - сборка
            if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
            {
                for (int j = 1; j <= Occ.SubOccurrences.Count; j++)
                {
                    if (Occ.SubOccurrences[j].Suppressed)
                        continue;
                    SetOccsVisible(Occ.SubOccurrences[j], Visible, InvisibleOccsList);
                }
            }
            #endregion

            #region Если Occ - часть
            if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
            {
                // The list check comes before the hide, so a part this pass hides is not mistaken
                // for one that was hidden before.
                if ((!Occ.Visible) && (!Visible))
                    InvisibleOccsList.Add(Occ);
                if ((Occ.Visible) && (!Visible))
                    Occ.Visible = false;
                // In the showing pass, the list is what separates parts this code hid from parts
                // hidden earlier, so it must be the list filled by the matching hiding pass.
                if ((!Occ.Visible) && (Visible))
                    if (!InvisibleOccsList.Contains(Occ))
                        Occ.Visible = true;
            }
            #endregion
        }

        /// <summary>
        /// Exports each unsuppressed part occurrence under Occ, at any depth, to its own SAT file.
        /// For each part, a temporary copy of its file is added to the active assembly at the
        /// identity matrix, the whole of doc is exported while the caller keeps the other parts
        /// hidden, and the copy is deleted. Each occurrence gets its own file even when several
        /// share one part file, so three occurrences of one bolt give three SAT files.
        /// </summary>
        private void GetSATForParts(Inventor.ComponentOccurrence Occ, Inventor.Document doc)
        {
            if (Occ.Suppressed)
                return;

            #region Если Occ - сборка
            if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
            {
                for (int j = 1; j <= Occ.SubOccurrences.Count; j++)
                {
                    if (Occ.SubOccurrences[j].Suppressed)
                        continue;
                    GetSATForParts(Occ.SubOccurrences[j], doc);
                }
            }
            #endregion

            #region Если Occ - деталь
            if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
            {
                AssemblyDocument asmDoc = m_inventorApplication.ActiveDocument as AssemblyDocument;
                Inventor.Matrix matr = m_inventorApplication.TransientGeometry.CreateMatrix();
                // The identity placement keeps the part in its own coordinate system in the
                // exported file.
                matr.SetToIdentity();
                //добавляем деталь вместо компонента
                Inventor.ComponentOccurrence newOcc = asmDoc.ComponentDefinition.Occurrences.Add(Occ.ReferencedDocumentDescriptor.ReferencedFileDescriptor.FullFileName, matr);
                // создаем SAT-файл добавленной детали
                CreateSATFile(doc, m_inventorApplication.FileOptions.UndoPath + "temp\\", m_SATIndex + ".SAT");

                #region (1) Добавление SAT-имени компонента в таблицу
                string SATName = "";
                Inventor.ComponentOccurrence Occ1 = Occ;
                SATName = Occ1.Name;

                while (Occ1.ParentOccurrence != null)
                {
                    SATName = SATName + "-" + Occ1.ParentOccurrence.Name;
                    Occ1 = Occ1.ParentOccurrence;
                }
                #endregion
                // A repeated path name makes Hashtable.Add throw. The catch shows that name and
                // skips the progress step, but the SAT file is already written and the index still
                // advances, so the file numbers stay in step with the exports.
                try
                {
                    m_SATNames.Add(SATName, m_SATIndex + ".SAT");
                    m_ProgressForm.progressBar1.PerformStep();
                    m_ProgressForm.BringToFront();
                }
                catch (Exception)
                {
                    MessageBox.Show(SATName);
                }
                newOcc.Delete();
                m_SATIndex++;
            }
            #endregion
        }

        /// <summary>
        /// Builds a CSElement with the next id from m_CurElId and with ObjName. When comDef is an
        /// assembly or part definition, it adds mass, volume and area parameters. It then publishes
        /// the element under ObjCategory with idSysStatus and returns the id the publisher gives,
        /// which callers pass to PublishCSMesh. Any other definition type gets an element with no
        /// parameters.
        /// </summary>
        private int PublishElement(ComponentDefinition comDef, string ObjName, string ObjCategory, int idSysStatus)
        {
            CSElement Element = new CSElement();
            Element.Name = ObjName;
            Element.Id = m_CurElId;
            m_CurElId++;
            // The two as-casts give at most one non-null definition, so at most one of the
            // parameter blocks below runs for a given comDef.
            AssemblyComponentDefinition asmDef = comDef as AssemblyComponentDefinition;
            PartComponentDefinition partDef = comDef as PartComponentDefinition;
            if (asmDef != null)
            {
                try
                {
                    // Mass, volume and area are stored as the API gives them, in kg, cubic cm and
                    // square cm whatever the document's units. Any failure to read a property
                    // stores "0" instead of aborting the element.
                    Element.AddParameter("Масса, кг", asmDef.MassProperties.Mass.ToString(), "Масса, кг");
                }
                catch (Exception)
                {
                    Element.AddParameter("Масса, кг", "0", "Масса, кг");
                }
                try
                {
                    Element.AddParameter("Объем, куб.см", asmDef.MassProperties.Volume.ToString(), "Объем, куб.см");
                }
                catch (Exception)
                {
                    Element.AddParameter("Объем, куб.см", "0", "Объем, куб.см");
                }
                try
                {
                    Element.AddParameter("Площадь поверхности, кв.см", asmDef.MassProperties.Area.ToString(), "Площадь поверхности, кв.см");
                }
                catch (Exception)
                {
                    Element.AddParameter("Площадь поверхности, кв.см", "0", "Площадь поверхности, кв.см");
                }

            }
            if (partDef != null)
            {
                try
                {
                    Element.AddParameter("Масса, кг", partDef.MassProperties.Mass.ToString(), "Масса, кг");
                }
                catch (Exception)
                {
                    Element.AddParameter("Масса, кг", "0", "Масса, кг");
                }
                try
                {
                    Element.AddParameter("Объем, куб.см", partDef.MassProperties.Volume.ToString(), "Объем, куб.см");
                }
                catch (Exception)
                {
                    Element.AddParameter("Объем, куб.см", "0", "Объем, куб.см");
                }
                try
                {
                    Element.AddParameter("Площадь поверхности, кв.см", partDef.MassProperties.Area.ToString(), "Площадь поверхности, кв.см");
                }
                catch (Exception)
                {
                    Element.AddParameter("Площадь поверхности, кв.см", "0", "Площадь поверхности, кв.см");
                }
            }
            // The publisher's id, not m_CurElId, is what links the element to its graphics.
            int id = m_publisher.PublishElement(Element, ObjCategory, idSysStatus);
            return id;
        }

        /// <summary>
        /// Wraps a single mesh and base point in one-item lists and publishes them for ObjectId
        /// together with the current m_SATData. The caller must have set m_SATData for this
        /// element; otherwise whatever stream was stored last, or null, is sent.
        /// </summary>
        private void PublishCSMesh(CSMesh mesh, CSVectorD3 ptBase, int ObjectId)
        {
            List<CSMesh> ListMesh = new List<CSMesh>(1);
            List<CSVectorD3> ListTransfVector = new List<CSVectorD3>(1);
            ListTransfVector.Add(ptBase);
            ListMesh.Add(mesh);

            m_publisher.PublishGraphics(ListMesh, ListTransfVector, ObjectId, -1, null, m_SATData);
        }

        /// <summary>
        /// Counts the surface bodies of top-level part occurrences, suppressed and hidden ones
        /// included. For subassemblies it counts visible, unsuppressed parts through CountParts
        /// instead of bodies. For example, a top-level part with two bodies plus a subassembly
        /// holding three visible parts adds 5. ObjCounter is added to, never reset.
        /// </summary>
        private void CountSurfaceBodies(ComponentOccurrences Occurrences, ref int ObjCounter)
        {
            IEnumerator EnumOccs = Occurrences.GetEnumerator();
            EnumOccs.Reset();

            while (EnumOccs.MoveNext())
            {
                Inventor.ComponentOccurrence Occ = EnumOccs.Current as Inventor.ComponentOccurrence;
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
                {
                    // Each successful MoveNext adds one, so bodies are counted without being read.
                    IEnumerator EnumSB = Occ.SurfaceBodies.GetEnumerator();

                    EnumSB.Reset();
                    while (EnumSB.MoveNext())
                        ObjCounter = ObjCounter + 1;
                }
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                    CountParts(Occ.Definition.Occurrences, ref ObjCounter);
            }
        }

        /// <summary>
        /// Adds one for each visible, unsuppressed part at any depth. A hidden or suppressed
        /// subassembly is skipped together with everything in it.
        /// </summary>
        private void CountParts(ComponentOccurrences Occurrences, ref int ObjCounter)
        {
            IEnumerator EnumOccs = Occurrences.GetEnumerator();
            EnumOccs.Reset();

            while (EnumOccs.MoveNext())
            {
                Inventor.ComponentOccurrence Occ = EnumOccs.Current as Inventor.ComponentOccurrence;
                if (Occ.Suppressed)
                    continue;
                if ((!Occ.Visible))
                    continue;

                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
                    ObjCounter = ObjCounter + 1;
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                    CountParts(Occ.Definition.Occurrences, ref ObjCounter);
            }
        }

        /// <summary>
        /// Walks the top-level occurrences and skips suppressed or hidden ones. Parts go to
        /// ConvertPart(Occ). In AssemblyAsObject mode each subassembly is merged into m_Mesh and
        /// published as one element. In other modes the one-argument enumerator overload walks it
        /// further, so its parts are converted one by one.
        /// </summary>
        private void ConvertAssembly(ComponentOccurrences assmbly)
        {
            IEnumerator EnumOccs = assmbly.GetEnumerator();
            EnumOccs.Reset();

            while (EnumOccs.MoveNext())
            {
                Inventor.ComponentOccurrence Occ = EnumOccs.Current as Inventor.ComponentOccurrence;

                if (Occ.Suppressed)
                    continue;
                if ((!Occ.Visible))
                    continue;

                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
                    ConvertPart(Occ);
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                {
                    // Uses the PublicationMode property set in InitConverter, not m_PubMode.
                    if (PublicationMode == PublicationMode.AssemblyAsObject)
                    {
                        // Clearing first keeps the previous subassembly's triangles out of this
                        // one's mesh.
                        m_Mesh.Clear();
                        ConvertAssembly(Occ.SubOccurrences, m_Mesh);

                        if (m_IsSATPublish)
                        {
                            // For a top-level occurrence ParentOccurrence is null, so the key is
                            // the bare name, which matches what the AssemblyAsObject pass of
                            // PrepareSATGeometry stored. That pass must have run so that the name
                            // is a key in m_SATNames.
                            string SATName = "";
                            Inventor.ComponentOccurrence occ = EnumOccs.Current as Inventor.ComponentOccurrence;
                            SATName = occ.Name;

                            while (occ.ParentOccurrence != null)
                            {
                                SATName = SATName + "-" + occ.ParentOccurrence.Name;
                                occ = occ.ParentOccurrence;
                            }
                            System.IO.FileStream srcFile = new System.IO.FileStream(m_inventorApplication.FileOptions.UndoPath + "temp\\" + m_SATNames[SATName], System.IO.FileMode.Open);
                            m_SATData = new System.IO.MemoryStream();

                            // Encoding.Unicode uses two bytes per character here, so the tag takes
                            // twice its length in bytes ahead of the SAT content.
                            byte[] Typebytes = System.Text.Encoding.Unicode.GetBytes(LOW_DETAILED_MESH_ACIS_SAT_STR);
                            m_SATData.Write(Typebytes, 0, Typebytes.Length);

                            srcFile.CopyTo(m_SATData);
                            srcFile.Close();
                        }
                        // A subassembly with no visible geometry gives no element and no progress
                        // step, and its SAT bytes stay in m_SATData until something replaces them.
                        if (!m_Mesh.IsEmpty)
                        {
                            int ElementId = PublishElement(Occ.Definition, Occ.Name, "Inventor Assembly", 1);
                            // The base point is the origin, so the coordinates taken from the
                            // faces are used as they are.
                            CSVectorD3 ptBase = new CSVectorD3(0, 0, 0);
                            PublishCSMesh(m_Mesh, ptBase, ElementId);
                            m_ProgressForm.progressBar1.PerformStep();
                            m_ProgressForm.BringToFront();
                        }
                    }
                    else
                        ConvertAssembly(Occ.SubOccurrences);
                }
            }
        }

        /// <summary>
        /// Converts each visible, unsuppressed part at any depth separately through
        /// ConvertPart(Occ); nothing is merged.
        /// </summary>
        private void ConvertAssembly(ComponentOccurrencesEnumerator assmbly)
        {
            IEnumerator EnumOccs = assmbly.GetEnumerator();
            EnumOccs.Reset();

            while (EnumOccs.MoveNext())
            {
                Inventor.ComponentOccurrence Occ = EnumOccs.Current as Inventor.ComponentOccurrence;

                if (Occ.Suppressed)
                    continue;
                if ((!Occ.Visible))
                    continue;

                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
                    ConvertPart(Occ);
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                    ConvertAssembly(Occ.SubOccurrences);
            }
        }

        /// <summary>
        /// Merges every visible, unsuppressed part at any depth under the enumerator into mesh; it
        /// is used for the sub-occurrences of a subassembly.
        /// </summary>
        private void ConvertAssembly(ComponentOccurrencesEnumerator assmbly, CSMesh mesh)
        {
            IEnumerator EnumOccs = assmbly.GetEnumerator();
            EnumOccs.Reset();

            while (EnumOccs.MoveNext())
            {
                Inventor.ComponentOccurrence Occ = EnumOccs.Current as Inventor.ComponentOccurrence;

                if (Occ.Suppressed)
                    continue;
                if ((!Occ.Visible))
                    continue;

                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
                    ConvertPart(Occ, mesh);
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                    ConvertAssembly(Occ.SubOccurrences, mesh);
            }
        }

        /// <summary>
        /// Does the same as the enumerator overload but starts from an occurrences collection. Both
        /// overloads exist because SubOccurrences and Occurrences are different Inventor types.
        /// </summary>
        private void ConvertAssembly(ComponentOccurrences assmbly, CSMesh mesh)
        {
            IEnumerator EnumOccs = assmbly.GetEnumerator();
            EnumOccs.Reset();

            while (EnumOccs.MoveNext())
            {
                Inventor.ComponentOccurrence Occ = EnumOccs.Current as Inventor.ComponentOccurrence;

                if (Occ.Suppressed)
                    continue;
                if ((!Occ.Visible))
                    continue;

                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
                    ConvertPart(Occ, mesh);
                if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                    ConvertAssembly(Occ.SubOccurrences, mesh);
            }
        }

        /// <summary>
        /// Adds the triangles of every surface body of one part occurrence to mesh and steps the
        /// progress bar. It repeats its callers' checks, so a direct call with an assembly, hidden
        /// or suppressed occurrence does nothing.
        /// </summary>
        public void ConvertPart(Inventor.ComponentOccurrence part, CSMesh mesh)
        {
            if (part.DefinitionDocumentType != DocumentTypeEnum.kPartDocumentObject)
                return;

            if (part.Suppressed)
                return;
            if ((!part.Visible))
                return;

            IEnumerator EnumSB = part.SurfaceBodies.GetEnumerator();
            EnumSB.Reset();

            while (EnumSB.MoveNext())
            {
                Inventor.SurfaceBody sbody = EnumSB.Current as Inventor.SurfaceBody;

                SurfaceBodyToCSMesh(sbody, mesh);
            }

            m_ProgressForm.progressBar1.PerformStep();
            m_ProgressForm.BringToFront();
        }

        /// <summary>
        /// Publishes a whole part document as one element. All its bodies go into a new mesh, and
        /// the SAT bytes are reloaded with the tag when m_IsSATPublish is true. The element is
        /// published to get its id, and the mesh is then published under that id. Each part takes
        /// two progress steps.
        /// </summary>
        public void ConvertPart(Inventor.PartDocument partDoc)
        {
            CSMesh mesh = new CSMesh();
            mesh.Clear();

            // Resets the shared colour state so that nothing from a previous document affects the
            // first face.
            colR = 0; colG = 0; colB = 0; material = null;
            IEnumerator EnumSB;

            PartComponentDefinition part = partDoc.ComponentDefinition;

            EnumSB = part.SurfaceBodies.GetEnumerator();
            EnumSB.Reset();

            while (EnumSB.MoveNext())
            {
                Inventor.SurfaceBody sbody = EnumSB.Current as Inventor.SurfaceBody;

                SurfaceBodyToCSMesh(sbody, mesh);
            }

            if (m_IsSATPublish)
            {
                // Reads the TEST.SAT written by PrepareSATGeometry in ModelAsObject mode, which
                // must have run for the file to exist.
                System.IO.FileStream srcFile = new System.IO.FileStream(m_inventorApplication.FileOptions.UndoPath + "temp\\" + "TEST.SAT", System.IO.FileMode.Open);
                m_SATData = new System.IO.MemoryStream();

                byte[] Typebytes = System.Text.Encoding.Unicode.GetBytes(LOW_DETAILED_MESH_ACIS_SAT_STR);
                m_SATData.Write(Typebytes, 0, Typebytes.Length);

                srcFile.CopyTo(m_SATData);
                srcFile.Close();
            }

            // The element is published before the mesh because PublishCSMesh needs its id.
            int ElementId = PublishElement(partDoc.ComponentDefinition as ComponentDefinition, partDoc.DisplayName, "Inventor part", 1);
            m_ProgressForm.progressBar1.PerformStep();
            m_ProgressForm.BringToFront();

            CSVectorD3 ptBase = new CSVectorD3(0, 0, 0);
            PublishCSMesh(mesh, ptBase, ElementId);
            m_ProgressForm.progressBar1.PerformStep();
            m_ProgressForm.BringToFront();
        }

        /// <summary>
        /// Static, so every converter instance shares it. It holds the colour of the last face,
        /// from which the current material was built.
        /// </summary>
        private static byte colR = 0, colG = 0, colB = 0;

        /// <summary>
        /// The current material. The lookup at the end of each triangle compares against it, and
        /// both face methods overwrite it.
        /// </summary>
        private static CSMaterial material = null;

        /// <summary>
        /// Fallback tessellation that gives every face of the body one grey, opaque material; it
        /// runs when face colours cannot be read. For each face it reads the existing facets at the
        /// last tolerance listed, then appends each triangle's three vertices and one material
        /// index per triangle.
        /// </summary>
        private void SBToCSMeshWithoutColors(Inventor.SurfaceBody surfaceBody, CSMesh mesh)
        {
            if (!surfaceBody.Visible)
                return;
                IEnumerator EnumFaces = null;
                EnumFaces = surfaceBody.Faces.GetEnumerator();

                // Overwrites the shared static material, so afterwards the colour state holds this
                // grey material.
                material = new CSMaterial(130, 130, 130, 255);
                mesh.SetCurrentMaterial(material);
                EnumFaces.Reset();

                while (EnumFaces.MoveNext())
                {
                    Inventor.Face one_face = EnumFaces.Current as Inventor.Face;
                    FaceProxy OneFaceProxy = one_face as FaceProxy;
                    int VertexCount, TriangleCount;
                    double[] VertexCoords = new double[1];
                    double[] Normals = new double[1];
                    int[] TriangleIndices = new int[1];
                    int TessCount;
                    double[] tessTolerance = new double[1];
                    // Reads the native face, whose facets do not carry the occurrence's place in
                    // the assembly, only when the face is a proxy and the mode is neither
                    // AssemblyAsObject nor ModelAsObject. In every other case the face is read as
                    // given. The mode comes from m_PubOptsForm.
                    if (!(OneFaceProxy != null && m_PubOptsForm.PublicationMode != PublicationMode.AssemblyAsObject) || m_PubOptsForm.PublicationMode == PublicationMode.ModelAsObject)
                    {
                        // Only facets that already exist are read; a face with none gives
                        // TessCount 0, and indexing at −1 throws.
                        one_face.GetExistingFacetTolerances(out TessCount, out tessTolerance);
                        one_face.GetExistingFacets(tessTolerance[TessCount - 1], out VertexCount, out TriangleCount, out VertexCoords, out Normals, out TriangleIndices);
                    }
                    else
                    {
                        OneFaceProxy.NativeObject.GetExistingFacetTolerances(out TessCount, out tessTolerance);
                        OneFaceProxy.NativeObject.GetExistingFacets(tessTolerance[TessCount - 1], out VertexCount, out TriangleCount, out VertexCoords, out Normals, out TriangleIndices);
                    }

                    CSVector3 P1, P2, P3, N1, N2, N3;
                    for (int vertex = 0; vertex < TriangleCount; vertex++)
                    {
                        // Inventor's triangle indices are 1-based and each vertex has three
                        // doubles, so (index − 1) × 3 is the vertex's offset. For example, index 4
                        // gives offset 9 and reads elements 9, 10 and 11. Normals use the same
                        // offset.
                        int i = (TriangleIndices[vertex * 3] - 1) * 3;
                        // Facets are in the API's centimetres whatever the document's units, so
                        // coordinates are multiplied by 10 to give millimetres. For example, a
                        // raw 2.5 becomes 25.
                        P1.x = (float)VertexCoords[i] * 10;
                        N1.x = (float)Normals[i];
                        P1.y = (float)VertexCoords[i + 1] * 10;
                        N1.y = (float)Normals[i + 1];
                        P1.z = (float)VertexCoords[i + 2] * 10;
                        N1.z = (float)Normals[i + 2];

                        i = (TriangleIndices[vertex * 3 + 1] - 1) * 3;
                        P2.x = (float)VertexCoords[i] * 10;
                        N2.x = (float)Normals[i];
                        P2.y = (float)VertexCoords[i + 1] * 10;
                        N2.y = (float)Normals[i + 1];
                        P2.z = (float)VertexCoords[i + 2] * 10;
                        N2.z = (float)Normals[i + 2];

                        i = (TriangleIndices[vertex * 3 + 2] - 1) * 3;
                        P3.x = (float)VertexCoords[i] * 10;
                        N3.x = (float)Normals[i];
                        P3.y = (float)VertexCoords[i + 1] * 10;
                        N3.y = (float)Normals[i + 1];
                        P3.z = (float)VertexCoords[i + 2] * 10;
                        N3.z = (float)Normals[i + 2];

                        // Vertices are added as P3, P2, P1, the reverse of the facet order, which
                        // flips the winding of each triangle. AddVertex returns the index that is
                        // stored in mesh.Index.
                        mesh.Index.Add(mesh.AddVertex(new CSVertexCompressed(P3, N3)));
                        mesh.Index.Add(mesh.AddVertex(new CSVertexCompressed(P2, N2)));
                        mesh.Index.Add(mesh.AddVertex(new CSVertexCompressed(P1, N1)));

                        // One material index is stored per triangle. FindIndex gives −1 when no
                        // equal material is in mesh.Materials, and the ushort cast turns that into
                        // 65535. The code therefore relies on SetCurrentMaterial having put the
                        // material there.
                        mesh.MaterialIndex.Add((ushort)(mesh.Materials.FindIndex(delegate(CSMaterial m) { return m.CompareTo(material) == 0; })));
                    }
                }
        }

        /// <summary>
        /// Tessellates a body with one material per run of equally coloured faces, pairing each
        /// face with the colour at the same position in GetFaceColors. The loop stops when either
        /// the faces or the colours run out, so any faces beyond the colour count are skipped.
        /// </summary>
        private void SBToCSMeshWithColors(Inventor.SurfaceBody surfaceBody, CSMesh mesh)
        {
            if (!surfaceBody.Visible)
                return;

            // The colour state is static and shared, so it is reset at the start of each body,
            // and the body's first face always sets its material, black included.
            colR = 0;
            colG = 0;
            colB = 0;
            material = null;

            IEnumerator EnumFaces = null, EnumFaceColors = null;

            EnumFaces = surfaceBody.Faces.GetEnumerator();
            EnumFaceColors = surfaceBody.GetFaceColors().GetEnumerator();

            EnumFaceColors.Reset();
            EnumFaces.Reset();

            while (EnumFaces.MoveNext() && EnumFaceColors.MoveNext())
            {
                Inventor.Color color = EnumFaceColors.Current as Inventor.Color;
                Inventor.Face one_face = EnumFaces.Current as Inventor.Face;
                FaceProxy OneFaceProxy = one_face as FaceProxy;
                int VertexCount, TriangleCount;
                double[] VertexCoords = new double[1];
                double[] Normals = new double[1];
                int[] TriangleIndices = new int[1];
                int TessCount;
                double[] tessTolerance = new double[1];

                // A new material is made for the body's first face and when the colour differs
                // from the previous face. Runs of same-coloured faces share one material, so the
                // lookup at the end of the triangle loop finds it.
                if ((material == null) || (colR != color.Red) || (colG != color.Green) || (colB != color.Blue))
                {
                    colR = color.Red;
                    colG = color.Green;
                    colB = color.Blue;
                    material = new CSMaterial(colR, colG, colB);
                    mesh.SetCurrentMaterial(material);
                }

                // Same choice between the proxy face and its native face as in
                // SBToCSMeshWithoutColors; keep the two conditions identical.
                if (!(OneFaceProxy != null && m_PubOptsForm.PublicationMode != PublicationMode.AssemblyAsObject) || m_PubOptsForm.PublicationMode == PublicationMode.ModelAsObject)
                {
                    one_face.GetExistingFacetTolerances(out TessCount, out tessTolerance);
                    one_face.GetExistingFacets(tessTolerance[TessCount - 1], out VertexCount, out TriangleCount, out VertexCoords, out Normals, out TriangleIndices);
                }
                else
                {
                    OneFaceProxy.NativeObject.GetExistingFacetTolerances(out TessCount, out tessTolerance);
                    OneFaceProxy.NativeObject.GetExistingFacets(tessTolerance[TessCount - 1], out VertexCount, out TriangleCount, out VertexCoords, out Normals, out TriangleIndices);
                }

                CSVector3 P1, P2, P3, N1, N2, N3;
                for (int vertex = 0; vertex < TriangleCount; vertex++)
                {
                    int i = (TriangleIndices[vertex * 3] - 1) * 3;
                    // Scaled by 10 from centimetres to millimetres, the same as in the
                    // colourless path, so both paths give the same geometry.
                    P1.x = (float)VertexCoords[i] * 10;
                    N1.x = (float)Normals[i];
                    P1.y = (float)VertexCoords[i + 1] * 10;
                    N1.y = (float)Normals[i + 1];
                    P1.z = (float)VertexCoords[i + 2] * 10;
                    N1.z = (float)Normals[i + 2];

                    i = (TriangleIndices[vertex * 3 + 1] - 1) * 3;
                    P2.x = (float)VertexCoords[i] * 10;
                    N2.x = (float)Normals[i];
                    P2.y = (float)VertexCoords[i + 1] * 10;
                    N2.y = (float)Normals[i + 1];
                    P2.z = (float)VertexCoords[i + 2] * 10;
                    N2.z = (float)Normals[i + 2];

                    i = (TriangleIndices[vertex * 3 + 2] - 1) * 3;
                    P3.x = (float)VertexCoords[i] * 10;
                    N3.x = (float)Normals[i];
                    P3.y = (float)VertexCoords[i + 1] * 10;
                    N3.y = (float)Normals[i + 1];
                    P3.z = (float)VertexCoords[i + 2] * 10;
                    N3.z = (float)Normals[i + 2];

                    mesh.Index.Add(mesh.AddVertex(new CSVertexCompressed(P3, N3)));
                    mesh.Index.Add(mesh.AddVertex(new CSVertexCompressed(P2, N2)));
                    mesh.Index.Add(mesh.AddVertex(new CSVertexCompressed(P1, N1)));

                    // This is the same lookup as in the colourless path; here material is the one
                    // built for the current run of colour.
                    mesh.MaterialIndex.Add((ushort)(mesh.Materials.FindIndex(delegate(CSMaterial m) { return m.CompareTo(material) == 0; })));
                }
            }
        }

        /// <summary>
        /// Chooses the tessellation for a body. If GetFaceColors or anything in the coloured pass
        /// throws, the body goes through the colourless pass instead. Hidden bodies are skipped
        /// before either pass runs, and an exception inside the colourless pass reaches the caller.
        /// </summary>
        private void SurfaceBodyToCSMesh(Inventor.SurfaceBody surfaceBody, CSMesh mesh)
        {
            if (!surfaceBody.Visible)
                return;

            try
            {
                // The enumerator is not used; the call decides the path by whether it throws.
                IEnumerator EnumFaceColors = surfaceBody.GetFaceColors().GetEnumerator();
                SBToCSMeshWithColors(surfaceBody, mesh);
            }
            catch (Exception)
            {
                SBToCSMeshWithoutColors(surfaceBody, mesh);
            }


        }

        /// <summary>
        /// Calls SaveSheetToDWG with the temp folder, then publishes every file found there under
        /// DocOwnerId in one transaction. Afterwards it deletes those files and the folder and
        /// closes both connections. Files left there earlier, such as SAT files, are published and
        /// deleted as well. The bar's maximum is the file count plus 3: one step on show, one per
        /// file, one after the commit and one after clean-up.
        /// </summary>
        private void PublishDrawings(Inventor.Document doc, int DocOwnerId)
        {
            System.IO.Directory.CreateDirectory(m_inventorApplication.FileOptions.UndoPath + "temp");

            SaveSheetToDWG(doc, m_inventorApplication.FileOptions.UndoPath + "temp\\");

            string[] FileArr = Directory.GetFiles(m_inventorApplication.FileOptions.UndoPath + "temp\\");

            ProgressForm ProgrForm = new ProgressForm();
            ProgrForm.Text = "Публикация чертежей";
            ProgrForm.progressBar1.Minimum = 0;
            ProgrForm.progressBar1.Step = 1;
            ProgrForm.progressBar1.Maximum = FileArr.Length + 3;
            ProgrForm.Show();
            ProgrForm.progressBar1.PerformStep();
            ProgrForm.BringToFront();

            m_publisher.BeginTransaction();

            for (int i = 0; i < FileArr.Length; i++)
            {
                m_publisher.PublishFile(DocOwnerId, FileArr[i], CADSystem.Inventor);
                ProgrForm.progressBar1.PerformStep();
                ProgrForm.BringToFront();
            }
            m_publisher.CommitTransation();
            m_publisher.CommitPublication();
            ProgrForm.progressBar1.PerformStep();
            ProgrForm.BringToFront();

            for (int i = 0; i < FileArr.Length; i++)
                System.IO.File.Delete(FileArr[i]);

            // Directory.Delete without recursion needs the folder to be empty, so a subfolder
            // inside temp makes it throw.
            Directory.Delete(m_inventorApplication.FileOptions.UndoPath + "temp");
            ProgrForm.progressBar1.PerformStep();
            ProgrForm.BringToFront();
            // Both connections close here, so this has to be the last publishing call the
            // converter makes.
            Disconnect();
            ProgrForm.Hide();
            ProgrForm.Dispose();



        }

        /// <summary>
        /// Applies RotMatr recursively to every part occurrence, after each part's own
        /// transformation, so the parts keep their places relative to each other.
        /// </summary>
        private void RotateAssm(Inventor.ComponentOccurrence Occ, Inventor.Matrix RotMatr)
        {
            if (Occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
            {
                // Loops up to the sub-occurrence count but recurses into Definition.Occurrences,
                // the occurrences of the subassembly's own definition.
                for (int i = 1; i <= Occ.SubOccurrences.Count; i++)
                    RotateAssm(Occ.Definition.Occurrences[i], RotMatr);
            }
            if (Occ.DefinitionDocumentType == DocumentTypeEnum.kPartDocumentObject)
            {
                Inventor.Matrix Matr = Occ.Transformation;
                // Assigning the transformed matrix back to Transformation is what moves the
                // occurrence.
                Matr.TransformBy(RotMatr);
                Occ.Transformation = Matr;
            }
        }
    }
}
