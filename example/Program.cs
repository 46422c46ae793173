// The host's part, done with the Inventor stand-in: builds a small model in the folder given first,
// makes the document named second (assembly, part or drawing) active, activates the add-in and
// presses its button on that document's ribbon.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Inventor;
using InventorToCADLib;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Press(Build(args[0]), args[1]);
    }

    /// <summary>
    /// Assembly.iam (mm): Box:1 and Sub:1 (Plate:1 and Grey:1, a part without colours), Box:2
    /// hidden, Plate:1 suppressed; Box:1 and Grey:1 in Sub:1 selected. Box.ipt, Drawing.idw with
    /// two sheets, and the files on disk: Sub/ holds the subassembly, Assembly.lck a lock.
    /// </summary>
    public static Inventor.Application Build(string folder)
    {
        Inventor.Application app = new Inventor.Application();
        string model = Path.Combine(folder, "model");
        Directory.CreateDirectory(Path.Combine(model, "Sub"));
        app.FileOptions.UndoPath = Path.Combine(folder, "undo") + "/";

        PartDocument box = Part(app, Path.Combine(model, "Box.ipt"), new double[] { 2, 2, 2 }, 1, Colors(3, 255, 0, 0).Concat(Colors(3, 0, 0, 255)).ToList());
        Part(app, Path.Combine(model, "Sub", "Plate.ipt"), new double[] { 4, 4, 1 }, 2, Colors(6, 0, 160, 0));
        Part(app, Path.Combine(model, "Sub", "Grey.ipt"), new double[] { 1, 1, 3 }, 3, null);

        AssemblyDocument sub = new AssemblyDocument(app, Path.Combine(model, "Sub", "Sub.iam"));
        Place(sub, Path.Combine(model, "Sub", "Plate.ipt"), 0, 0, 0);
        Place(sub, Path.Combine(model, "Sub", "Grey.ipt"), 0, 5, 0);

        AssemblyDocument assembly = new AssemblyDocument(app, Path.Combine(model, "Assembly.iam"));
        ComponentOccurrence box1 = Place(assembly, box.FullFileName, 0, 0, 0);
        ComponentOccurrence sub1 = Place(assembly, sub.FullFileName, 10, 0, 0);
        Place(assembly, box.FullFileName, 0, 10, 0).Visible = false;
        Place(assembly, Path.Combine(model, "Sub", "Plate.ipt"), 0, 0, 10).Suppressed = true;
        assembly.SelectSet.Add(box1);
        assembly.SelectSet.Add(sub1.SubOccurrences[2]);

        DrawingDocument drawing = new DrawingDocument(app, Path.Combine(model, "Drawing.idw"));
        drawing.Sheets.Add("Лист:1");
        drawing.Sheets.Add("Лист:2");

        foreach (Document doc in app.Documents)
            File.WriteAllText(doc.FullFileName, doc.DisplayName);
        File.WriteAllText(Path.Combine(model, "Assembly.lck"), "lock");
        return app;
    }

    /// <summary>
    /// Makes the document of that kind active, activates the add-in and presses its button.
    /// </summary>
    public static void Press(Inventor.Application app, string kind)
    {
        string ribbon = char.ToUpper(kind[0]) + kind.Substring(1);
        string file = kind == "part" ? "Box.ipt" : kind == "drawing" ? "Drawing.idw" : "Assembly.iam";
        app.ActiveDocument = app.Documents.First(d => d.DisplayName == file);
        new StandardAddInServer().Activate(new ApplicationAddInSite(app), true);
        app.UserInterfaceManager.Ribbons[ribbon].RibbonTabs["id_TabTools"].RibbonPanels["InventorToCADLib:Panel"].CommandControls[0].Execute();
    }

    private static List<Color> Colors(int count, byte red, byte green, byte blue)
    {
        return Enumerable.Range(0, count).Select(i => new Color(red, green, blue)).ToList();
    }

    private static ComponentOccurrence Place(AssemblyDocument owner, string file, double x, double y, double z)
    {
        Matrix position = new Matrix();
        position.SetTranslation(new Vector { X = x, Y = y, Z = z });
        return owner.ComponentDefinition.Occurrences.Add(file, position);
    }

    /// <summary>
    /// A part holding one box body from the origin to size (cm), with one colour a face or none.
    /// </summary>
    private static PartDocument Part(Inventor.Application app, string file, double[] size, double mass, List<Color> colors)
    {
        PartDocument part = new PartDocument(app, file);
        SurfaceBody body = new SurfaceBody(colors);
        for (int a = 0; a < 3; a++)
            for (int side = 0; side < 2; side++)
            {
                double[] coords = new double[12], normals = new double[12];
                for (int v = 0; v < 4; v++)
                {
                    coords[v * 3 + a] = side * size[a];
                    coords[v * 3 + (a + 1) % 3] = v == 1 || v == 2 ? size[(a + 1) % 3] : 0;
                    coords[v * 3 + (a + 2) % 3] = v >= 2 ? size[(a + 2) % 3] : 0;
                    normals[v * 3 + a] = side * 2 - 1;
                }
                body.Faces.Add(new Face(coords, normals, new int[] { 1, 2, 3, 1, 3, 4 }));
            }
        part.ComponentDefinition.SurfaceBodies.Add(body);
        part.ComponentDefinition.MassProperties = new MassProperties { Mass = mass, Volume = size[0] * size[1] * size[2], Area = 2 * (size[0] * size[1] + size[1] * size[2] + size[0] * size[2]) };
        return part;
    }
}
