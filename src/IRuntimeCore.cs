using System;
using System.Collections.Generic;

namespace RuntimeCore;

/// <summary>
/// A runtime core describes itself, binds its native functions to each language's names and
/// supplies the C source that a compiled program includes.
/// </summary>
public interface IRuntimeCore
{
    RuntimeCoreDefinition Definition { get; }

    IReadOnlyDictionary<string, Func<RuntimeLanguageBinding>> LanguageBindings { get; }

    IReadOnlyDictionary<string, RuntimeLanguageBinding> DefineLanguageBindings();

    string GetSourceTemplate(RuntimeCoreContext context);
}
