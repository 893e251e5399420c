/*
 * Carries eight required, init-only on/off switches for code editor assists, so every flag must be
 * set when an instance is created and none can change afterward; as a record, two instances with
 * equal flags compare equal.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalronor.Sdk.Ui.Components.Editor;

using Microsoft.AspNetCore.Components;

internal sealed record CodeEditorAssists
{
    public required bool Documents {
        get;
        init;
    }

    public required bool Completes {
        get;
        init;
    }

    public required bool Finds {
        get;
        init;
    }

    public required bool Compares {
        get;
        init;
    }

    public required bool Replaces {
        get;
        init;
    }

    public required bool Formats {
        get;
        init;
    }

    public required bool Marks {
        get;
        init;
    }

    public required bool EndsInView {
        get;
        init;
    }
}
