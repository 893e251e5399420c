namespace Jalronor.Sdk.Ui;

/// <summary>Joining words into a sentence.</summary>
internal static class Words
{
    /// <summary>Joins the words that are there with a space, skipping the missing ones.</summary>
    public static string Join(params string?[] words)
    {
        // Empty strings are not skipped, so they still add a space; no words give an empty string.
        var built = new System.Text.StringBuilder();
        foreach (var next in words)
        {
            if (next is null)
                continue;

            if (built.Length > 0)
                built.Append(' ');

            built.Append(next);
        }

        return built.ToString();
    }
}
