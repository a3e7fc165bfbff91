using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

public class StringsTests
{
    [Fact]
    public void EveryStringsKeyTheCodeReadsIsInStringsJson()
    {
        var src = FindSrc();
        var strings = JObject.Parse(File.ReadAllText(Path.Combine(src, "Resources", "strings.json")));

        // Reads of the form The.Strings.Strings["a"]["b"][$"c {x}"].
        var reads = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
            .SelectMany(path => Regex.Matches(File.ReadAllText(path), @"Strings\.Strings((?:\[\$?""[^""]*""\])+)").Select(m => m.Groups[1].Value))
            .ToList();
        Assert.NotEmpty(reads);

        // An interpolated part stands for any text, but a variable must take the same values in
        // every read that uses it, e.g. {keyPart} for each of its keys.
        var valuesOfVariable = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        foreach (var read in reads)
        {
            JToken[] level = { strings };
            foreach (Match part in Regex.Matches(read, @"\[\$?""([^""]*)""\]"))
            {
                var text = part.Groups[1].Value;
                var variable = Regex.Match(text, @"\{([^}]*)}").Groups[1].Value;
                var pattern = "^" + Regex.Replace(Regex.Escape(text), @"\\\{[^}]*}", "(.+)") + "$";
                var found = level.OfType<JObject>().SelectMany(o => o.Properties()).Where(p => Regex.IsMatch(p.Name, pattern)).ToArray();
                Assert.True(found.Length > 0, $"strings.json lacks {read}");
                if (variable != "")
                {
                    var values = string.Join("|", found.Select(p => Regex.Match(p.Name, pattern).Groups[1].Value).Distinct().OrderBy(x => x));
                    if (!valuesOfVariable.TryGetValue(variable, out var list)) valuesOfVariable[variable] = list = new System.Collections.Generic.List<string>();
                    list.Add(values);
                }
                level = found.Select(p => p.Value).ToArray();
            }
            Assert.All(level, value => Assert.Equal(JTokenType.String, value.Type));
        }
        Assert.All(valuesOfVariable, pair => Assert.Single(pair.Value.Distinct()));
    }

    private static string FindSrc()
    {
        var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Security.csproj"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "src");
    }
}
