/*
 * Installs or removes a Revit add-in manifest for Revit 2020 through 2024 in the machine-wide
 * Addins folders. Run with no arguments, it fills the XML template with a version-specific DLL
 * path under the executable's folder and writes one manifest per version. Run with "remove" as the
 * first argument, it deletes those same manifests instead. A missing version folder is skipped
 * silently in both modes, so one absent Revit version does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AddIns
{
    internal class Program
    {
        /// <summary>
        /// Machine-wide data folder, ProgramData on Windows, shared by every manifest path below.
        /// </summary>
        private static readonly string AppData =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Folder of the running assembly; each version's DLL is expected in a RevitYYYY subfolder
        /// here, e.g. &lt;dir&gt;\Revit2021\QuaraTro.dll.
        /// </summary>
        private static readonly string GardeniaRootDir =
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Manifest template whose ADD_IN_DIR placeholder is replaced with the full DLL path before
        /// writing.
        /// </summary>
        private const string BaseText = @"<?xml version=""1.0"" encoding=""utf-8""?>
<RevitAddIns>
    <AddIn Type=""Application"">
        <FullClassName>QuaraTro.AppBar</FullClassName>
        <ClientId>d7d9251f-d7e1-42d9-bbdd-5f61c390309f</ClientId>
        <Name>GaltaToProjectSetup</Name>
        <Assembly>ADD_IN_DIR</Assembly>
        <VendorId>AECS</VendorId>
        <VendorDescription>Toolbar Vendor, vendor.example</VendorDescription>
    </AddIn>
</RevitAddIns>";

        public static void Main(string[] args)
        {
            // The length check guards the index on empty args; the match is case-sensitive, so
            // "Remove" or any other argument falls through to install.
            if (args.Length != 0 && args[0] == "remove")
            {
                TryRemove();

                return;
            }

            Console.WriteLine("Creating manifest files... Please wait.");
            Console.WriteLine(BaseText);

            WriteFile2020();
            WriteFile2021();
            WriteFile2022();
            WriteFile2023();
            WriteFile2024();
        }

        /// <summary>
        /// Deletes the same five manifest paths the install writes, so the two lists must stay in
        /// step when a version is added.
        /// </summary>
        private static void TryRemove()
        {
            var path = AppData + @"\Autodesk\Revit\Addins\2020\GARDENIAToolbar.addin";
            var path2 = AppData + @"\Autodesk\Revit\Addins\2021\GARDENIAToolbar.addin";
            var path3 = AppData + @"\Autodesk\Revit\Addins\2022\GARDENIAToolbar.addin";
            var path4 = AppData + @"\Autodesk\Revit\Addins\2023\GARDENIAToolbar.addin";
            var path5 = AppData + @"\Autodesk\Revit\Addins\2024\GARDENIAToolbar.addin";

            var paths = new List<string> { path, path2, path3, path4, path5 };

            foreach (var item in paths)
            {
                try
                {
                    // File.Delete does nothing when only the file is missing but throws
                    // DirectoryNotFoundException when the version folder is absent; catching it
                    // lets the loop continue, while other errors such as denied access still
                    // propagate.
                    File.Delete(item);
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
        }

        private static void WriteFile2019()
        {
            var dllLocation = GardeniaRootDir + @"\Revit2019\QuaraTro.dll";
            var path = AppData + @"\Autodesk\Revit\Addins\2019\GARDENIAToolbar.addin";

            var text = BaseText.Replace("ADD_IN_DIR", dllLocation);
            Console.WriteLine(text);
            File.WriteAllText(path, text);
        }

        private static void WriteFile2020()
        {
            var dllLocation = GardeniaRootDir + @"\Revit2020\QuaraTro.dll";
            var path = AppData + @"\Autodesk\Revit\Addins\2020\GARDENIAToolbar.addin";

            // The template holds one placeholder, so a single replacement yields the final
            // manifest.
            var text = BaseText.Replace("ADD_IN_DIR", dllLocation);
            Console.WriteLine(text);
            try
            {
                // WriteAllText creates or overwrites the manifest, but it does not create the
                // Addins\2020 folder; a missing folder throws and is skipped below, so only
                // installed versions get a manifest.
                File.WriteAllText(path, text);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        private static void WriteFile2021()
        {
            var dllLocation = GardeniaRootDir + @"\Revit2021\QuaraTro.dll";
            var path = AppData + @"\Autodesk\Revit\Addins\2021\GARDENIAToolbar.addin";

            var text = BaseText.Replace("ADD_IN_DIR", dllLocation);
            Console.WriteLine(text);
            try
            {
                File.WriteAllText(path, text);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }


        private static void WriteFile2022()
        {
            var dllLocation = GardeniaRootDir + @"\Revit2022\QuaraTro.dll";
            var path = AppData + @"\Autodesk\Revit\Addins\2022\GARDENIAToolbar.addin";

            var text = BaseText.Replace("ADD_IN_DIR", dllLocation);
            Console.WriteLine(text);
            try
            {
                File.WriteAllText(path, text);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }


        private static void WriteFile2023()
        {
            var dllLocation = GardeniaRootDir + @"\Revit2023\QuaraTro.dll";
            var path = AppData + @"\Autodesk\Revit\Addins\2023\GARDENIAToolbar.addin";

            var text = BaseText.Replace("ADD_IN_DIR", dllLocation);
            Console.WriteLine(text);
            try
            {
                File.WriteAllText(path, text);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
        private static void WriteFile2024()
        {
            var dllLocation = GardeniaRootDir + @"\Revit2024\QuaraTro.dll";
            var path = AppData + @"\Autodesk\Revit\Addins\2024\GARDENIAToolbar.addin";

            var text = BaseText.Replace("ADD_IN_DIR", dllLocation);
            Console.WriteLine(text);
            try
            {
                File.WriteAllText(path, text);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }
}
