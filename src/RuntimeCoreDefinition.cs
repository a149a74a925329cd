using System.Collections.Generic;

namespace RuntimeCore;

public sealed record RuntimeCoreDefinition(
    string Id,
    string DisplayName,
    string Description,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<string> NativeFunctions,
    bool UsesSdl2,
    bool Headless,
    IReadOnlyList<string> Languages,
    string? HeaderTemplate,
    bool ThreadSafe);

/// <summary>
/// The screen size that the C source starts with.
/// </summary>
public sealed record RuntimeCoreContext(int ScreenWidth, int ScreenHeight);
