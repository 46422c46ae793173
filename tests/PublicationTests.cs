/*
 * Tests each publication job by building a fresh example model in a temporary folder, pressing the
 * add-in's button through Program.Press and reading the tab-separated records back from the
 * database folder. While Press blocks on the options dialog, a timer fills that dialog and clicks
 * OK or Cancel, and it closes any other modal box. Model must run before Publish because it
 * creates the database folder and its users list. Rows, Id, Graphics, Sat and Parameter read the
 * results, and Id always takes the newest object of a name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Inventor;
using InventorToCADLib;
using Xunit;

/// <summary>
/// Each job from the add-in's button on the example's model, the dialog filled from a timer as a
/// user would, then the records read back from the database folder.
/// </summary>
public class PublicationTests : IDisposable
{
    /// <summary>
    /// A new GUID per test-class instance gives each test its own folder, so the files of one run
    /// never mix with another's.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "cadlib-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Counts the modal forms other than the options dialog that the timer closed, such as message
    /// boxes from a failed connection.
    /// </summary>
    private int messages;

    private string Db { get { return Path.Combine(dir, "db", "CADLib"); } }

    public void Dispose()
    {
        // A recursive delete removes the model and the database together.
        Directory.Delete(dir, true);
    }

    private Inventor.Application Model()
    {
        Inventor.Application app = Program.Build(dir);
        Directory.CreateDirectory(Db);
        // Two accepted user names, the current OS account and "designer"; the connection test
        // expects a name outside this list to fail.
        File.WriteAllLines(Path.Combine(Db, "users.txt"), new[] { Environment.UserName, "designer" });
        return app;
    }

    private void Publish(Inventor.Application app, string kind, PublicationMode mode, bool sat = false, bool files = false, bool structure = false, string user = "designer", string password = "secret", string database = "CADLib", bool ok = true)
    {
        // A Windows Forms timer ticks on the UI thread, so its ticks run inside the modal dialog's
        // message loop while Press is still waiting.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // ToList takes a snapshot because closing a form changes OpenForms during the loop.
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList())
            {
                if (!(form is PubOptsForm))
                {
                    // Closing these keeps Press from waiting forever on a box that no one answers.
                    messages++;
                    form.Close();
                    continue;
                }
                // Controls are found by name among the form's direct children, and the mode
                // combo's index is set from the enum value, so the combo items must follow the
                // enum's order.
                Func<string, Control> control = name => form.Controls[name];
                // With the default database "CADLib" this server folder plus database name is the
                // Db path.
                control("textBoxServer").Text = Path.Combine(dir, "db");
                control("textBoxDatabase").Text = database;
                control("textBoxUser").Text = user;
                control("textBoxPassword").Text = password;
                ((ComboBox)control("comboBoxMode")).SelectedIndex = (int)mode;
                ((CheckBox)control("checkBoxSAT")).Checked = sat;
                ((CheckBox)control("checkBoxFiles")).Checked = files;
                ((CheckBox)control("checkBoxStructure")).Checked = structure;
                ((Button)control(ok ? "buttonOK" : "buttonCancel")).PerformClick();
            }
        };
        timer.Start();
        try
        {
            // finally disposes the timer even if Press throws, so it cannot act on a later dialog.
            Program.Press(app, kind);
        }
        finally
        {
            timer.Dispose();
        }
    }

    private List<string[]> Rows(string file)
    {
        string path = Path.Combine(Db, file);
        // A missing file reads as no rows, so Elements is empty instead of throwing.
        return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')).ToList() : new List<string[]>();
    }

    /// <summary>
    /// Elements as "name|category".
    /// </summary>
    private List<string> Elements()
    {
        // Columns are id, parent id, name and category; rows of category "object" are container
        // objects and are left out.
        return Rows("objects.txt").Where(r => r[3] != "object").Select(r => r[2] + "|" + r[3]).ToList();
    }

    private string Id(string name)
    {
        // Repeated publications append rows with the same name, and Last picks the newest.
        return Rows("objects.txt").Last(r => r[2] == name)[0];
    }

    private string[] Graphics(string name)
    {
        // The first line holds a position, and each further line is one triangle with three vertex
        // fields and a colour, so a box gives 6 faces × 2 = 12 lines.
        return File.ReadAllLines(Path.Combine(Db, "graphics", Id(name) + ".txt"));
    }

    private string Sat(string name)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(Db, "graphics", Id(name) + ".sat"));
        // "ACIS_ZIP" is 8 UTF-16 characters, 16 bytes, and the rest is read as UTF-8 text.
        Assert.Equal("ACIS_ZIP", Encoding.Unicode.GetString(bytes, 0, 16));
        return Encoding.UTF8.GetString(bytes, 16, bytes.Length - 16);
    }

    private string Parameter(string name, string parameter)
    {
        // Single fails if the parameter is missing or written twice for the newest object of that
        // name.
        return Rows("parameters.txt").Single(r => r[0] == Id(name) && r[1] == parameter)[2];
    }

    [Fact]
    public void ModelAsObjectPublishesOneElementOfAllVisibleParts()
    {
        Inventor.Application app = Model();
        // A black first face, after Box's last face in blue.
        ((PartDocument)app.Documents.Single(d => d.DisplayName == "Plate.ipt")).ComponentDefinition.SurfaceBodies[0].GetFaceColors()[0] = new Color(0, 0, 0);
        Publish(app, "assembly", PublicationMode.ModelAsObject, sat: true);

        Assert.Equal(new[] { "Assembly.iam|Inventor Assembly" }, Elements());
        string[] graphics = Graphics("Assembly.iam");
        Assert.Equal("0 0 0", graphics[0]);
        // 36 triangles are three box-shaped bodies of 12 each, matching the three SAT bodies
        // below.
        Assert.Equal(36, graphics.Length - 1);
        // Face colours, and the grey of the part without colours.
        Assert.Equal(new[] { "0 0 0", "0 0 255", "0 160 0", "130 130 130", "255 0 0" }, graphics.Skip(1).Select(l => l.Split('\t')[3]).Distinct().OrderBy(c => c));
        Assert.Equal("7", Parameter("Assembly.iam", "Масса, кг"));
        Assert.Equal(3, Sat("Assembly.iam").Split('\n').Count(l => l.StartsWith("body")));
    }

    [Fact]
    public void AssemblyAsObjectPublishesFirstLevelSubassembliesAndParts()
    {
        Publish(Model(), "assembly", PublicationMode.AssemblyAsObject, sat: true);

        // Box:2 is hidden and Plate:1 suppressed, before and after the SAT files are made.
        Assert.Equal(new[] { "Box:1|Inventor part", "Sub:1|Inventor Assembly" }, Elements());
        // 24 triangles are the two parts left in Sub:1.
        Assert.Equal(24, Graphics("Sub:1").Length - 1);
        Assert.Contains("110 60 30", Graphics("Sub:1").Skip(1).SelectMany(l => l.Split('\t')));
        Assert.Contains("of Grey:1", Sat("Sub:1"));
        Assert.DoesNotContain("Box", Sat("Sub:1"));
        Assert.Contains("of Box", Sat("Box:1"));
    }

    [Fact]
    public void PartAsObjectPublishesEachVisiblePartAtItsPlace()
    {
        Publish(Model(), "assembly", PublicationMode.PartAsObject, sat: true);

        Assert.Equal(new[] { "Box:1|Inventor part", "Plate:1|Inventor part", "Grey:1|Inventor part" }, Elements());
        string[] grey = Graphics("Grey:1");
        Assert.Equal("100 50 0", grey[0]);
        // Every coordinate stays within 30 while the position line carries the offset, so the
        // facets are in the part's own space.
        Assert.True(grey.Skip(1).SelectMany(l => l.Split('\t').Take(3)).SelectMany(v => v.Split(' ')).All(v => double.Parse(v) <= 30));
        Assert.Contains("of Grey", Sat("Grey:1"));
        Assert.Contains("of Plate", Sat("Plate:1"));
    }

    [Fact]
    public void SelectedElementsPublishesTheSelectionOnly()
    {
        Inventor.Application app = Model();
        Publish(app, "assembly", PublicationMode.SelectedElements, sat: true);

        Assert.Equal(new[] { "Box:1|Inventor part", "Grey:1|Inventor part" }, Elements());
        Assert.Equal("100 50 0", Graphics("Grey:1")[0]);
        // Found by its name chain, Grey:1-Sub:1.
        Assert.Contains("of Grey", Sat("Grey:1"));

        ((AssemblyDocument)app.Documents.Single(d => d.DisplayName == "Assembly.iam")).SelectSet.Clear();
        // With the selection cleared, this run adds nothing, so the count stays at the first run's
        // 2.
        Publish(app, "assembly", PublicationMode.SelectedElements, sat: true);
        Assert.Equal(2, Elements().Count);
    }

    [Fact]
    public void PartDocumentPublishesOneElementWithItsSat()
    {
        // The mode chosen is ignored for a part.
        Publish(Model(), "part", PublicationMode.PartAsObject, sat: true);

        Assert.Equal(new[] { "Box.ipt|Inventor part" }, Elements());
        // One box gives 12 triangles.
        Assert.Equal(12, Graphics("Box.ipt").Length - 1);
        Assert.Equal("1", Parameter("Box.ipt", "Масса, кг"));
        Assert.Contains("of Box.ipt", Sat("Box.ipt"));
    }

    [Fact]
    public void FacetsAndMassAreReadInCentimetresAndKilogramsWhateverTheDocumentUnits()
    {
        Inventor.Application app = Model();
        UnitsOfMeasure units = app.Documents.Single(d => d.DisplayName == "Box.ipt").UnitsOfMeasure;
        units.LengthUnits = UnitsTypeEnum.kCentimeterLengthUnits;
        units.MassUnits = UnitsTypeEnum.kGramMassUnits;
        Publish(app, "part", PublicationMode.ModelAsObject);

        // The mass is still in kilograms and the coordinates in centimetres after the document's
        // units change.
        Assert.Equal("1", Parameter("Box.ipt", "Масса, кг"));
        Assert.Contains("20 20 20", Graphics("Box.ipt").Skip(1).SelectMany(l => l.Split('\t')));
        // No SAT file is written when the SAT box is left unchecked.
        Assert.False(File.Exists(Path.Combine(Db, "graphics", Id("Box.ipt") + ".sat")));
    }

    [Fact]
    public void SourceFilesAreKeptInFoldersOrPublishedFlat()
    {
        Inventor.Application app = Model();
        File.WriteAllText(Path.Combine(dir, "model", "notes.txt"), "notes");
        Publish(app, "assembly", PublicationMode.AssemblyAsObject, files: true, structure: true);

        string docId = Id("Assembly.iam"), subId = Id("Sub");
        // With structure on, the subassembly's folder object is a child of the document object.
        Assert.Equal(docId, Rows("objects.txt").Single(r => r[2] == "Sub")[1]);
        Assert.Equal(new[] { "Assembly.iam", "Box.ipt", "Drawing.idw", "notes.txt" }, Rows("files.txt").Where(r => r[0] == docId).Select(r => r[1]).OrderBy(f => f));
        Assert.Equal(new[] { "Grey.ipt", "Plate.ipt", "Sub.iam" }, Rows("files.txt").Where(r => r[0] == subId).Select(r => r[1]).OrderBy(f => f));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(Db, "files", docId, "notes.txt")));

        Publish(app, "assembly", PublicationMode.AssemblyAsObject, files: true);
        // Without structure all files hang flat on one object, found by category because Id would
        // pick the newest element row.
        string flatId = Rows("objects.txt").Last(r => r[2] == "Assembly.iam" && r[3] == "object")[0];
        Assert.Equal(new[] { "Assembly.iam", "Box.ipt", "Drawing.idw", "Grey.ipt", "Plate.ipt", "Sub.iam" }, Rows("files.txt").Where(r => r[0] == flatId).Select(r => r[1]).OrderBy(f => f));
    }

    [Fact]
    public void DrawingPublishesItsSheetsAsDwg()
    {
        Publish(Model(), "drawing", PublicationMode.ModelAsObject);

        string docId = Id("Drawing.idw");
        Assert.Equal(new[] { docId + "\tDrawing.dwg\tInventor" }, Rows("files.txt").Select(r => string.Join("\t", r)));
        Assert.Equal(new[] { "sheet Лист:1", "sheet Лист:2" }, File.ReadAllLines(Path.Combine(Db, "files", docId, "Drawing.dwg")));
        // No temporary folder is left behind after the sheets are exported.
        Assert.False(Directory.Exists(Path.Combine(dir, "undo", "temp")));
        Assert.Empty(Elements());
    }

    [Fact]
    public void ConnectionFailsOnWrongDatabaseOrUserAndWorksWithEitherLogin()
    {
        Inventor.Application app = Model();
        Publish(app, "part", PublicationMode.ModelAsObject, ok: false);
        Publish(app, "part", PublicationMode.ModelAsObject, database: "Wrong");
        Publish(app, "part", PublicationMode.ModelAsObject, user: "nobody");
        Assert.False(File.Exists(Path.Combine(Db, "objects.txt")));
        // Cancel, a wrong database and an unknown user write no records; at least the two failures
        // show a message.
        Assert.True(messages >= 2);

        // OS authentication (no password), then a DBMS login.
        Publish(app, "part", PublicationMode.ModelAsObject, user: Environment.UserName, password: "");
        Publish(app, "part", PublicationMode.ModelAsObject);
        // Both logins succeed, each adding one element.
        Assert.Equal(2, Elements().Count);
    }
}
