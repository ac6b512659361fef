/*
 * Gives tests reflection access, by name, to MainForm's private fields and methods. It also adds
 * helpers that load a fresh connection snapshot into the form and read back the rows the grid is
 * bound to.
 */
using System.Reflection;
using TCPViewerPro;

namespace TCPViewerPro.Tests;

/// <summary>Reaches MainForm's private members the way its own event handlers do.</summary>
static class FormAccess
{
    /// <summary>
    /// Covering instance, static, public and non-public members lets one lookup find any member.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static T Get<T>(this MainForm form, string name) => (T)typeof(MainForm).GetField(name, Any)!.GetValue(form)!;
    public static void Set(this MainForm form, string name, object? value) => typeof(MainForm).GetField(name, Any)!.SetValue(form, value);
    /// <summary>
    /// A name that does not exist surfaces as NullReferenceException; an exception thrown by the
    /// invoked method arrives wrapped in TargetInvocationException.
    /// </summary>
    public static object? Call(this MainForm form, string name, params object?[] args) => typeof(MainForm).GetMethod(name, Any)!.Invoke(form, args);

    /// <summary>Reads the connection tables into current and applies the filter, as a refresh does.</summary>
    public static void ReadSnapshot(this MainForm form)
    {
        var rows = (System.Collections.IList)form.Call("ReadConnections")!;
        var current = form.Get<System.Collections.IList>("current");
        // current is cleared and refilled in place, so the form keeps the same list object.
        current.Clear();
        foreach (var row in rows) current.Add(row);
        form.Call("ApplyFilter");
        form.Call("RefreshProcesses", current);
    }

    /// <summary>
    /// The binding source's list holds the rows left after filtering and sorting.
    /// </summary>
    public static List<object> Visible(this MainForm form) => form.Get<BindingSource>("binding").List.Cast<object>().ToList();
    public static object? Prop(this object row, string name) => row.GetType().GetProperty(name)!.GetValue(row);
}
