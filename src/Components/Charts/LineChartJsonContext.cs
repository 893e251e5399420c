using System.Text.Json.Serialization;

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>Source-generated JSON encoding of drawings and their extensions.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LineChartModuleDrawing))]
[JsonSerializable(typeof(LineChartModuleExtension))]
internal sealed partial class LineChartJsonContext : JsonSerializerContext;
