// Stand-in for Autodesk Revit's ControlledApplication (RevitAPI is not served by any package registry).
// Brimeto.AuthAPI only names this type to find the host's assembly when it writes its log footer.
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
    }
}
