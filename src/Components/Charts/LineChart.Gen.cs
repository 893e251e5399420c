namespace Jalronor.Sdk.Ui.Components.Charts;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
    PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Jalronor.Sdk.Ui.Components.Charts.LineChartModuleDrawing))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Jalronor.Sdk.Ui.Components.Charts.LineChartModuleExtension))]
internal sealed partial class LineChartJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
