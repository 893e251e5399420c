using System.Diagnostics.CodeAnalysis;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>A column the table tells its host it cannot show.</summary>
public sealed record ElsewhereColumn
{
   /// <summary>The column's key.</summary>
   public required String Key { get; init; }

   /// <summary>The column's label.</summary>
   public required String Label { get; init; }

   /// <summary>Where the column's values can be seen instead.</summary>
   public required String Where { get; init; }
}
