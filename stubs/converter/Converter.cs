// Stand-in for the converter tools under Lightweight/ConvertScript; the conversion engine is not
// rebuilt. One program laid out under each tool name Transcoding calls (see the README); when a
// tool is a node script, shim.js runs this program with the script's path first. It reads the
// arguments as Transcoding passes them (decoding the encrypted ones) and writes the files the next
// step checks for: placeholder model files, not a conversion. When its input is missing it writes
// errorLog.error into the working folder instead.
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ModularEngineer;

namespace StandIns;

public static class Converter
{
    public static int Main(string[] args)
    {
        string tool = Path.GetFileName(Environment.ProcessPath);
        if (args.Length > 0 && args[0].EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            tool = Path.GetFileName(args[0]);
            args = args[1..];
        }
        tool = tool.Split('.')[0].ToLowerInvariant();
        args = Decode(args);

        switch (tool)
        {
            case "pluginencode":
            {
                // Unpacks a .glzip (a zip) into the working folder.
                string dir = Opt(args, "--glzipInputDir"), name = Opt(args, "--input");
                string input = Path.Combine(dir, name);
                string work = Opt(args, "--output") ?? Path.Combine(dir, Path.GetFileNameWithoutExtension(name));
                if (!File.Exists(input))
                    return Fail(work, "input file not found: " + input);
                try
                {
                    ZipFile.ExtractToDirectory(input, work, true);
                }
                catch (InvalidDataException e)
                {
                    return Fail(work, e.Message);
                }
                return 0;
            }
            case "client":
            case "ipcnetclient":
            case "su2obj":
            case "stltoobj":
            case "navtoobj":
            case "3dxmlparse":
            case "fbxtoobj":
            case "igestoobj":
            case "gimtoobj":
            case "steptoobj":
            case "ifcconvert":
            case "cadiotranscoding":
            {
                // Source model to obj in the working folder; NavToObj takes <file> <folder> by position.
                string input = Opt(args, "-i", "-input", "--input-file") ?? args[0];
                string objFile = Opt(args, "--output-file");
                string work = objFile != null ? Path.GetDirectoryName(objFile)
                    : Opt(args, "-o") ?? (tool == "navtoobj" ? args[1] : Path.GetDirectoryName(input));
                if (!File.Exists(input))
                    return Fail(work, "input file not found: " + input);
                Directory.CreateDirectory(work);
                string name = Path.GetFileName(work);
                if (tool == "cadiotranscoding")
                    File.WriteAllText(Path.Combine(work, "EngineByGisSingle.json"), "{}"); // one drawing's entities
                else
                    WriteObj(objFile ?? Path.Combine(work, name + ".obj"), input);
                if (tool == "client")
                    WriteFeatureDb(Path.Combine(work, name + ".db"));
                return 0;
            }
            case "convertscene":
            {
                // dae/3ds/max to <name>.fbx in the working folder.
                string input = Opt(args, "-i"), work = Opt(args, "-o");
                if (!File.Exists(input))
                    return Fail(work, "input file not found: " + input);
                Directory.CreateDirectory(work);
                WriteObj(Path.Combine(work, Path.GetFileNameWithoutExtension(input) + ".fbx"), input);
                return 0;
            }
            case "objconvertgis":
            {
                string from = Opt(args, "-i"), work = Opt(args, "-o");
                if (!Directory.Exists(from))
                    return Fail(work, "input folder not found: " + from);
                Directory.CreateDirectory(work);
                foreach (string file in Directory.GetFiles(from))
                    File.Copy(file, Path.Combine(work, Path.GetFileName(file)), true);
                return 0;
            }
            case "datasqlitetojson":
            {
                // 1 <name>.db <name>floor.json
                if (!File.Exists(args[1]))
                    return Fail(Path.GetDirectoryName(args[1]), "input file not found: " + args[1]);
                File.WriteAllText(args[2], "[]");
                return 0;
            }
            case "maxjsontosql":
            {
                // -db <json> <working folder>
                if (!File.Exists(Opt(args, "-db")))
                    return Fail(args[2], "input file not found: " + Opt(args, "-db"));
                return 0;
            }
            case "splitobj":
            case "updateobj":
            case "constructobjlevel":
            case "entityjsontoobj":
            case "obj23dtiles":
            {
                // Steps that work in the working folder in place: -i <folder>, or SplitObj's <folder> <size>.
                string work = Opt(args, "-i") ?? args[0];
                if (!Directory.Exists(work))
                    return Fail(work, "working folder not found: " + work);
                if (tool == "entityjsontoobj")
                    WriteObj(Path.Combine(work, Path.GetFileName(work) + ".obj"), work);
                else if (args.Contains("--tileset"))
                    File.WriteAllText(Path.Combine(work, "tileset.json"), "{\"asset\":{\"version\":\"1.0\"},\"geometricError\":0,\"root\":{\"geometricError\":0,\"refine\":\"ADD\",\"boundingVolume\":{\"sphere\":[0,0,0,1]}}}");
                else if (args.Contains("combineconverter"))
                    File.WriteAllText(Path.Combine(work, "convertInfo.json"), JsonSerializer.Serialize(new { size = FolderSize(work) / 1024.0 }));
                return 0;
            }
            case "packapp":
            {
                // -t zip -i <folder> -o <folder for folder.zip>, or -t unzip -i <zip> -o <folder>
                string input = Opt(args, "-i"), output = Opt(args, "-o");
                if (Opt(args, "-t") == "zip" && Directory.Exists(input))
                {
                    Directory.CreateDirectory(output);
                    string zip = Path.Combine(output, Path.GetFileName(input) + ".zip");
                    File.Delete(zip);
                    ZipFile.CreateFromDirectory(input, zip);
                    return 0;
                }
                if (Opt(args, "-t") == "unzip" && File.Exists(input))
                {
                    ZipFile.ExtractToDirectory(input, output, true);
                    return 0;
                }
                Console.Error.WriteLine("packapp: input not found: " + input);
                return 1;
            }
            case "testenvironmentrevit":
            case "testenvironmentbentley":
            case "testenvironmentsketchup":
            case "testenvironmentautocad":
            {
                // Probe for the desktop software a tool needs; this stand-in needs none.
                string dir = Opt(args, "-o") ?? Path.GetDirectoryName(Opt(args, "-i"));
                File.WriteAllText(Path.Combine(dir, "testEnvironment.json"), "{\"result\":1,\"info\":\"\"}");
                return 0;
            }
            default:
                Console.Error.WriteLine("Not a converter tool this stand-in plays: " + tool);
                return 2;
        }
    }

    /// <summary>
    /// "--arguments X", "-arguments X", "--arguments=X" or a lone X (NavToObj): X is the "||"-joined
    /// argument list encrypted with DES.EncryptDES. Other arguments come back as they are.
    /// </summary>
    private static string[] Decode(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string token = args[i].StartsWith("--arguments=") ? args[i]["--arguments=".Length..]
                : (args[i] == "--arguments" || args[i] == "-arguments") && i + 1 < args.Length ? args[i + 1]
                : args.Length == 1 ? args[0] : null;
            if (token != null)
                return DES.DecryptDES(token).Split("||");
        }
        return args;
    }

    private static string Opt(string[] args, params string[] names)
    {
        int i = Array.FindIndex(args, a => names.Contains(a));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static void WriteObj(string path, string source) =>
        File.WriteAllText(path, $"# placeholder from the converter stand-in for {Path.GetFileName(source)}\n");

    /// <summary>The feature database with the tables ModelRepository reads, and no rows.</summary>
    private static void WriteFeatureDb(string path)
    {
        File.Delete(path);
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        using var create = db.CreateCommand();
        create.CommandText = "CREATE TABLE ModelTree (glid TEXT, pGlid TEXT, name TEXT, externalId TEXT);"
            + "CREATE TABLE ModelType (glid TEXT, pGlid TEXT, name TEXT, externalId TEXT);"
            + "CREATE TABLE ModelProperty (externalId TEXT, propertySetName TEXT, propertyname TEXT, value TEXT);"
            + "CREATE TABLE ModelSchedule (id INTEGER, name TEXT, fileName TEXT);";
        create.ExecuteNonQuery();
    }

    private static long FolderSize(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    /// <summary>Writes errorLog.error, the file Transcoding reads as the step's failure.</summary>
    private static int Fail(string work, string message)
    {
        Directory.CreateDirectory(work);
        File.WriteAllText(Path.Combine(work, "errorLog.error"), JsonSerializer.Serialize(new { code = "-1", msg = "conversion failed", exmsg = message }));
        return 1;
    }
}
