/*
 * Lets the user pick a linked Revit model and some of its sheets, then saves them as one project
 * setup record in a LiteDB database and announces it. The constructor loads the link instances of
 * CopyFromLinkedModel.Doc, preselects the first one and fills the sheet list from its link
 * document. The view's SourceModelSelected and SheetSelectionChanged actions rebuild the sheet
 * collections and call CheckSetupRequirements to enable or disable setup. BeginProjectSetup reads
 * the chosen link and the selected sheets, inserts a ProjectSetupInstance, and only then publishes
 * a "Copy." message carrying its id.
 */
using QuaraTro.Commands;
using QuaraTro.Helpers;
using QuaraTro.Models;
using Autodesk.Revit.DB;
using Caliburn.Micro;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace QuaraTro.UI.ViewModels
{
    public class CopyFromLinkedViewModel : Screen
    {
        private readonly IEventAggregator _eventAggregator;

        public BitmapImage Logo { get; }
        public BitmapImage BackgroundImage { get; }

        /// <summary>
        /// Gates the setup action; it starts false and only CheckSetupRequirements sets it true,
        /// once both the available and the selected sheet lists are non-empty.
        /// </summary>
        public bool SetupRequirementsMet { get; set; }
        public bool HasLinkedModels { get; set; }

        public List<RevitLinkInstance> SourceRevitLinks { get; set; }
        public RevitLinkInstance SelectedSourceRevitLink { get; set; }
        /// <summary>
        /// Becomes true only when at least one link is found; with no links the dropdown stays
        /// disabled and SelectedSourceRevitLink stays null.
        /// </summary>
        public bool LinkedModelDropdownEnabled { get; set; }

        /// <summary>
        /// Both lists are replaced with new collections rather than changed in place, so each
        /// replacement needs its own property change notification.
        /// </summary>
        public BindableCollection<SelectableViewSheet> SelectedViewSheets { get; set; } = new BindableCollection<SelectableViewSheet>();
        public BindableCollection<SelectableViewSheet> AvailableViewSheets { get; set; } = new BindableCollection<SelectableViewSheet>();

        public CopyFromLinkedViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // Images & Icons
            Logo = new BitmapImage(new Uri(AppBar.AssemblyPath + "/Resources/logo_white.png"));
            BackgroundImage = new BitmapImage(new Uri(AppBar.AssemblyPath + "/Resources/05.png"));
            // Get Linked RVT files for Combo Box
            SourceRevitLinks = RevitHelpers.LoadLinkedRevitModels(CopyFromLinkedModel.Doc);
            // Check if there are any linked Revit models
            // Serve the user the linked models to select from
            if (SourceRevitLinks.Any())
            {
                LinkedModelDropdownEnabled = true;
                NotifyOfPropertyChange(() => LinkedModelDropdownEnabled);

                // Preselecting the first link fills the sheet list before the user touches the
                // dropdown.
                SelectedSourceRevitLink = SourceRevitLinks.First();

                // Get the view sheets from the linked model
                AvailableViewSheets = new BindableCollection<SelectableViewSheet>(RevitHelpers.GetSelectableViewSheets(SelectedSourceRevitLink.GetLinkDocument()));
                
                // Disable the setup button if no view sheets are available to select, shouldn't happen but just in case
                if (!AvailableViewSheets.Any())
                {
                    // Shown sheets can't exist here, so setup stays off until a selection arrives
                    // through SheetSelectionChanged.
                    SetupRequirementsMet = false;
                    NotifyOfPropertyChange(() => SetupRequirementsMet);
                }
            }
        }

        private void CheckSetupRequirements()
        {
            // Disable the setup button by default
            SetupRequirementsMet = false;

            // Each failed check notifies before returning, so the view always sees the reset to
            // false.
            if (!AvailableViewSheets.Any())
            {
                NotifyOfPropertyChange(() => SetupRequirementsMet);
                return;
            }

            if (!SelectedViewSheets.Any())
            {
                NotifyOfPropertyChange(() => SetupRequirementsMet);
                return;
            }

            // Enable the setup button after all the checks pass
            SetupRequirementsMet = true;
            NotifyOfPropertyChange(() => SetupRequirementsMet);
        }

        /// <summary>
        /// Relies on the binding having already set SelectedSourceRevitLink to the new choice; the
        /// check then runs against the new sheet list and whatever SelectedViewSheets currently
        /// holds.
        /// </summary>
        public void SourceModelSelected(object sender, SelectionChangedEventArgs eventArgs)
        {
            AvailableViewSheets = new BindableCollection<SelectableViewSheet>(RevitHelpers.GetSelectableViewSheets(SelectedSourceRevitLink.GetLinkDocument()));
            CheckSetupRequirements();
            NotifyOfPropertyChange(() => AvailableViewSheets);
        }

        public void SheetSelectionChanged(object sender)
        {
            // The sender must be a ListView whose items are SelectableViewSheet, otherwise the
            // cast or Cast throws.
            var listView = (ListView)sender;
            var selectedViewSheets = listView.SelectedItems.Cast<SelectableViewSheet>().ToList();
            SelectedViewSheets = new BindableCollection<SelectableViewSheet>(selectedViewSheets);
            NotifyOfPropertyChange(() => SelectedViewSheets);
            CheckSetupRequirements();
        }

        public void BeginProjectSetup()
        {
            // Determine if the link has been translated and automatically ignore transform
            var linkTransform = SelectedSourceRevitLink.GetTransform();
            // Only the origin is tested: a link placed at (10, 0, 0) gives true, while one rotated
            // about the project origin with no offset gives false.
            var isLinkTranslated = !linkTransform.Origin.IsAlmostEqualTo(XYZ.Zero);

            var projectSetupInstance = new ProjectSetupInstance
            {
                SourceRevitFile = SelectedSourceRevitLink.GetLinkDocument().PathName,
                TargetRevitFile = CopyFromLinkedModel.Doc.PathName,
                LoadedRevitLinkTypes = RevitHelpers.GetLoadedRevitLinkTypes(CopyFromLinkedModel.Doc),
                LinkedModelIsTranslated = isLinkTranslated,
                ProjectSetupSheets = new List<ProjectSetupSheet>(),
                CopyFromLinkedModel = true
            };

            // The hash of source path followed by target path, so the same pair of files always
            // yields the same fingerprint.
            projectSetupInstance.ProjectFingerprint = Hashing.GetHash(projectSetupInstance.SourceRevitFile + projectSetupInstance.TargetRevitFile);

            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var projectSetupInstances = db.GetCollection<ProjectSetupInstance>();

                // Create project setup sheets for each user selected view sheet
                foreach (var selectedViewSheet in SelectedViewSheets)
                {
                    // Copies name, number and id into a SourceViewSheet; the id is also kept
                    // directly on the ProjectSetupSheet.
                    var sourceViewSheet = new SourceViewSheet
                    {
                        Name = selectedViewSheet.Name,
                        SheetNumber = selectedViewSheet.SheetNumber,
                        ElementId = selectedViewSheet.ElementId
                    };

                    var projectSetupSheet = new ProjectSetupSheet
                    {
                        SourceViewSheet = sourceViewSheet,
                        SourceViewSheetElementId = selectedViewSheet.ElementId
                    };
                    projectSetupInstance.ProjectSetupSheets.Add(projectSetupSheet);
               }
                // Save the project instance
                projectSetupInstances.Insert(projectSetupInstance);
            }

            // The id is read after Insert, and the message has the form "Copy." followed by that
            // id.
            _eventAggregator.PublishOnUIThreadAsync($"Copy.{projectSetupInstance.ProjectSetupInstanceId}");
        }
    }
}
