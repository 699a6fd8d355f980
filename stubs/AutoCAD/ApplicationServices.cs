// Stand-in for AutoCAD: its system variables and the command line of the active drawing.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            return systemVariables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            systemVariables[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new Document();
    }

    public class Document
    {
        // Echoes the command as the command line would show it; the stand-in runs no command.
        public void SendStringToExecute(string command, bool activate, bool wrapUp, bool echo)
        {
            Console.WriteLine("Command: " + command.TrimEnd('\n'));
        }
    }
}
