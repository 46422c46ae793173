// Small working replacement of the CADLib libraries (MSDbPublish, CSProject3D, ModelStudio.Graphics3D,
// LightweightDataAccess, CADLibKernel, CSAppServices, FLib), which can't be had here, with only the
// members the add-in calls. The database server is a folder, <ServerName>/<DBName>, holding
// users.txt (a user name a line) and tab-separated records: objects.txt (id, parent id, name,
// category or kind), parameters.txt (object id, name, value, caption), files.txt (object id, file
// name, CAD system) with copies in files/<object id>/, and graphics/<object id>.txt (base point,
// then a triangle a line: three vertices and the material colour) with graphics/<object id>.sat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ModelStudio.Graphics3D;
using FLib;
using CADLibKernel;
using LightweightDataAccess;
using CSAppServices;

namespace ModelStudio.Graphics3D
{
    public struct CSVector3
    {
        public float x, y, z;
    }

    public struct CSVertexCompressed
    {
        public CSVector3 Position, Normal;

        public CSVertexCompressed(CSVector3 Position, CSVector3 Normal) { this.Position = Position; this.Normal = Normal; }
    }

    public class CSMaterial : IComparable<CSMaterial>
    {
        public byte R, G, B, A;

        public CSMaterial(byte R, byte G, byte B, byte A = 255) { this.R = R; this.G = G; this.B = B; this.A = A; }

        public int CompareTo(CSMaterial other)
        {
            return ((R << 24) | (G << 16) | (B << 8) | A).CompareTo((other.R << 24) | (other.G << 16) | (other.B << 8) | other.A);
        }
    }

    /// <summary>
    /// An indexed triangle mesh: three Index entries and one MaterialIndex entry a triangle.
    /// </summary>
    public class CSMesh
    {
        public List<CSVertexCompressed> Vertices = new List<CSVertexCompressed>();
        public List<int> Index = new List<int>();
        public List<ushort> MaterialIndex = new List<ushort>();
        public List<CSMaterial> Materials = new List<CSMaterial>();
        private Dictionary<CSVertexCompressed, int> known = new Dictionary<CSVertexCompressed, int>();

        public bool IsEmpty { get { return Index.Count == 0; } }

        public void Clear()
        {
            Vertices.Clear(); Index.Clear(); MaterialIndex.Clear(); Materials.Clear(); known.Clear();
        }

        /// <summary>
        /// Returns the index of the vertex, adding it unless an equal one is there.
        /// </summary>
        public int AddVertex(CSVertexCompressed Vertex)
        {
            int index;
            if (!known.TryGetValue(Vertex, out index))
            {
                index = Vertices.Count;
                Vertices.Add(Vertex);
                known.Add(Vertex, index);
            }
            return index;
        }

        /// <summary>
        /// Adds the material once; equal materials share one entry.
        /// </summary>
        public void SetCurrentMaterial(CSMaterial Material)
        {
            if (Materials.FindIndex(m => m.CompareTo(Material) == 0) < 0)
                Materials.Add(Material);
        }
    }
}

namespace FLib
{
    public struct CSVectorD3
    {
        public double x, y, z;

        public CSVectorD3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    }
}

namespace CADLibKernel
{
    public class CSElement
    {
        public string Name;
        public int Id;
        internal List<string[]> Parameters = new List<string[]>();

        public void AddParameter(string Name, string Value, string Caption)
        {
            Parameters.Add(new string[] { Name, Value, Caption });
        }
    }
}

namespace CSAppServices
{
    public enum CADSystem { Inventor }

    /// <summary>
    /// The folder that stands for a database, and the ids that its records share.
    /// </summary>
    internal static class FolderDatabase
    {
        private static Dictionary<string, int> lastIds = new Dictionary<string, int>();

        /// <summary>
        /// The 1-based line of the user in users.txt, or -1.
        /// </summary>
        internal static int UserId(string folder, string userName)
        {
            string users = Path.Combine(folder, "users.txt");
            int line = File.Exists(users) ? Array.IndexOf(File.ReadAllLines(users), userName) + 1 : 0;
            return line > 0 ? line : -1;
        }

        /// <summary>
        /// Every id goes through here, so objects.txt is read only for a folder's first id.
        /// </summary>
        internal static int NextId(string folder)
        {
            int last;
            if (!lastIds.TryGetValue(folder, out last))
            {
                string objects = Path.Combine(folder, "objects.txt");
                last = File.Exists(objects) ? File.ReadAllLines(objects).Select(l => int.Parse(l.Split('\t')[0])).DefaultIfEmpty(0).Max() : 0;
            }
            lastIds[folder] = last + 1;
            return last + 1;
        }

        internal static void Append(string folder, string file, params object[] fields)
        {
            File.AppendAllText(Path.Combine(folder, file), string.Join("\t", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture))) + "\n");
        }
    }
}

namespace LightweightDataAccess
{
    public enum EServerType { SystemDefault }

    public class DbConnectParameters
    {
        internal string Server, Database, UserName;
        public bool UseMinimumDbVersion;
        public TimeSpan ConnectTimeout;

        public static DbConnectParameters CreateWithOSAuth(bool Pooling, EServerType ServerType, string Server, string Database)
        {
            return new DbConnectParameters { Server = Server, Database = Database };
        }

        public static DbConnectParameters CreateWithDbmsAuth(bool Pooling, EServerType ServerType, string Server, string Database, string UserName, string Password)
        {
            return new DbConnectParameters { Server = Server, Database = Database, UserName = UserName };
        }
    }
}

namespace CSProject3D
{
    /// <summary>
    /// The library's own connection: object records are written at once.
    /// </summary>
    public class CAD3DLibrary
    {
        private string folder;

        public int CurrentUser { get; private set; }

        /// <summary>
        /// Throws when the database folder is missing, or when a DBMS login is not in users.txt;
        /// OS authentication signs in as the system's user.
        /// </summary>
        public void Connect(DbConnectParameters Parameters)
        {
            folder = Path.Combine(Parameters.Server, Parameters.Database);
            if (!Directory.Exists(folder))
                throw new IOException("Не найдена база данных " + folder);
            CurrentUser = FolderDatabase.UserId(folder, Parameters.UserName ?? Environment.UserName);
            if (Parameters.UserName != null && CurrentUser == -1)
                throw new UnauthorizedAccessException("Ошибка входа пользователя " + Parameters.UserName);
        }

        public void Disconnect(bool ClearPool, bool Wait)
        {
            folder = null;
        }

        public int CreateObjectRecord(string Name, int Kind, int ParentId, int Status, int Version, int UserId)
        {
            int id = FolderDatabase.NextId(folder);
            FolderDatabase.Append(folder, "objects.txt", id, ParentId, Name, "object");
            return id;
        }
    }
}

namespace MSDbPublish
{
    public enum DBPlatform { MSSQL, Oracle }

    /// <summary>
    /// The publisher: ids are given at once, records are buffered and written at a commit;
    /// Disconnect drops what is not committed.
    /// </summary>
    public class MSDbPublisher
    {
        private string folder;
        private List<Action> pending = new List<Action>();

        /// <summary>
        /// Returns the user's id, or -1 when the database folder or the user is missing.
        /// </summary>
        public int Connect(string ServerName, string DBName, string UserName, string Password, DBPlatform Platform, string CoordGridName)
        {
            folder = Path.Combine(ServerName, DBName);
            return Directory.Exists(folder) ? FolderDatabase.UserId(folder, UserName) : -1;
        }

        public void Disconnect()
        {
            pending.Clear();
        }

        public void BeginPublication(int ObjectsCount) { }

        public void BeginTransaction() { }

        public void CommitTransation()
        {
            foreach (Action write in pending)
                write();
            pending.Clear();
        }

        public void CommitPublication()
        {
            CommitTransation();
        }

        public int PublishElement(CSElement Element, string Category, int Status)
        {
            int id = FolderDatabase.NextId(folder);
            List<string[]> parameters = Element.Parameters.ToList();
            string name = Element.Name, db = folder;
            pending.Add(() =>
            {
                FolderDatabase.Append(db, "objects.txt", id, 0, name, Category);
                foreach (string[] p in parameters)
                    FolderDatabase.Append(db, "parameters.txt", id, p[0], p[1], p[2]);
            });
            return id;
        }

        public void PublishFile(int ObjectId, string FileName, CADSystem System)
        {
            byte[] content = File.ReadAllBytes(FileName);
            string name = Path.GetFileName(FileName), db = folder;
            pending.Add(() =>
            {
                Directory.CreateDirectory(Path.Combine(db, "files", ObjectId.ToString()));
                File.WriteAllBytes(Path.Combine(db, "files", ObjectId.ToString(), name), content);
                FolderDatabase.Append(db, "files.txt", ObjectId, name, System);
            });
        }

        /// <summary>
        /// Writes each mesh after its base point; SATData, when given, is stored as it is.
        /// </summary>
        public void PublishGraphics(List<CSMesh> Meshes, List<CSVectorD3> BasePoints, int ObjectId, int LevelOfDetail, object Parameters, MemoryStream SATData)
        {
            List<string> lines = new List<string>();
            for (int m = 0; m < Meshes.Count; m++)
            {
                CSMesh mesh = Meshes[m];
                lines.Add(Format(BasePoints[m].x, BasePoints[m].y, BasePoints[m].z));
                for (int t = 0; t < mesh.MaterialIndex.Count; t++)
                {
                    CSMaterial c = mesh.Materials[mesh.MaterialIndex[t]];
                    lines.Add(string.Join("\t", Enumerable.Range(t * 3, 3).Select(i => mesh.Vertices[mesh.Index[i]].Position).Select(p => Format(p.x, p.y, p.z))) + "\t" + c.R + " " + c.G + " " + c.B);
                }
            }
            byte[] sat = SATData == null ? null : SATData.ToArray();
            string db = folder;
            pending.Add(() =>
            {
                Directory.CreateDirectory(Path.Combine(db, "graphics"));
                File.WriteAllLines(Path.Combine(db, "graphics", ObjectId + ".txt"), lines);
                if (sat != null)
                    File.WriteAllBytes(Path.Combine(db, "graphics", ObjectId + ".sat"), sat);
            });
        }

        private static string Format(double x, double y, double z)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", x, y, z);
        }
    }
}
