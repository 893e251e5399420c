/*
 * Renders an empty div, then on first render imports a script module and asks it to draw a
 * comparison of Before and After there. It passes a .NET reference so the script can report a
 * change count through Compared to OnCompared. NextAsync and PreviousAsync forward navigation to
 * that module and do nothing before it loads. DisposeAsync releases the module and the .NET
 * reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Editor;

public sealed class CodeComparison: ComponentBase, IAsyncDisposable {
	[Inject]
	IJSRuntime Scripts { get; set; } = default!;

	[Parameter] [EditorRequired]
	public required string Before { get; set; }

	[Parameter] [EditorRequired]
	public required string After { get; set; }

	[Parameter] [EditorRequired]
	public required string BeforeLabel { get; set; }

	[Parameter] [EditorRequired]
	public required string AfterLabel { get; set; }

	[Parameter]
	public CodeLanguage Language { get; set; }

	[Parameter]
	public EventCallback<int> OnCompared { get; set; }

	ElementReference _host;

	IJSObjectReference? _module;

	DotNetObjectReference<CodeComparison>? _self;

	bool _disposed;

	[JSInvokable]
	public Task Compared(int changes) => OnCompared.InvokeAsync(changes);

	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "code-comparison");
		builder.AddAttribute(2, "data-language", Language);
		builder.AddAttribute(3, "b-njuhgs91y7");
		// The host reference is only usable after rendering, which is why every script call starts
		// in OnAfterRenderAsync.
		builder.AddElementReferenceCapture(4, value => _host = value);
		builder.CloseElement();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender) {
		if (!firstRender) {
			return;
		}

		var module = await Scripts.InvokeAsync<IJSObjectReference>("import", CodeEditor.TheModule);
		// Disposal may happen while the import is awaited; the flag set in DisposeAsync makes the
		// late module get released instead of kept.
		if (_disposed) {
			await ScriptModules.LetGoAsync(module, null);
			return;
		}

		_module = module;
		_self = DotNetObjectReference.Create(this);
		await _module.InvokeVoidAsync("compare", _host, Before, After, Language.ToString(), BeforeLabel, AfterLabel, _self);
	}

	async Task StepAsync(string step) {
		if (_module is not null) {
			await _module.InvokeVoidAsync(step, _host);
		}
	}

	public Task NextAsync() => StepAsync("nextChange");

	public Task PreviousAsync() => StepAsync("previousChange");

	public async ValueTask DisposeAsync() {
		_disposed = true;
		await ScriptModules.LetGoAsync(_module, "uncompare", _host);
		_module = null;
		_self?.Dispose();
		_self = null;
	}
}
