// Stand-in for the 1C platform's COM connector, written for this project: Запрос, its result and
// selection. The selection's columns are properties named by the query's aliases (the real
// connector gives them through IDispatch); here each set of columns gets a class built at run time.
namespace OneCCom;

using System.Reflection;
using System.Reflection.Emit;

/// <summary>NewObject("Запрос").</summary>
public sealed class Query
{
    private readonly DataFile _data;
    private readonly Dictionary<string, object?> _params = new(StringComparer.OrdinalIgnoreCase);

    internal Query(DataFile data) => _data = data;

    public string Текст { get; set; } = "";

    public void УстановитьПараметр(string name, object? value) => _params[name] = value;

    public QueryResult Выполнить() => new(_data.Rows(Текст, _params));
}

public sealed class QueryResult
{
    private static readonly ModuleBuilder Module = AssemblyBuilder
        .DefineDynamicAssembly(new AssemblyName("OneCCom.Selections"), AssemblyBuilderAccess.Run)
        .DefineDynamicModule("OneCCom.Selections");
    private static readonly Dictionary<string, Type> Types = new();

    private readonly List<Dictionary<string, object?>> _rows;

    internal QueryResult(List<Dictionary<string, object?>> rows) => _rows = rows;

    public Selection Выбрать()
    {
        var columns = _rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var sel = (Selection)Activator.CreateInstance(SelectionType(columns))!;
        sel.Rows = _rows;
        return sel;
    }

    /// <summary>A Selection subclass with one object property per column.</summary>
    private static Type SelectionType(List<string> columns)
    {
        var key = string.Join("\n", columns);
        lock (Types)
        {
            if (Types.TryGetValue(key, out var t)) return t;
            var tb = Module.DefineType("OneCCom.Selection" + Types.Count,
                TypeAttributes.Public | TypeAttributes.Sealed, typeof(Selection));
            tb.DefineDefaultConstructor(MethodAttributes.Public);
            var column = typeof(Selection).GetMethod("Column", BindingFlags.Instance | BindingFlags.NonPublic)!;
            foreach (var c in columns)
            {
                var get = tb.DefineMethod("get_" + c,
                    MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig,
                    typeof(object), Type.EmptyTypes);
                var il = get.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, c);
                il.Emit(OpCodes.Call, column);
                il.Emit(OpCodes.Ret);
                tb.DefineProperty(c, PropertyAttributes.None, typeof(object), null).SetGetMethod(get);
            }
            return Types[key] = tb.CreateType()!;
        }
    }
}

/// <summary>Выборка: Следующий() moves to the next row; columns are read as properties.</summary>
public class Selection
{
    private int _at = -1;

    internal List<Dictionary<string, object?>> Rows { get; set; } = new();

    public bool Следующий() => ++_at < Rows.Count;

    protected object? Column(string name) => Rows[_at].TryGetValue(name, out var v) ? v : null;
}
