using System;
using System.IO;
using System.Linq;
using RuntimeCore;
using RuntimeCore.Graphics;

// Does the compiler's part: shows one language's binding and writes the C runtime it would include.
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: Example LANGUAGE WIDTH HEIGHT OUTPUT.c");
    return 2;
}

IRuntimeCore core = new GraphicsRuntimeCore();
if (!core.LanguageBindings.TryGetValue(args[0], out var binding))
{
    Console.Error.WriteLine($"unknown language '{args[0]}'; known: {string.Join(", ", core.Definition.Languages)}");
    return 1;
}

foreach (var member in binding().Members)
    Console.WriteLine($"{member.Name}({string.Join(", ", member.Parameters.Select(parameter => parameter.Type))}) -> {member.NativeFunction}");
File.WriteAllText(args[3], core.GetSourceTemplate(new RuntimeCoreContext(int.Parse(args[1]), int.Parse(args[2]))));
return 0;
