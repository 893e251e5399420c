namespace Jalronor.Sdk.Ui
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Jalronor.Sdk.Ui.Components.Editor.SearchMatches))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Jalronor.Sdk.Ui.Components.Feedback.NotificationMeasure))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Jalronor.Sdk.Ui.Components.Overlays.PopupMeasure))]
    internal sealed partial class ModuleJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
