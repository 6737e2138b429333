// Part of the WolvenKit stand-in: the object graph of its CR2W files as JSON. Properties (read-write) and public fields
// are written by name; primitives as their plain values, enums by member name, bytes as base64, handles as their
// object, resource references as their depot path (or hash). A value whose class is not the declared one is written
// with "$type" (inside its object, or as {"$type", "$value"}), so the graph reads back polymorphically.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using WolvenKit.RED4.Types;

namespace WolvenKit.RED4.Archive.IO;

internal sealed class RedGraph(Func<string, bool> unknownType)
{
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class SkipAttribute : Attribute { }

    internal static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private static readonly Assembly Own = typeof(RedGraph).Assembly;
    private static readonly ConcurrentDictionary<Type, MemberInfo[]> Members = new();

    /// <summary>
    /// Copies by writing the graph to JSON text and reading it back, so an object reached through
    /// two handles is written twice and comes back as two separate objects.
    /// </summary>
    public static object Copy(object value)
    {
        var graph = new RedGraph(null);
        return graph.Read(JsonNode.Parse(graph.Write(value, typeof(object))?.ToJsonString(Options) ?? "null"), typeof(object));
    }

    public JsonNode Write(object value, Type declared)
    {
        if (value is null) return null;
        var type = value.GetType();
        var node = WriteExact(value, type);
        // Only a value whose class is exactly the declared one goes without a marker. For example,
        // a CEvaluatorFloatConst in a CHandle<IEvaluatorFloat> is written with "$type":
        // "WolvenKit.RED4.Types.CEvaluatorFloatConst" first, while a class from another assembly
        // gets its assembly-qualified name.
        if (type == declared || Nullable.GetUnderlyingType(declared) == type) return node;
        var name = type.Assembly == Own ? type.FullName : type.AssemblyQualifiedName;
        if (node is JsonObject o && !o.ContainsKey("$type")) { o.Insert(0, "$type", name); return o; }
        return new JsonObject { ["$type"] = name, ["$value"] = node };
    }

    private JsonNode WriteExact(object value, Type type)
    {
        switch (value)
        {
            case IRedValue primitive: return Write(primitive.Raw, primitive.Raw?.GetType());
            case ResourcePath path: return path.GetResolvedText() is { } text ? JsonValue.Create(text) : JsonValue.Create(path.GetRedHash());
            case IRedRef reference: return Write(reference.DepotPath, typeof(ResourcePath));
            case IRedBaseHandle handle: return Write(handle.GetValue(), type.GetGenericArguments()[0]);
            case string or bool or char: return JsonValue.Create(value.ToString());
            case Enum: return JsonValue.Create(value.ToString());
            case byte[] bytes: return JsonValue.Create(Convert.ToBase64String(bytes));
            case IList list:
                var element = ElementType(type);
                return new JsonArray([.. list.Cast<object>().Select(item => Write(item, element))]);
        }
        // Numbers are written as invariant-culture strings, not JSON numbers, so 1.5f becomes
        // "1.5", and ReadExact parses them back.
        if (type.IsPrimitive || value is decimal) return JsonValue.Create(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        var result = new JsonObject();
        foreach (var member in MembersOf(type))
            result[member.Name] = member is PropertyInfo p ? Write(p.GetValue(value), p.PropertyType) : Write(((FieldInfo)member).GetValue(value), ((FieldInfo)member).FieldType);
        return result;
    }

    public object Read(JsonNode node, Type declared)
    {
        if (node is null) return declared.IsValueType ? Activator.CreateInstance(declared) : null;
        if (node is JsonObject o && o["$type"] is { } typeName)
        {
            var name = (string)typeName;
            var type = Own.GetType(name) ?? Type.GetType(name);
            // A handle's object carries its own class: the marker is the handle's only when it holds a value.
            if (type != null && !o.ContainsKey("$value") && !declared.IsAssignableFrom(type)) return ReadExact(node, declared);
            if (type == null)
            {
                // An unknown class reads as null, or as the declared value type's default, when
                // unknownType answers true; otherwise the read fails.
                if (unknownType?.Invoke($"Unknown class {name}") == true) return declared.IsValueType ? Activator.CreateInstance(declared) : null;
                throw new InvalidDataException($"Unknown class {name}.");
            }
            return ReadExact(o.ContainsKey("$value") ? o["$value"] : o, type);
        }
        return ReadExact(node, declared);
    }

    private object ReadExact(JsonNode node, Type type)
    {
        if (node is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (typeof(IRedValue).IsAssignableFrom(type))
        {
            var constructor = type.GetConstructors().FirstOrDefault(c => c.GetParameters() is [var p] && p.ParameterType != type);
            if (constructor != null) return constructor.Invoke([Read(node, constructor.GetParameters()[0].ParameterType)]);
            var wrapper = Activator.CreateInstance(type);
            type.GetProperty("Value")!.SetValue(wrapper, Read(node, type.GetProperty("Value")!.PropertyType));
            return wrapper;
        }
        if (type == typeof(ResourcePath))
            return node.GetValueKind() == JsonValueKind.Number ? new ResourcePath(node.GetValue<ulong>()) : new ResourcePath((string)node);
        if (typeof(IRedRef).IsAssignableFrom(type))
        {
            var reference = Activator.CreateInstance(type);
            type.GetProperty("DepotPath")!.SetValue(reference, Read(node, typeof(ResourcePath)));
            return reference;
        }
        if (typeof(IRedBaseHandle).IsAssignableFrom(type))
        {
            var handle = Activator.CreateInstance(type);
            type.GetProperty("Chunk")!.SetValue(handle, Read(node, type.GetGenericArguments()[0]));
            return handle;
        }
        if (type == typeof(string)) return (string)node;
        if (type.IsEnum) return Enum.Parse(type, (string)node);
        if (type == typeof(byte[])) return Convert.FromBase64String((string)node);
        if (type == typeof(bool)) return bool.Parse((string)node);
        if (type == typeof(char)) return ((string)node)[0];
        if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType((string)node, type, System.Globalization.CultureInfo.InvariantCulture);
        if (type.IsArray)
        {
            var items = node.AsArray();
            var array = Array.CreateInstance(type.GetElementType()!, items.Count);
            for (int i = 0; i < items.Count; i++) array.SetValue(Read(items[i], type.GetElementType()!), i);
            return array;
        }
        var result = Activator.CreateInstance(type, true)!;
        if (result is IList list)
        {
            var element = ElementType(type);
            foreach (var item in node.AsArray()) list.Add(Read(item, element));
            return result;
        }
        var members = MembersOf(type);
        foreach (var (key, child) in node.AsObject())
        {
            switch (members.FirstOrDefault(m => m.Name == key))
            {
                case PropertyInfo p: p.SetValue(result, Read(child, p.PropertyType)); break;
                case FieldInfo f: f.SetValue(result, Read(child, f.FieldType)); break;
            }
        }
        return result;
    }

    private static Type ElementType(Type type) =>
        type.IsArray ? type.GetElementType()! :
        type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))?.GetGenericArguments()[0] ?? typeof(object);

    /// <summary>
    /// This is cached per type. It takes read-write properties of any visibility, so RedBuffer's
    /// internal Bytes is written, but only public fields. [Skip] drops DataBuffer's Data, which
    /// only forwards to Buffer.Data.
    /// </summary>
    private static MemberInfo[] MembersOf(Type type) => Members.GetOrAdd(type, t =>
        [.. t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod != null && p.SetMethod != null && p.GetCustomAttribute<SkipAttribute>() == null),
         .. t.GetFields(BindingFlags.Public | BindingFlags.Instance)]);
}
