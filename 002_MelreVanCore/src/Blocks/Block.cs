using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelreVan.Core.Blocks;

/// <summary>
/// A Blockly-XML-free, JSON-serializable block node. Mirrors Blockly's own XML structure
/// (type + fields + inputs + statement next-chain) so the Blockly frontend can reconstruct
/// the same shape 1:1, but as plain data — easier to generate and validate here.
/// </summary>
public sealed class Node
{
    public Node() { }
    public Node(string op) => Op = op;

    /// <summary>Optional block id.</summary>
    public string? Id { get; set; }

    /// <summary>Blockly block type, e.g. "motor_move_onetwo" or "repeat_count".</summary>
    public string Op { get; set; } = "";

    /// <summary>Dropdown & text fields on the block: name → value.</summary>
    public Dictionary<string, string> Fields { get; set; } = new();

    /// <summary>Value inputs (sockets plugged into the block): input-name → child expression block.</summary>
    public Dictionary<string, Node> Inputs { get; set; } = new();

    /// <summary>Statement blocks nested inside this block.</summary>
    public List<Node> Body { get; set; } = new();

    /// <summary>Else-branch statement blocks.</summary>
    public List<Node> Else { get; set; } = new();
}

/// <summary>
/// A root script. A block program is a list of scripts — each with an event head (e.g. "whenProgramStarts")
/// and its own statement stack wired under it, mirroring Blockly's top-level blocks.
/// </summary>
public sealed class PrimeProgram
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public List<Node> Scripts { get; set; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// JSON that deserializes to null, such as the literal null, yields an empty program instead of
    /// null.
    /// </summary>
    public static PrimeProgram FromJson(string json) => JsonSerializer.Deserialize<PrimeProgram>(json, Json) ?? new();
}

/// <summary>Small helpers to build nodes inline, mirroring Blockly's XML literals.</summary>
public static class B
{
    /// <summary>
    /// Formats with the invariant culture so the stored text never depends on the machine's locale;
    /// 2.5 is always saved as "2.5", never "2,5".
    /// </summary>
    public static Node Num(double v) => new("math_number") { Fields = { ["NUM"] = v.ToString(CultureInfo.InvariantCulture) } };
    public static Node Text(string s) => new("text") { Fields = { ["TEXT"] = s } };

    public static Node Op(string op, params (string name, object? val)[] args)
    {
        var n = new Node(op);
        foreach (var (name, val) in args)
        {
            switch (val)
            {
                case Node child: n.Inputs[name] = child; break;
                // Only int and double become number blocks; other numeric types such as float or
                // long fall through and are stored as field text.
                case double or int: n.Inputs[name] = Num(Convert.ToDouble(val)); break;
                // A null value is stored as an empty field rather than being left out, so the
                // field name is still present.
                default: n.Fields[name] = val?.ToString() ?? ""; break;
            }
        }
        return n;
    }

    /// <summary>
    /// Appends to the existing body and returns the same node, so calls can be chained inline.
    /// </summary>
    public static Node With(this Node n, params Node[] body) { n.Body.AddRange(body); return n; }
    public static Node Otherwise(this Node n, params Node[] body) { n.Else.AddRange(body); return n; }
    public static PrimeProgram Program(params Node[] scripts) => new() { Scripts = scripts.ToList() };
}
