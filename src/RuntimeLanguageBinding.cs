/*
 * Records that describe how one language sees a runtime: a binding holds a language id, its type
 * names paired with native types, and members that can each name the native function they call.
 */
using System.Collections.Generic;

namespace RuntimeCore;

public sealed record RuntimeLanguageBinding(
    string LanguageId, IReadOnlyList<RuntimeLanguageType> Types, IReadOnlyList<RuntimeLanguageMember> Members);

/// <summary>
/// NativeType is the C-side type behind Name.
/// </summary>
public sealed record RuntimeLanguageType(string Name, string NativeType);

public sealed record RuntimeLanguageParameter(string Name, string Type);

/// <summary>
/// A Procedure returns nothing; a Subroutine returns its ReturnType.
/// </summary>
public sealed record RuntimeLanguageMember(
    RuntimeLanguageMemberKind Kind,
    string Name,
    IReadOnlyList<RuntimeLanguageParameter> Parameters,
    string? ReturnType = null,
    string? Documentation = null,
    string? NativeFunction = null);

public enum RuntimeLanguageMemberKind
{
    Procedure,
    Subroutine
}
