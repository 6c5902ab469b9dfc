// STAND-IN for a tool's VFP COM component (notes.NotesCommand), which this machine, having no
// COM, cannot activate. A plain .NET object that the tests hand to CommandInvoker.Ejecutar in
// place of the activated component: members called by name, object-typed parameters.
namespace Stubs;

public class NotesCommand
{
    public object oCon { get; set; }
    public object oArgs { get; set; }
    public List<string> Notes { get; } = new List<string>();

    // Signed command: the values arrive typed, in the signature's order.
    public object Add(object text, object priority, object pinned)
    {
        string line = text + " [" + priority.GetType().Name + " " + priority + "]" + ((bool)pinned ? " pinned" : "");
        Notes.Add(line);
        ((dynamic)oCon).WriteLine("added " + line);
        return true;
    }

    // .F.: nothing to list.
    public object List(object sort, object since)
    {
        return Notes.Count > 0;
    }

    // An error raised inside the component.
    public object Lock(object reason)
    {
        throw new InvalidOperationException("the table is locked: " + reason);
    }

    // Commands not signed in the schema land here; .T., as a VFP method with no RETURN.
    public object Run(object con, object args)
    {
        ((dynamic)con).WriteLine("run " + ((dynamic)args).MatchedCommand());
        return true;
    }
}
