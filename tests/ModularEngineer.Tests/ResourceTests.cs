using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ModularEngineer.Tests;

public class ResourceTests
{
    /// <summary>
    /// Reads the sources as they are: every resource key they name must be defined, and every
    /// dictionary, image and agreement they name must exist and be built or copied.
    /// </summary>
    [Fact]
    public void EveryKeyAndResourceTheSourcesName_IsDefined()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ModularEngineer.sln")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;

        // What WPF built into the main assembly: pages as .baml, images under their own names.
        var built = new HashSet<string>();
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ModularEngineer.dll"));
        using (var reader = new ResourceReader(assembly.GetManifestResourceStream("ModularEngineer.g.resources")!))
            for (var entry = reader.GetEnumerator(); entry.MoveNext();)
                built.Add((string)entry.Key);

        string all = Check(root, Path.Combine(root, "ModularEngineer"), built, "ModularEngineer.Common", "ModularEngineer");
        Check(root, Path.Combine(root, "UpdateVersion"), null, "UpdateVersion");

        // Agreements and the conversion config are read from the output folder at run time.
        foreach (Match m in Regex.Matches(all, @"""(\w+\.md)"""))
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", "Agreements", m.Groups[1].Value)), m.Value);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Lightweight", "config.json")));
    }

    private static string Check(string root, string project, HashSet<string> built, params string[] folders)
    {
        var sources = folders.SelectMany(f => Directory.EnumerateFiles(Path.Combine(root, f), "*", SearchOption.AllDirectories))
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !Regex.IsMatch(Path.GetRelativePath(root, f), @"[\\/](bin|obj|Resources)[\\/]"))
            .ToDictionary(f => f, File.ReadAllText);
        string all = string.Concat(sources.Values);

        // Dictionaries and images the code names; SlideVerify loads save{puzzleIndex + 1}.jpg with
        // puzzleIndex = random.Next(0, 5).
        var paths = Regex.Matches(all, @"(?<=[""/])(?:Resources|Images)/[^""]+?\.(?:xaml|png|jpg)")
            .SelectMany(m => Enumerable.Range(1, 5).Select(i => m.Value.Replace("{puzzleIndex + 1}", i.ToString())))
            .Distinct().ToList();
        foreach (string path in paths)
        {
            Assert.True(File.Exists(Path.Combine(project, path)), $"{path} is missing");
            if (built != null)
                Assert.Contains(Regex.Replace(path, @"\.xaml$", ".baml").ToLowerInvariant(), built);
        }

        var languages = paths.Where(p => p.Contains("/Language/")).Select(p => Strings(Path.Combine(project, p))).ToList();
        var themes = paths.Where(p => p.Contains("/Themes/")).Select(p => Keys(File.ReadAllText(Path.Combine(project, p)))).ToList();
        var appKeys = Keys(File.ReadAllText(Path.Combine(project, "App.xaml")));
        Assert.NotEmpty(languages);

        // A translation keeps the {n} placeholders the code formats into it.
        foreach (var (key, text) in languages[0])
            Assert.True(languages.All(d => Placeholders(d.GetValueOrDefault(key, text)) == Placeholders(text)), key);

        foreach (var (file, text) in sources)
        {
            // FormatConvertDialog builds $"Language.{item}" from these literal items.
            var named = Regex.Matches(text, @"Language\.\w+|FindResource\(""([^""]+)""\)|\{(?:Dynamic|Static)Resource ([^}\s]+)\}")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Value)
                .Concat(Regex.Matches(text, @"""(FeatureSupportOpt\d+)""").Select(m => "Language." + m.Groups[1].Value));
            // A view may define its own styles and converters: in itself or in its .xaml.
            string own = Regex.Replace(file, @"(\.xaml)?\.cs$", ".xaml");
            var local = Keys(File.Exists(own) ? File.ReadAllText(own) : "");
            foreach (string key in named.Distinct())
                Assert.True(languages.All(d => d.ContainsKey(key)) || themes.Count > 0 && themes.All(t => t.Contains(key))
                    || appKeys.Contains(key) || local.Contains(key), $"{key} ({Path.GetFileName(file)}) is not defined");
        }
        return all;
    }

    private static HashSet<string> Keys(string xaml) =>
        Regex.Matches(xaml, @"x:Key=""([^""]+)""").Select(m => m.Groups[1].Value).ToHashSet();

    private static Dictionary<string, string> Strings(string path) =>
        XDocument.Load(path).Root!.Elements().ToDictionary(
            e => (string)e.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml"))!, e => e.Value);

    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
}
