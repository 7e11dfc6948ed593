using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Moniker.Core;

/// <summary>The ready-made rule stacks, and .monikerpreset files to share presets.</summary>
public static class Presets
{
    public static IReadOnlyList<(string Name, Rule[] Rules)> BuiltIn { get; } =
    [
        ("Photos by date taken", [new Rule { Kind = RuleKind.Photo, Field = "taken", Format = "yyyy-MM-dd HH.mm.ss", Place = Place.Whole, Missing = Missing.Fallback },
                                  new Rule { Kind = RuleKind.Extension, Ext = ExtMode.Lower, Part = Part.Extension }]),
        ("Music: track - title", [new Rule { Kind = RuleKind.Template, Text = "{track} - {title}" }]),
        ("Tidy names", [new Rule { Kind = RuleKind.Tidy, With = "_" },
                        new Rule { Kind = RuleKind.Remove, Remove = RemoveMode.RepeatedSpaces },
                        new Rule { Kind = RuleKind.Remove, Remove = RemoveMode.Trim }]),
        ("Number in order", [new Rule { Kind = RuleKind.Number, Place = Place.End, Separator = " " }]),
    ];

    /// <summary>Writes the presets to a file, each with its name and its rules. Returns how many.</summary>
    public static int Export(IReadOnlyList<Preset> presets, string path)
    {
        var list = new JsonArray();
        foreach (var p in presets)
            list.Add(new JsonObject { ["name"] = p.Name, ["rules"] = JsonNode.Parse(Rule.Save(Rule.Load(p.Rules))) });
        File.WriteAllText(path, new JsonObject { ["moniker"] = "presets", ["presets"] = list }.ToJsonString(Rule.Json));
        return presets.Count;
    }

    /// <summary>Saves every preset in the file through the Db, and returns their names.</summary>
    public static List<string> Import(Db db, string path)
    {
        const string NotPresets = "This is not a Moniker preset file.";
        JsonNode? root;
        try { root = JsonNode.Parse(File.ReadAllText(path)); }
        catch (JsonException) { throw new InvalidDataException(NotPresets); }
        if (root is not JsonObject file || file["moniker"]?.ToString() != "presets" || file["presets"] is not JsonArray list)
            throw new InvalidDataException(NotPresets);

        var read = new List<(string Name, List<Rule> Rules)>();
        foreach (var p in list)
        {
            var name = (p as JsonObject)?["name"]?.ToString().Trim() ?? "";
            if (name.Length == 0 || p!["rules"] is not JsonArray rules)
                throw new InvalidDataException("A preset in this file has no name or no rules.");
            read.Add((name, Rule.Load(rules.ToJsonString())));
        }
        foreach (var (name, rules) in read) db.SavePreset(name, Rule.Save(rules));
        return read.Select(r => r.Name).ToList();
    }
}
