// Stand-in for KSP's ConfigNode, written for this add-on: a named node holding ordered
// name = value pairs (names may repeat) and ordered child nodes, read from and written to the
// game's text format:
//
//     key = value
//     NAME
//     {
//         key = value
//     }
//
// "NAME {" on one line is accepted too. "//" at the start of a line or after whitespace starts a
// comment (so "http://host" stays a value). Values are single-line; surrounding whitespace is
// trimmed, everything else round-trips exactly. A '{' or '}' inside a value is kept as part of it,
// except that trailing unmatched '}'s close blocks ("NAME { key = value }").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }
    public class ValueList : List<Value> { }
    public class ConfigNodeList : List<ConfigNode> { }

    public string name;
    public readonly ValueList values = new ValueList();
    public readonly ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() : this(string.Empty) { }
    public ConfigNode(string name) { this.name = name ?? string.Empty; }

    // ---- values ----------------------------------------------------------

    static string Str(object v)
    {
        if (v == null) return string.Empty;
        return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;   // bool -> "True"
    }

    public void AddValue(string name, string value) { values.Add(new Value(name, value ?? string.Empty)); }
    public void AddValue(string name, object value) { values.Add(new Value(name, Str(value))); }

    /// <summary>The first value with this name, or null.</summary>
    public string GetValue(string name)
    {
        foreach (Value v in values) if (v.name == name) return v.value;
        return null;
    }
    public string[] GetValues(string name)
    {
        List<string> r = new List<string>();
        foreach (Value v in values) if (v.name == name) r.Add(v.value);
        return r.ToArray();
    }
    public bool HasValue(string name)
    {
        foreach (Value v in values) if (v.name == name) return true;
        return false;
    }

    /// <summary>Sets the first value with this name; adds it when absent and createIfNotFound. False when nothing was set.</summary>
    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        foreach (Value v in values) if (v.name == name) { v.value = value ?? string.Empty; return true; }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }

    // ---- nodes -----------------------------------------------------------

    /// <summary>Adds a new empty child with this name and returns it.</summary>
    public ConfigNode AddNode(string name)
    {
        ConfigNode n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }
    /// <summary>Adds the node itself (not a copy) as a child and returns it.</summary>
    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    /// <summary>The first child with this name, or null.</summary>
    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in nodes) if (n.name == name) return n;
        return null;
    }
    public ConfigNode[] GetNodes(string name)
    {
        List<ConfigNode> r = new List<ConfigNode>();
        foreach (ConfigNode n in nodes) if (n.name == name) r.Add(n);
        return r.ToArray();
    }
    public bool HasNode(string name) => GetNode(name) != null;

    // ---- copying ---------------------------------------------------------

    /// <summary>Deep copy: name, values and all descendants.</summary>
    public ConfigNode CreateCopy()
    {
        ConfigNode c = new ConfigNode(name);
        CopyTo(c);
        return c;
    }
    /// <summary>Appends deep copies of this node's values and children to other.</summary>
    public void CopyTo(ConfigNode other)
    {
        foreach (Value v in values) other.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) other.nodes.Add(n.CreateCopy());
    }

    // ---- text ------------------------------------------------------------

    /// <summary>Reads a file; returns an unnamed root holding the file's top-level values and nodes, or null if the file is missing or malformed.</summary>
    public static ConfigNode Load(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            return Parse(File.ReadAllText(path));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Writes this node's values and children (not its own name) at the top level of a file.</summary>
    public bool Save(string path)
    {
        StringBuilder sb = new StringBuilder();
        WriteContents(sb, 0);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return true;
    }

    static string OneLine(string s) => s == null ? string.Empty : s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

    void WriteNode(StringBuilder sb, int indent)
    {
        if (!string.IsNullOrEmpty(name)) sb.Append('\t', indent).Append(OneLine(name)).Append('\n');
        sb.Append('\t', indent).Append("{\n");
        WriteContents(sb, indent + 1);
        sb.Append('\t', indent).Append("}\n");
    }

    void WriteContents(StringBuilder sb, int indent)
    {
        foreach (Value v in values)
            sb.Append('\t', indent).Append(OneLine(v.name)).Append(" = ").Append(OneLine(v.value)).Append('\n');
        foreach (ConfigNode n in nodes) n.WriteNode(sb, indent);
    }

    static string StripComment(string line)
    {
        for (int i = line.IndexOf("//", StringComparison.Ordinal); i >= 0; i = line.IndexOf("//", i + 1, StringComparison.Ordinal))
            if (i == 0 || char.IsWhiteSpace(line[i - 1])) return line.Substring(0, i);
        return line;
    }

    static int Count(string s, char c) { int n = 0; foreach (char ch in s) if (ch == c) n++; return n; }

    /// <summary>Parses text into an unnamed root; null when the braces do not balance.</summary>
    internal static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode();
        ConfigNode cur = root;
        Stack<ConfigNode> stack = new Stack<ConfigNode>();
        string pending = null;   // a name line waiting for its '{'
        string[] lines = (text ?? string.Empty).Split('\n');
        foreach (string raw in lines)
        {
            string rest = StripComment(raw).Trim();
            while (rest.Length > 0)
            {
                char c = rest[0];
                if (c == '{')
                {
                    ConfigNode child = new ConfigNode(pending ?? string.Empty);
                    cur.nodes.Add(child);
                    stack.Push(cur);
                    cur = child;
                    pending = null;
                    rest = rest.Substring(1).Trim();
                    continue;
                }
                if (c == '}')
                {
                    if (stack.Count == 0) return null;
                    cur = stack.Pop();
                    pending = null;
                    rest = rest.Substring(1).Trim();
                    continue;
                }
                int eq = rest.IndexOf('='), ob = rest.IndexOf('{'), cb = rest.IndexOf('}');
                if (eq >= 0 && (ob < 0 || eq < ob) && (cb < 0 || eq < cb))
                {
                    string key = rest.Substring(0, eq).Trim();
                    string val = rest.Substring(eq + 1).Trim();
                    // Trailing '}'s that the value itself does not open close blocks.
                    int closes = 0;
                    while (val.EndsWith("}", StringComparison.Ordinal) && Count(val, '}') > Count(val, '{') && stack.Count > closes)
                    {
                        val = val.Substring(0, val.Length - 1).TrimEnd();
                        closes++;
                    }
                    cur.values.Add(new Value(key, val));
                    for (int i = 0; i < closes; i++) cur = stack.Pop();
                    pending = null;
                    break;
                }
                int stop = ob < 0 ? cb : cb < 0 ? ob : Math.Min(ob, cb);
                if (stop < 0) { pending = rest; break; }
                string token = rest.Substring(0, stop).Trim();
                if (token.Length > 0) pending = token;
                rest = rest.Substring(stop);
            }
        }
        return stack.Count == 0 ? root : null;
    }
}
