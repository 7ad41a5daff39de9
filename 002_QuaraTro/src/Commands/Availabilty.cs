/*
 * Decides whether the add-in's ribbon commands are enabled in Revit. AvailabilityBase holds the
 * shared checks: a document must be open, and the first record of the "Settings" collection in the
 * LiteDB file at AppBar.LicDbConn must carry a paid or free flag. A subclass that lists
 * IExternalCommandAvailability but declares no method of its own uses the public base
 * IsCommandAvailable as its interface method. A subclass that declares a new IsCommandAvailable
 * replaces that method for Revit. Every license check reopens the database, so a changed record
 * affects the next availability query.
 */
using System;
using System.Linq;
using QuaraTro.Models;
using LiteDB;
using ServiceStack;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaraTro.UI.ViewModels;
using QuaraTro.UI.Views;
using QuaraTro.Helpers;


namespace QuaraTro.Commands
{
    public abstract class AvailabilityBase
{

    /// <summary>
    /// Returns false when no document is open in Revit, which shows up as a null ActiveUIDocument.
    /// </summary>
    public bool ActiveDocument(UIApplication applicationData)
    {
        if (applicationData.ActiveUIDocument == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads only the first record of the Settings collection. An empty collection gives false,
    /// because Any is tested before First is called.
    /// </summary>
    public bool ActivePaidLicense()
    {

        var isPaid = false;
        using (var db = new LiteDatabase(AppBar.LicDbConn))
        {
            var col = db.GetCollection<Settings>("Settings");
            var lastLicenseCheck = col.FindAll();
            if (col.FindAll().Any() && lastLicenseCheck.First().ProjectSetupAuthorized)
            {
                isPaid = true;
            }
        }

        return isPaid;

    }




    /// <summary>
    /// Uses the same lookup as ActivePaidLicense, but returns the FindReplaceAuthorized flag of the
    /// first record.
    /// </summary>
    public bool ActiveFreeLicense()
    {

        var isFree = false;
        using (var db = new LiteDatabase(AppBar.LicDbConn))
        {
            var col = db.GetCollection<Settings>("Settings");
            var lastLicenseCheck = col.FindAll();
            if (col.FindAll().Any() && lastLicenseCheck.First().FindReplaceAuthorized)
            {
                isFree = true;
            }
        }

        return isFree;
    }

    /// <summary>
    /// This is the shared rule for subclasses that have no method of their own. The command is
    /// available only with an open document and a paid license, and the selected categories are
    /// ignored.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {

        if (!ActiveDocument(applicationData))
        {
            return false;
        }

        if (!ActivePaidLicense())
        {
            return false;
        }
        return true;

    }


}


    public class RefactorNamesAvailability : AvailabilityBase, IExternalCommandAvailability
    {
        /// <summary>
        /// Hides the base rule. With an open document, the result is true only when the paid flag
        /// is set and false whenever it is off.
        /// </summary>
        public new bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {

            if (!ActiveDocument(applicationData))
            {
                return false;
            }

            if (ActivePaidLicense())
            {
                return true;
            }

            ActiveFreeLicense();

            return false;

        }
    }


    /// <summary>
    /// Declares no method, so Revit gets the base rule: an open document plus a paid license.
    /// </summary>
    public class ProjectSetupAvailability : AvailabilityBase, IExternalCommandAvailability
    {


    }

    /// <summary>
    /// Always available, even with no document open, and never reads the license database.
    /// </summary>
    public class LicenseButtonAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {

                return true;

        }
    }

    public class CreateParentViewButtonAvailability : AvailabilityBase, IExternalCommandAvailability
    {

    }

    public class ToggleViewPlanTypeButtonAvailability : AvailabilityBase, IExternalCommandAvailability
    {

        /// <summary>
        /// Adds view checks to the base rule. The active view must be a floor or ceiling plan whose
        /// name does not end in __RC or __FL.
        /// </summary>
        public new bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {

            if (!ActiveDocument(applicationData))
            {
                return false;
            }

            if (!ActivePaidLicense())
            {
                return false;
            }

            // Any exception while reading the active view's type makes the command unavailable
            // instead of reaching Revit.
            try
            {
                var active = applicationData.ActiveUIDocument.ActiveView.ViewType == ViewType.FloorPlan ||
                             applicationData.ActiveUIDocument.ActiveView.ViewType == ViewType.CeilingPlan;

                if (!active)
                {
                    return false;
                }
                
            }
            catch (Exception e)
            {
                return false;
            }

            var activeViewName = applicationData.ActiveUIDocument.ActiveView.Name;

            bool NameIsMangled()
            {
                // The pattern is anchored at the end: "Level 1__FL" matches and disables the
                // command, while "Level 1__FL copy" does not.
                var match = System.Text.RegularExpressions.Regex.Match(activeViewName, "(__RC$|__FL$)");
                return match.Success;
            }

            if (NameIsMangled())
            {
                return false;
            }

            return true;
        }
    }

    public class ImportTitleblocksButtonAvailability: AvailabilityBase, IExternalCommandAvailability
    {

    }
}
