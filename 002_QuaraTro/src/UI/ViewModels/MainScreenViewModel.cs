/*
 * Runs a Revit setup screen that pairs sheets with trades. The constructor loads the open
 * document's Revit links and picks the sheet source: the current model if there are no links,
 * otherwise the first link. It then reads the trade setting sets from LiteDB and preselects the
 * one that scores highest against the current document. The view calls the selection handlers,
 * which rebuild the selected collections and recompute SetupRequirementsMet after each change.
 * BeginProjectSetup stores one ProjectSetupInstance holding every selected sheet paired with every
 * selected trade, then publishes a "Run." message with its id. Auto-properties do not notify by
 * themselves, so changes are raised by hand with NotifyOfPropertyChange.
 */
namespace QuaraTro.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Models;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Caliburn.Micro;
    using Commands;
    using Helpers;
    using LiteDB;
    using System.Windows.Media.Imaging;
    using System.Windows.Controls;

    public class MainScreenViewModel : Screen
    {
        private readonly IEventAggregator _eventAggregator;
        private bool _useCurrentModelValue;
        private Visibility _tradeSettingsVisibility;

        public List<TradeSettingSet> TradeSettingSets { get; set; }

        /// <summary>
        /// The setter keeps two dependent properties in step. For example, Hidden sets
        /// TradeTemplatesAvailable to false and EmptyTradeSettingsVisibility to Visible. It does
        /// not raise a change for itself, so callers notify TradeSettingsVisibility separately.
        /// </summary>
        public Visibility TradeSettingsVisibility
        {
            get { return _tradeSettingsVisibility; }
            set
            {
                _tradeSettingsVisibility = value;
                TradeTemplatesAvailable = value == Visibility.Visible;
                EmptyTradeSettingsVisibility = value != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                NotifyOfPropertyChange(() => EmptyTradeSettingsVisibility);
                NotifyOfPropertyChange(() => TradeTemplatesAvailable);
            }
        }
        /// <summary>
        /// Only ever assigned through the TradeSettingsVisibility setter, which always makes it the
        /// opposite of that visibility.
        /// </summary>
        public Visibility EmptyTradeSettingsVisibility { get; set; }

        public BitmapImage Logo { get; }
        public BitmapImage BackgroundImage { get; }

        /// <summary>
        /// Recomputed only by CheckSetupRequirements.
        /// </summary>
        public bool SetupRequirementsMet { get; set; }
        
        public TradeSettingSet SelectedTradeSettingSet { get; set; }
        public BindableCollection<TradeSetting> Trades { get; set; }
        public BindableCollection<TradeSetting> SelectedTrades { get; set; }
        

        public List<RevitLinkInstance> SourceRevitLinks { get; set; }
        public RevitLinkInstance SelectedSourceRevitLink { get; set; }
        public bool LinkedModelDropdownEnabled { get; set; }

        /// <summary>
        /// A requested false is overridden to true when there are no links. The sheet list then
        /// comes from one of three places: the current document, an empty list when no link is
        /// selected, or the selected link's document.
        /// </summary>
        public bool UseCurrentModelValue
        {
            get { return _useCurrentModelValue; }
            set
            {
                _useCurrentModelValue = value;

                // The dropdown is enabled first and then disabled further down when the current
                // model is used, so it only stays enabled when a link is the source.
                LinkedModelDropdownEnabled = true;
                // SourceRevitLinks must already be assigned, because this check throws on null;
                // the constructor loads it before the first assignment.
                if (!SourceRevitLinks.Any())
                {
                    _useCurrentModelValue = true;
                }
                
                if (_useCurrentModelValue)
                {
                    AvailableViewSheets = new BindableCollection<SelectableViewSheet>(RevitHelpers.GetSelectableViewSheets(ProjectSetup.Doc));
                } else if (SelectedSourceRevitLink == null)
                {
                    AvailableViewSheets = new BindableCollection<SelectableViewSheet>();
                }
                else
                {
                    AvailableViewSheets = new BindableCollection<SelectableViewSheet>(RevitHelpers.GetSelectableViewSheets(SelectedSourceRevitLink.GetLinkDocument()));
                }

                if (_useCurrentModelValue)
                {
                    LinkedModelDropdownEnabled = false;
                }

                NotifyOfPropertyChange(() => LinkedModelDropdownEnabled);
                NotifyOfPropertyChange(() => AvailableViewSheets);
            }
        }

        /// <summary>
        /// Starts empty rather than null, so CheckSetupRequirements gets past its null check on
        /// sheets before any selection. SelectedTrades has no initializer and stays null until
        /// TradeSelectionChanged runs.
        /// </summary>
        public BindableCollection<SelectableViewSheet> SelectedViewSheets { get; set; } =
            new BindableCollection<SelectableViewSheet>();

        public BindableCollection<SelectableViewSheet> AvailableViewSheets { get; set; } =
            new BindableCollection<SelectableViewSheet>();

        public MainScreenViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            Logo = new BitmapImage(
                new Uri($"{AppBar.AssemblyPath}/Resources/logo_white.png"));
            BackgroundImage = new BitmapImage(
                new Uri($"{AppBar.AssemblyPath}/Resources/05.png"));

            SetupRequirementsMet = false;

            // Order matters here: the links must exist before the UseCurrentModelValue setter
            // reads them. The first link must also be selected before assigning false, otherwise
            // the setter would find no link and produce an empty sheet list.
            SourceRevitLinks = RevitHelpers.LoadLinkedRevitModels(ProjectSetup.Doc);
            if (!SourceRevitLinks.Any())
            {
                UseCurrentModelValue = true;
            }
            else
            {
                SelectedSourceRevitLink = SourceRevitLinks.First();
                UseCurrentModelValue = false;
            }

            // Runs after the sheet source is set, so the trade panel state is the last thing the
            // constructor settles.
            GetInitialTradeSettingsSet();
        }

        /// <summary>
        /// With an empty collection, the method hides the trade panel and returns early, leaving
        /// TradeSettingSets, SelectedTradeSettingSet and Trades unassigned.
        /// </summary>
        private void GetInitialTradeSettingsSet()
        {
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var ts = db.GetCollection<TradeSettingSet>();
                var tradeSettingSets = ts.FindAll().ToList();

                if (!tradeSettingSets.Any())
                {
                    TradeTemplatesAvailable = false;
                    TradeSettingsVisibility = Visibility.Hidden;
                    NotifyOfPropertyChange(() => TradeSettingsVisibility);
                    NotifyOfPropertyChange(() => TradeTemplatesAvailable);
                    return;
                }

                TradeSettingSets = tradeSettingSets.OrderBy(t => t.Name).ToList();
                // Every set is scored with MatchPercent and the highest wins. OrderByDescending is
                // stable, so ties go to the set that comes first in FindAll order. For example,
                // scores of 40, 75 and 75 pick the first set scoring 75.
                var bestMatch = tradeSettingSets.OrderByDescending(tss => tss.MatchPercent(ProjectSetup.Doc)).First();

                // The selection is taken from TradeSettingSets by id so it is an item of the list
                // the view binds to.
                SelectedTradeSettingSet = TradeSettingSets.First(tss => tss.TradeSettingSetId == bestMatch.TradeSettingSetId);
            }

            // This runs after the database is disposed, but it only reads the set already loaded
            // into memory.
            Trades = new BindableCollection<TradeSetting>(SelectedTradeSettingSet.TradeSettings.OrderBy(ts => ts.Abbreviation));

            TradeSettingsVisibility = Visibility.Visible;
            NotifyOfPropertyChange(() => TradeSettingsVisibility);
            NotifyOfPropertyChange(() => TradeSettingSets);
            NotifyOfPropertyChange(() => SelectedTradeSettingSet);
            NotifyOfPropertyChange(() => Trades);
        }

        public bool TradeTemplatesAvailable { get; set; }

        /// <summary>
        /// The selected set is re-read by id from the database, so Trades reflects the stored trade
        /// settings rather than the instance held in TradeSettingSets. Trades are sorted by
        /// abbreviation, as at load.
        /// </summary>
        public void TradeSettingsSetSelected(object sender, SelectionChangedEventArgs eventArgs)
        {
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var ts = db.GetCollection<TradeSettingSet>();
                var currentTradeSettingsSet = ts.FindById(SelectedTradeSettingSet.TradeSettingSetId);
                Trades = new BindableCollection<TradeSetting>(currentTradeSettingsSet.TradeSettings.OrderBy(setting => setting.Abbreviation));
            }
            CheckSetupRequirements();
            NotifyOfPropertyChange(() => Trades);
        }

        /// <summary>
        /// Reloads the sheets from the selected link's document, then rechecks the requirements
        /// against the selections already made.
        /// </summary>
        public void SourceModelSelected(object sender, SelectionChangedEventArgs eventArgs)
        {
            AvailableViewSheets =
                new BindableCollection<SelectableViewSheet>(
                    RevitHelpers.GetSelectableViewSheets(SelectedSourceRevitLink.GetLinkDocument()));
            
            CheckSetupRequirements();
            NotifyOfPropertyChange(() => AvailableViewSheets);
        }

        /// <summary>
        /// Resets to false first, then sets true only when at least one trade and at least one
        /// sheet are selected and there is a source: either the current model or a selected link.
        /// The change is raised on every path, including the null early return.
        /// </summary>
        private void CheckSetupRequirements()
        {
            SetupRequirementsMet = false;

            if (SelectedTrades == null || SelectedViewSheets == null)
            {
                NotifyOfPropertyChange(() => SetupRequirementsMet);
                return;
            }

            if (SelectedTrades.Count >= 1 && SelectedViewSheets.Count >= 1)
            {
                if (SelectedSourceRevitLink != null || UseCurrentModelValue)
                {
                    SetupRequirementsMet = true;
                }
            }
            
            NotifyOfPropertyChange(() => SetupRequirementsMet);
        }

        /// <summary>
        /// The view passes the ListView as sender; any other control fails the cast. The selection
        /// is copied into a new collection rather than kept as a live reference.
        /// </summary>
        public void SheetSelectionChanged(object sender)
        {
            var listView = (ListView) sender;
            var items = listView.SelectedItems.Cast<SelectableViewSheet>().ToList();
            SelectedViewSheets = new BindableCollection<SelectableViewSheet>(items);
            
            CheckSetupRequirements();
            NotifyOfPropertyChange(() => SelectedViewSheets);
        }

        /// <summary>
        /// Works the same way as SheetSelectionChanged, but for trades, and is what first makes
        /// SelectedTrades non-null.
        /// </summary>
        public void TradeSelectionChanged(object sender)
        {
            var listView = (ListView) sender;
            var items = listView.SelectedItems.Cast<TradeSetting>().ToList();
            SelectedTrades = new BindableCollection<TradeSetting>(items);

            CheckSetupRequirements();
            NotifyOfPropertyChange(() => SelectedTrades);
        }

        /// <summary>
        /// Only a linked model can be offset; when the current model is the source, the flag stays
        /// false.
        /// </summary>
        public void BeginProjectSetup()
        {
            //Our linked models do not need to be translated in the scene if they are positioned at 0,0,0
            bool linkedModelIsTranslated = false;
            if (!UseCurrentModelValue)
            {
                // The origin is compared with Revit's tolerance rather than exact equality.
                linkedModelIsTranslated = !SelectedSourceRevitLink.GetTransform().Origin.IsAlmostEqualTo(XYZ.Zero);
            }

            // When the current model is the source, SourceRevitFile and TargetRevitFile are the
            // same path.
            ProjectSetupInstance projectSetupInstance = new ProjectSetupInstance()
            {
                SourceRevitFile = UseCurrentModelValue ? ProjectSetup.Doc.PathName : SelectedSourceRevitLink.GetLinkDocument().PathName,
                TargetRevitFile = ProjectSetup.Doc.PathName,
                LoadedRevitLinkTypes = RevitHelpers.GetLoadedRevitLinkTypes(ProjectSetup.Doc),
                LinkedModelIsTranslated = linkedModelIsTranslated,
                ProjectSetupSheets = new List<ProjectSetupSheet>()
            };

            // The fingerprint is a hash of the two paths joined with no separator. For example,
            // sources "A.rvt" and "B.rvt" hash the string "A.rvtB.rvt".
            projectSetupInstance.ProjectFingerprint =
                Hashing.GetHash(projectSetupInstance.SourceRevitFile + projectSetupInstance.TargetRevitFile);

            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var ts = db.GetCollection<ProjectSetupInstance>();

                // Builds the cross product of sheets and trades: 3 sheets and 2 trades give 6
                // ProjectSetupSheet entries. Each sheet's single SourceViewSheet object is shared
                // by all of that sheet's trade entries.
                foreach (SelectableViewSheet viewSheet in SelectedViewSheets)
                {
                    SourceViewSheet sourceViewSheet = new SourceViewSheet
                    {
                        Name = viewSheet.Name,
                        SheetNumber = viewSheet.SheetNumber,
                        ElementId = viewSheet.ElementId
                    };

                    foreach (TradeSetting t in SelectedTrades)
                    {
                        // Copies the trade's view types, view templates and title-hiding flags, so
                        // the stored setup keeps these values even if the trade setting is later
                        // changed.
                        ProjectSetupSheet s = new ProjectSetupSheet
                        {
                            TradeName = t.Name,
                            Abbreviation = t.Abbreviation,
                            FloorPlan = t.FloorPlan,
                            ReflectedCeilingPlan = t.ReflectedCeilingPlan,
                            StructuralPlan = t.StructuralPlan,
                            ReflectedCeilingPlanViewTemplate = t.ReflectedCeilingPlanViewTemplate,
                            StructuralPlanViewTemplate = t.StructuralPlanViewTemplate,
                            FloorPlanViewTemplate = t.FloorPlanViewTemplate,
                            HideReflectedCeilingPlanViewTitle = t.HideReflectedCeilingPlanViewTitle,
                            HideStructuralPlanViewTitle = t.HideStructuralPlanViewTitle,
                            HideFloorPlanViewTitle = t.HideFloorPlanViewTitle,
                            SourceViewSheet = sourceViewSheet,
                            SourceViewSheetElementId = viewSheet.ElementId
                        };

                        projectSetupInstance.ProjectSetupSheets.Add(s);
                    }
                }

                // The whole instance, with all its sheets, is written in a single Insert.
                ts.Insert(projectSetupInstance);
            }
            // Published after the database is disposed, using the id of the inserted instance;
            // listeners receive it as "Run." followed by that id.
            _eventAggregator.PublishOnUIThreadAsync($"Run.{projectSetupInstance.ProjectSetupInstanceId}");
        }

        public void SetupTradeSettings()
        {
            // Asks the listeners to open the settings screen; this class loads the trade sets only
            // once, in the constructor.
            _eventAggregator.PublishOnUIThreadAsync("Open.Settings");
        }
    }
}
