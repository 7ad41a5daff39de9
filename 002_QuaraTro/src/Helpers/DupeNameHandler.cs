using Autodesk.Revit.DB;

namespace QuaraTro.Helpers
{
    /// <summary>
    /// On a copy, types whose names the destination already has are taken from the destination.
    /// </summary>
    public class DupeNameHandler : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
