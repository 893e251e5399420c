using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>
/// Source-generated JSON context for the graph
/// plane's UI-to-worker drawing contract.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(GraphModuleDrawing))]
internal sealed partial class GraphJsonContext : JsonSerializerContext;
