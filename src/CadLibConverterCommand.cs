using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FLib;
using Inventor;
using ModelStudio.Graphics3D;

namespace InventorToCADLib
{
    partial class CadLibConverter
    {
        /// <summary>
        /// The publish command: asks for the options, then publishes the active document by its
        /// type and the chosen mode.
        /// </summary>
        public void Execute()
        {
            PubOptsForm pubOptsForm = new PubOptsForm();
            if (pubOptsForm.ShowDialog() != DialogResult.OK)
                return;

            InitConverter(pubOptsForm.ServerName, pubOptsForm.DBName, pubOptsForm.UserName, pubOptsForm.Password, pubOptsForm.DbProvider, pubOptsForm.CoordGridName);
            if (m_UserId == -1)
            {
                MessageBox.Show("Не удалось подключиться к базе данных CADLib. Публикация отменена.");
                return;
            }

            Inventor.Document doc = m_inventorApplication.ActiveDocument;
            m_PubOptsForm = pubOptsForm;
            // SAT geometry of a part document is prepared only in this mode.
            m_PubMode = doc is PartDocument ? PublicationMode.ModelAsObject : pubOptsForm.PublicationMode;
            PublicationMode = m_PubMode;
            m_IsSATPublish = pubOptsForm.IsSATPublish;
            m_ProgressForm = new ProgressForm();
            m_ProgressForm.Text = "Публикация модели";
            GetRotMatrixAndUnits(doc);

            // The document's own record owns its files.
            int DocumentOwnerId = m_DB.CreateObjectRecord(doc.DisplayName, 1, 0, 1, 1, m_DB.CurrentUser);

            if (doc is PartDocument)
            {
                if (m_IsSATPublish)
                    PrepareSATGeometry(doc as PartDocument);
                m_ProgressForm.progressBar1.Maximum = 2;
                m_ProgressForm.Show();
                m_publisher.BeginPublication(1);
                ConvertPart(doc as PartDocument);
                m_publisher.CommitPublication();
                m_ProgressForm.Hide();
            }

            if (doc is AssemblyDocument)
            {
                AssemblyDocument asmDoc = doc as AssemblyDocument;
                ComponentOccurrences occurrences = asmDoc.ComponentDefinition.Occurrences;
                m_ObjectsToPub = asmDoc.SelectSet.OfType<Inventor.ComponentOccurrence>().ToList();
                if (m_IsSATPublish)
                    PrepareSATGeometry(doc);

                m_PartsNumber = 0;
                CountParts(occurrences, ref m_PartsNumber);
                m_ProgressForm.Text = "Публикация модели";
                m_ProgressForm.progressBar1.Maximum = m_PartsNumber;
                m_ProgressForm.progressBar1.Value = 0;
                m_ProgressForm.Show();
                m_publisher.BeginPublication(m_PartsNumber);

                if (m_PubMode == PublicationMode.ModelAsObject)
                {
                    m_Mesh.Clear();
                    ConvertAssembly(occurrences, m_Mesh);
                    if (m_IsSATPublish)
                        m_SATData = ReadSATData("TEST.SAT");
                    int ElementId = PublishElement(asmDoc.ComponentDefinition, doc.DisplayName, "Inventor Assembly", 1);
                    PublishCSMesh(m_Mesh, new CSVectorD3(0, 0, 0), ElementId);
                }
                if (m_PubMode == PublicationMode.AssemblyAsObject || m_PubMode == PublicationMode.PartAsObject)
                    ConvertAssembly(occurrences);
                if (m_PubMode == PublicationMode.SelectedElements)
                    foreach (Inventor.ComponentOccurrence occ in m_ObjectsToPub)
                        ConvertPart(occ);

                m_publisher.CommitPublication();
                m_ProgressForm.Hide();
            }

            if (pubOptsForm.IsFilesPublish)
            {
                if (pubOptsForm.IsKeepFolderStructure)
                    PublishInvFilesWithStruc(doc, DocumentOwnerId);
                else
                    PublishInventorFiles(doc, DocumentOwnerId);
            }

            // PublishDrawings disconnects when it is done.
            if (doc is DrawingDocument)
                PublishDrawings(doc, DocumentOwnerId);
            else
                Disconnect();
        }

        /// <summary>
        /// Publishes one part occurrence as an element with its mesh. In part and selected modes
        /// the faces are read in part space, so the mesh is placed at the occurrence's translation.
        /// </summary>
        public void ConvertPart(Inventor.ComponentOccurrence part)
        {
            CSMesh mesh = new CSMesh();
            ConvertPart(part, mesh);
            if (mesh.IsEmpty)
                return;

            if (m_IsSATPublish)
            {
                // The same key as in PrepareSATGeometry: name, then each parent name after "-".
                string SATName = part.Name;
                for (Inventor.ComponentOccurrence occ = part; occ.ParentOccurrence != null; occ = occ.ParentOccurrence)
                    SATName = SATName + "-" + occ.ParentOccurrence.Name;
                m_SATData = ReadSATData((string)m_SATNames[SATName]);
            }

            int ElementId = PublishElement(part.Definition, part.Name, "Inventor part", 1);
            CSVectorD3 ptBase = new CSVectorD3(0, 0, 0);
            if (PublicationMode == PublicationMode.PartAsObject || PublicationMode == PublicationMode.SelectedElements)
            {
                Inventor.Vector translation = part.Transformation.Translation;
                ptBase = new CSVectorD3(translation.X * 10, translation.Y * 10, translation.Z * 10);
            }
            PublishCSMesh(mesh, ptBase, ElementId);
        }

        /// <summary>
        /// Reads a SAT file of the temp folder behind the "ACIS_ZIP" marker.
        /// </summary>
        private System.IO.MemoryStream ReadSATData(string fileName)
        {
            System.IO.MemoryStream data = new System.IO.MemoryStream();
            byte[] Typebytes = System.Text.Encoding.Unicode.GetBytes(LOW_DETAILED_MESH_ACIS_SAT_STR);
            data.Write(Typebytes, 0, Typebytes.Length);
            using (System.IO.FileStream srcFile = new System.IO.FileStream(m_inventorApplication.FileOptions.UndoPath + "temp\\" + fileName, System.IO.FileMode.Open))
                srcFile.CopyTo(data);
            return data;
        }

        /// <summary>
        /// Saves a copy of the document as SAT.
        /// </summary>
        private void CreateSATFile(Inventor.Document doc, string folder, string fileName)
        {
            doc.SaveAs(folder + fileName, true);
        }

        /// <summary>
        /// Saves a copy of the drawing as DWG, named after the document.
        /// </summary>
        private void SaveSheetToDWG(Inventor.Document doc, string folder)
        {
            doc.SaveAs(folder + System.IO.Path.GetFileNameWithoutExtension(doc.FullFileName) + ".dwg", true);
        }
    }
}
