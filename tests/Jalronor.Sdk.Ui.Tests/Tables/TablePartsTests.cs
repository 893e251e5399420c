/*
 * Renders table rows and cells on their own and checks the roles, classes and ARIA attributes they
 * write, the attributes they refuse, and a column grip whose script module is mocked. CallAsync
 * stands in for the script by calling back into the .NET reference that the grip passes to its
 * keep call.
 */
using System.Reflection;
using Jalronor.Sdk.Ui.Primitives.Tables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Tests.Tables;

/// <summary>The rows, cells and grips an application lays out itself.</summary>
public class TablePartsTests : KitTest
{
    internal const string GripModule = "./_content/Jalronor.Sdk.Ui/Primitives/Tables/TableCell.js";

    /// <summary>Calls what a script calls on a reference handed to it, by its <see cref="JSInvokableAttribute"/> name.</summary>
    internal static Task CallAsync(object reference, string name, params object[] arguments)
    {
        // The reference is read through its Value property. Single throws unless exactly one
        // method has a JSInvokable identifier equal to name, and the result is cast to Task, so
        // the callback must return one.
        object target = reference.GetType().GetProperty("Value")!.GetValue(reference)!;
        MethodInfo method = target.GetType().GetMethods().Single(each => each.GetCustomAttribute<JSInvokableAttribute>()?.Identifier == name);
        return (Task)method.Invoke(target, arguments)!;
    }

    private readonly BunitJSModuleInterop _grip;

    /// <summary>
    /// Sets up the grip's module for every test so that the cell's import is answered.
    /// </summary>
    public TablePartsTests() => _grip = JSInterop.SetupModule(GripModule);

    [Fact]
    public void AHeaderRowMakesItsCellsColumnHeaders()
    {
        var header = Render<TableRow>(row => row
            .Add(each => each.Header, true)
            .Add(each => each.ChildContent, (RenderFragment)(builder =>
            {
                builder.OpenComponent<TableCell>(0);
                builder.AddComponentParameter(1, nameof(TableCell.ChildContent), (RenderFragment)(text => text.AddContent(0, "Name")));
                builder.CloseComponent();
            })));
        var row = Render<TableRow>(each => each.Add(row => row.Selected, true).Add(row => row.Class, "mine"));

        // A cell inside a header row gets role columnheader, a header row carries no
        // aria-selected, and the caller's class follows the row's own classes.
        Assert.Equal("columnheader", header.Find(".table-cell").GetAttribute("role"));
        Assert.Null(header.Find("[role=row]").GetAttribute("aria-selected"));
        Assert.Equal("table-row table-row-selected mine", row.Find("[role=row]").ClassName);
        Assert.Equal("true", row.Find("[role=row]").GetAttribute("aria-selected"));
    }

    [Fact]
    public void ARowOrACellRefusesTheAttributesItWritesItself()
    {
        Assert.Throws<InvalidOperationException>(() => Render<TableRow>(row => row.AddUnmatched("aria-selected", "true")));
        // The check ignores case: Role, capitalised, is still refused.
        Assert.Throws<InvalidOperationException>(() => Render<TableCell>(cell => cell.AddUnmatched("Role", "cell")));
    }

    [Fact]
    public async Task ACellWithAWidthAndAResizeHasAGripThatIsDraggedSteppedAndFitted()
    {
        List<int> widths = [];
        _grip.Setup<int>("fit", _ => true).SetResult(2000);
        var cell = Render<TableCell>(each => each
            .Add(cell => cell.Width, 100)
            .Add(cell => cell.Column, "Name")
            .Add(cell => cell.OnResize, width => widths.Add(width)));

        var grip = cell.Find("[role=separator]");
        Assert.Equal(("Resize column Name", "100"), (grip.GetAttribute("aria-label"), grip.GetAttribute("aria-valuenow")));
        var keep = _grip.VerifyInvoke("keep");
        // The arguments after the first two are the bounds 60 and 1200; the second argument is the
        // reference the script calls back on.
        Assert.Equal([60, 1200], keep.Arguments.Skip(2));

        await cell.InvokeAsync(() => CallAsync(keep.Arguments[1]!, "Dragged", 30));
        grip.KeyDown(new KeyboardEventArgs { Key = "ArrowLeft", AltKey = true });
        grip.KeyDown(new KeyboardEventArgs { Key = "ArrowLeft" });
        grip.DoubleClick();
        // Dragging to 30 reports the minimum, 60. Only one of the two ArrowLeft presses reports a
        // width, 84. Fitting to the script's 2000 reports the maximum, 1200.
        Assert.Equal([60, 84, 1200], widths);
    }

    [Fact]
    public void ACellWithoutAResizeOrAWidthHasNoGrip()
    {
        // A grip appears only when a cell has both a width and a resize callback.
        Assert.Empty(Render<TableCell>(cell => cell.Add(each => each.Width, 100)).FindAll("[role=separator]"));
        Assert.Empty(Render<TableCell>(cell => cell.Add(each => each.OnResize, _ => { })).FindAll("[role=separator]"));
    }
}
