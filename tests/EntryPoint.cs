using System;
using System.IO;
using System.Reflection;

internal static class EntryPoint
{
    // Runs the program's entry point with the given arguments and returns what it printed.
    public static string Run(Assembly program, params string[] args)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            program.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }
}
