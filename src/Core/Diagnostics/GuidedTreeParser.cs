/*
 * Reads a guided decision tree: <tree entry="ID"> holding <node id=".." type=".." title="..">
 * elements, each with <answer next="ID">label</answer> children. A node without answers ends its
 * branch; type "solution" marks a diagnosis, "otx" an automated step.
 */
using System.Xml.Linq;

namespace J2534RamLogger.Core.Diagnostics;

/// <summary>One step of a decision tree and the answers that lead on from it.</summary>
public sealed class GuidedTreeNode
{
    public string Title { get; init; } = "";
    public string Type { get; init; } = "";
    public List<(string label, string next)> Answers { get; } = [];
}

public static class GuidedTreeParser
{
    /// <summary>The tree's nodes by id; <paramref name="entryHint"/> is the entry the tree names (may be empty).</summary>
    public static Dictionary<string, GuidedTreeNode> Parse(string xml, out string entryHint)
    {
        var root = XDocument.Parse(xml).Root!;
        entryHint = (string?)root.Attribute("entry") ?? "";
        var nodes = new Dictionary<string, GuidedTreeNode>();
        foreach (var n in root.Elements("node"))
        {
            var node = new GuidedTreeNode { Title = ((string?)n.Attribute("title") ?? "").Trim(), Type = (string?)n.Attribute("type") ?? "" };
            foreach (var a in n.Elements("answer"))
                node.Answers.Add((a.Value.Trim(), (string?)a.Attribute("next") ?? ""));
            nodes[(string?)n.Attribute("id") ?? ""] = node;
        }
        return nodes;
    }

    /// <summary>The hinted node when the tree has it, else the first node no answer leads to, else the first node.</summary>
    public static string PickEntry(Dictionary<string, GuidedTreeNode> nodes, string entryHint)
    {
        if (nodes.ContainsKey(entryHint)) return entryHint;
        var targets = nodes.Values.SelectMany(n => n.Answers).Select(a => a.next).ToHashSet();
        return nodes.Keys.FirstOrDefault(k => !targets.Contains(k)) ?? nodes.Keys.FirstOrDefault() ?? "";
    }
}
