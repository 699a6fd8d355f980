// Stand-in for AutoCAD: the interface of a plug-in that AutoCAD starts when it loads its assembly.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
