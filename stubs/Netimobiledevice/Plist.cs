// Stand-in for the device library's property-list layer (see StandInDevices.cs): the node types
// the callers use, read and written through plist-cil.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Claunia.PropertyList;

namespace Netimobiledevice.Plist;

public enum PlistFormat { Binary, Xml }

public abstract class PropertyNode
{
    public DictionaryNode AsDictionaryNode() => As<DictionaryNode>();
    public StringNode AsStringNode() => As<StringNode>();
    public BooleanNode AsBooleanNode() => As<BooleanNode>();

    private T As<T>() where T : PropertyNode =>
        this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
}

public abstract class PropertyNode<T> : PropertyNode
{
    protected PropertyNode(T value) => Value = value;
    public T Value { get; }
}

public sealed class StringNode(string value) : PropertyNode<string>(value);
public sealed class BooleanNode(bool value) : PropertyNode<bool>(value);
public sealed class IntegerNode(long value) : PropertyNode<long>(value);
public sealed class RealNode(double value) : PropertyNode<double>(value);
public sealed class DateNode(DateTime value) : PropertyNode<DateTime>(value);
public sealed class DataNode(byte[] value) : PropertyNode<byte[]>(value);

public sealed class DictionaryNode : PropertyNode, IEnumerable<KeyValuePair<string, PropertyNode>>
{
    private readonly Dictionary<string, PropertyNode> _items = new(StringComparer.Ordinal);

    public PropertyNode this[string key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public void Add(string key, PropertyNode value) => _items.Add(key, value);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out PropertyNode value) =>
        _items.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<string, PropertyNode>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ArrayNode : PropertyNode, IEnumerable<PropertyNode>
{
    private readonly List<PropertyNode> _items = [];
    public int Count => _items.Count;
    public void Add(PropertyNode value) => _items.Add(value);
    public IEnumerator<PropertyNode> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class PropertyList
{
    public static PropertyNode LoadFromByteArray(byte[] data) => FromNs(PropertyListParser.Parse(data));

    public static PropertyNode Load(Stream stream) => FromNs(PropertyListParser.Parse(stream));

    public static byte[] SaveAsByteArray(PropertyNode node, PlistFormat format)
    {
        var root = ToNs(node);
        if (format == PlistFormat.Binary)
            return BinaryPropertyListWriter.WriteToArray(root);
        return System.Text.Encoding.UTF8.GetBytes(root.ToXmlPropertyList());
    }

    private static PropertyNode FromNs(NSObject value) => value switch
    {
        NSDictionary d => ToDictionary(d),
        NSArray a => ToArray(a),
        NSString s => new StringNode(s.Content),
        NSNumber n when n.GetNSNumberType() == NSNumber.BOOLEAN => new BooleanNode(n.ToBool()),
        NSNumber n when n.GetNSNumberType() == NSNumber.INTEGER => new IntegerNode(n.ToLong()),
        NSNumber n => new RealNode(n.ToDouble()),
        NSDate t => new DateNode(t.Date),
        NSData b => new DataNode(b.Bytes),
        _ => throw new FormatException($"Unsupported property-list value {value.GetType().Name}"),
    };

    private static DictionaryNode ToDictionary(NSDictionary d)
    {
        var node = new DictionaryNode();
        foreach (var (key, value) in d)
            node.Add(key, FromNs(value));
        return node;
    }

    private static ArrayNode ToArray(NSArray a)
    {
        var node = new ArrayNode();
        foreach (var value in a)
            node.Add(FromNs(value));
        return node;
    }

    internal static NSObject ToNs(PropertyNode node)
    {
        switch (node)
        {
            case DictionaryNode d:
                var dict = new NSDictionary();
                foreach (var (key, value) in d)
                    dict.Add(key, ToNs(value));
                return dict;
            case ArrayNode a:
                return new NSArray(a.Select(ToNs).ToArray());
            case StringNode s: return new NSString(s.Value);
            case BooleanNode b: return new NSNumber(b.Value);
            case IntegerNode i: return new NSNumber(i.Value);
            case RealNode r: return new NSNumber(r.Value);
            case DateNode t: return new NSDate(t.Value);
            case DataNode b: return new NSData(b.Value);
            default: throw new FormatException($"Unsupported property node {node.GetType().Name}");
        }
    }
}
