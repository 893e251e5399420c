/*
 * Renders DocumentFrame once with HTML bytes and then twice more with changed parameters. It
 * watches the ObjectUrls script module: the bytes go to its show call, the iframe carries the
 * sandbox, and empty content turns into a clear call.
 */
using System.Text;
using Jalronor.Sdk.Ui.Components.Media;

namespace Jalronor.Sdk.Ui.Tests.Media;

public class DocumentFrameTests : KitTest
{
    [Fact]
    public void HandsTheDocumentToASandboxedFrameOnce()
    {
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Components/Media/ObjectUrls.js");
        ReadOnlyMemory<byte> page = Encoding.UTF8.GetBytes("<p>Report</p>");
        var frame = Render<DocumentFrame>(parameters => parameters
            .Add(frame => frame.Content, page)
            .Add(frame => frame.Title, "Report")
            .AddUnmatched("class", "wide"));

        var iframe = frame.Find("iframe");
        // An empty sandbox attribute keeps every sandbox restriction in force, and the unmatched
        // class follows the frame's own class.
        Assert.Equal(("document-frame wide", "Report", ""), (iframe.ClassName, iframe.GetAttribute("title"), iframe.GetAttribute("sandbox")));
        Assert.Equal("text/html; charset=utf-8", module.VerifyInvoke("show").Arguments[2]);

        // The same memory again is not sent again; scripts are let in only when allowed.
        frame.Render(parameters => parameters.Add(frame => frame.Permissions, FramePermissions.AllowScripts));
        Assert.Single(module.Invocations["show"]);
        Assert.Equal("allow-scripts", frame.Find("iframe").GetAttribute("sandbox"));

        // Empty content calls clear instead of show.
        frame.Render(parameters => parameters.Add(frame => frame.Content, ReadOnlyMemory<byte>.Empty));
        module.VerifyInvoke("clear");
    }
}
