// Stand-in for AutoCAD: the host program, acad.exe PLUGIN.dll [MAIN.cuix]. It does with a plug-in
// what AutoCAD does: it loads the assembly, starts each extension application and runs the
// message loop for a few seconds before it ends them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD
{
    internal static class Host
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: acad.exe PLUGIN.dll [MAIN.cuix]");
                return;
            }
            string mainCui = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad.cuix"));
            ApplicationServices.Core.Application.SetSystemVariable("MENUNAME", Path.ChangeExtension(mainCui, null));

            List<IExtensionApplication> applications = new List<IExtensionApplication>();
            foreach (Type type in Assembly.LoadFrom(args[0]).GetExportedTypes())
            {
                if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                    applications.Add((IExtensionApplication)Activator.CreateInstance(type));
            }
            foreach (IExtensionApplication application in applications)
                application.Initialize();

            System.Windows.Forms.Timer close = new System.Windows.Forms.Timer();
            close.Interval = 3000;
            close.Tick += delegate
            {
                close.Stop();
                System.Windows.Forms.Application.ExitThread();
            };
            close.Start();
            System.Windows.Forms.Application.Run();

            foreach (IExtensionApplication application in applications)
                application.Terminate();
        }
    }
}
