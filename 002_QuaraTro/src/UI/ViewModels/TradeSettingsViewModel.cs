/*
 * Backs a WPF settings screen for named sets of trade settings stored in a LiteDB database. Each
 * set holds rows that pick plan types and view template names. On load it reads every set, selects
 * the one with the highest MatchPercent against the current Revit document, and shows its rows in
 * an editable grid. A collection handler keeps each row subscribed to a property handler, and any
 * row edit, add or delete sets ChangesMade, which hides the rename button until a save, cancel or
 * rename clears it. Rename mode (RenameButton to SaveName) and the LockedForEditing flag stop
 * selection events from rebuilding the grid. New, duplicate, delete, import and export each open
 * their own database connection on AppBar.DbConn.
 */
using QuaraTro.Helpers;
using QuaraTro.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Caliburn.Micro;
using LiteDB;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QuaraTro.Commands;

namespace QuaraTro.UI.ViewModels
{
    /// <summary>
    /// Screen from Caliburn.Micro supplies NotifyOfPropertyChange, which every method here calls by
    /// hand after assigning the plain auto-properties below.
    /// </summary>
    public class TradeSettingsViewModel : Screen
    {
        /// <summary>
        /// Holds the text being typed in rename mode; RenameButton fills it with the current name
        /// and SaveName clears it to an empty string.
        /// </summary>
        public string NameField { get; set; }

        private readonly IEventAggregator _eventAggregator;
        private bool _lockedForEditing;
        private bool _lockUi;

        /// <summary>
        /// The flag lives on the set object rather than on the view model, so each set keeps its
        /// own unsaved state when the user switches between sets.
        /// </summary>
        public bool ChangesMade
        {
            get
            {
                // With no set selected, as after an empty database, nothing counts as changed.
                if (SelectedTradeSettingSet == null)
                {
                    return false;
                }

                return SelectedTradeSettingSet.ChangesMade;
            }
            set
            {
                // The setter needs a selected set. Setting true hides the rename button, and
                // setting false shows it again.
                SelectedTradeSettingSet.ChangesMade = value;
                RenameVisibility = value ? Visibility.Hidden : Visibility.Visible;

                NotifyOfPropertyChange(() => RenameVisibility);
                NotifyOfPropertyChange(() => ChangesMade);
            }
        }
        public bool CanEdit { get; set; }

        /// <summary>
        /// Raises no change notification itself; RenameButton and SaveName notify for it
        /// explicitly. TradeSettingsSetSelected ignores selection events while it is true.
        /// </summary>
        public bool LockedForEditing
        {
            get => _lockedForEditing;
            set => _lockedForEditing = value;
        }

        /// <summary>
        /// Set to true when the database has no sets and during rename mode; SaveName and
        /// ImportSettings set it back to false.
        /// </summary>
        public bool LockUI
        {
            get => _lockUi;
            set
            {
                _lockUi = value;
                NotifyOfPropertyChange(() => LockUI);
            }
        }

        /// <summary>
        /// The rows shown in the grid. They are the selected set's own TradeSetting objects, so
        /// field edits reach the set at once, but added or removed rows reach it only through
        /// SaveTradeSettings. It is null when no set exists.
        /// </summary>
        public BindableCollection<TradeSetting> TradeSettings { get; set; }

        public BindableCollection<TradeSettingSet> TradeSettingSets { get; set; }

        public TradeSettingSet SelectedTradeSettingSet { get; set; }

        /// <summary>
        /// These visibilities switch the screen between the set list with its rename button and the
        /// name box with its save button used in rename mode.
        /// </summary>
        public Visibility TradeSettingSetsVisibility { get; set; }
        public Visibility NameFieldVisibility { get; set; }
        public Visibility RenameVisibility { get; set; }
        public Visibility SaveNameVisibility { get; set; }

        public string CurrentTemplateName { get; set; }

        public bool AddNewEnabled { get; set; }

        /// <summary>
        /// Builds the choices for a floor plan template. Names already stored in any set come
        /// first, deduplicated among themselves, followed by the current document's floor plan
        /// templates in name order. The two parts are not merged, so a name can appear once from
        /// each source.
        /// </summary>
        public static List<string> FloorPlanOptions
        {
            get
            {
                var opts = new List<string>();

                List<string> tradeSettings;
                using (var db = new LiteDatabase(AppBar.DbConn))
                {
                    IEnumerable<TradeSetting> allTradeSettings = new List<TradeSetting>();
                    var tradeSettingSets = db.GetCollection<TradeSettingSet>();
                    foreach (var tradeSettingSet in tradeSettingSets.FindAll())
                    {
                        // Concat is lazy; the ToList below runs inside the using block, so the
                        // query completes before the connection is disposed.
                        allTradeSettings = allTradeSettings.Concat(tradeSettingSet.TradeSettings);
                    }

                    tradeSettings = allTradeSettings.Select(ts => ts.FloorPlanViewTemplate).Distinct().ToList();
                }

                // The single-element array lets the collector query read as one chain over
                // ProjectSetup.Doc. Only view templates (IsTemplate) of the wanted view type are
                // kept.
                var templates = new[] { ProjectSetup.Doc }
                    .Select(d => new FilteredElementCollector(d).OfClass(typeof(View)))
                    .SelectMany(
                        c => c.Cast<View>().Where(v => v.IsTemplate && v.ViewType == ViewType.FloorPlan).Select(v => v.Name)
                    ).OrderBy(n => n).ToList();

                opts.AddRange(tradeSettings);
                opts.AddRange(templates);

                return opts;
            }
        }

        /// <summary>
        /// Works the same way as FloorPlanOptions, but takes the reflected ceiling plan template
        /// stored on each row and the document's ceiling plan templates.
        /// </summary>
        public static List<string> ReflectedCeilingPlanOptions
        {
            get
            {
                var opts = new List<string>();

                List<string> tradeSettings;
                using (var db = new LiteDatabase(AppBar.DbConn))
                {
                    IEnumerable<TradeSetting> allTradeSettings = new List<TradeSetting>();
                    var tradeSettingSets = db.GetCollection<TradeSettingSet>();
                    foreach (var tradeSettingSet in tradeSettingSets.FindAll())
                    {
                        allTradeSettings = allTradeSettings.Concat(tradeSettingSet.TradeSettings);
                    }

                    tradeSettings = allTradeSettings.Select(ts => ts.ReflectedCeilingPlanViewTemplate).Distinct().ToList();
                }

                var templates = new[] { ProjectSetup.Doc }
                    .Select(d => new FilteredElementCollector(d).OfClass(typeof(View)))
                    .SelectMany(
                        c => c.Cast<View>().Where(v => v.IsTemplate && v.ViewType == ViewType.CeilingPlan).Select(v => v.Name)
                    ).OrderBy(n => n).ToList();

                opts.AddRange(tradeSettings);
                opts.AddRange(templates);

                return opts;
            }
        }


        /// <summary>
        /// Works the same way as FloorPlanOptions, except that the document part accepts area,
        /// floor and ceiling plan templates, so a structural plan row can use any of the three
        /// kinds.
        /// </summary>
        public static List<string> StructuralPlanOptions
        {
            get
            {
                var opts = new List<string>();

                List<string> tradeSettings;
                using (var db = new LiteDatabase(AppBar.DbConn))
                {
                    IEnumerable<TradeSetting> allTradeSettings = new List<TradeSetting>();
                    var tradeSettingSets = db.GetCollection<TradeSettingSet>();
                    foreach (var tradeSettingSet in tradeSettingSets.FindAll())
                    {
                        allTradeSettings = allTradeSettings.Concat(tradeSettingSet.TradeSettings);
                    }

                    tradeSettings = allTradeSettings.Select(ts => ts.StructuralPlanViewTemplate).Distinct().ToList();
                }

                var templates = new[] { ProjectSetup.Doc }
                    .Select(d => new FilteredElementCollector(d).OfClass(typeof(View)))
                    .SelectMany(
                        c => c.Cast<View>().Where(v => v.IsTemplate && new List<ViewType>
                                { 
                                    ViewType.AreaPlan, 
                                    ViewType.FloorPlan, 
                                    ViewType.CeilingPlan 
                                }.Contains(v.ViewType)).Select(v => v.Name)
                    ).OrderBy(n => n).ToList();

                opts.AddRange(tradeSettings);
                opts.AddRange(templates);

                return opts;
            }
        }

        public BitmapImage Logo { get; }

        public BitmapImage BackgroundImage { get; }

        /// <summary>
        /// The sets are loaded before the visibilities are set, so the screen starts in browse
        /// mode: set list and rename button shown, name box hidden, save-name button collapsed.
        /// </summary>
        public TradeSettingsViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            Logo = new BitmapImage(new Uri(AppBar.AssemblyPath + @"/Resources/logo_white.png"));
            BackgroundImage = new BitmapImage(new Uri(AppBar.AssemblyPath + @"/Resources/05.png"));
            GetInitialTradeSettingsSet();
            TradeSettingSetsVisibility = Visibility.Visible;
            RenameVisibility = Visibility.Visible;
            NameFieldVisibility = Visibility.Hidden;
            SaveNameVisibility = Visibility.Collapsed;
            AddNewEnabled = true;
            CanEdit = true;
        }

        /// <summary>
        /// Reloads everything from the database and picks the starting set. It runs at
        /// construction, after a delete and after an import into an empty screen.
        /// </summary>
        private void GetInitialTradeSettingsSet()
        {
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();

                var settings = tsSetDb.FindAll().OrderBy(t => t.Name).ToList();
                // Fresh empty collections are published first, so the view is cleared even when
                // the method returns early below.
                TradeSettingSets = new BindableCollection<TradeSettingSet>();
                NotifyOfPropertyChange(() => TradeSettingSets);
                TradeSettings = null;
                NotifyOfPropertyChange(() => TradeSettings);
                // With no stored sets the grid stays null, TradeTemplatesAvailable is false and
                // the screen is locked. Later code checks TradeSettings == null to detect this
                // state.
                if (!settings.Any())
                {
                    LockUI = true;
                    TradeTemplatesAvailable = false;
                    NotifyOfPropertyChange(() => TradeTemplatesAvailable);
                    return;
                }

                TradeSettingSets.AddRange(settings);

                // OrderByDescending is stable, so on a tie the earlier set in name order wins. For
                // example, if "Alpha" and "Beta" both score 80 and "Gamma" scores 60, "Alpha" is
                // chosen.
                var bestMatch = settings.OrderByDescending(tss => tss.MatchPercent(ProjectSetup.Doc)).First();

                // The set is taken from TradeSettingSets by id rather than using bestMatch, so the
                // selection is the same instance the bound list holds.
                SelectedTradeSettingSet = TradeSettingSets.First(tss => tss.TradeSettingSetId == bestMatch.TradeSettingSetId);

                CurrentTemplateName = SelectedTradeSettingSet.Name;

                // The collection handler is attached before AddRange, so rows added here are also
                // subscribed through that handler, in addition to the loop below.
                TradeSettings = new BindableCollection<TradeSetting>();
                TradeSettings.CollectionChanged += trades_CollectionChanged;
                TradeSettings.AddRange(SelectedTradeSettingSet.TradeSettings.OrderBy(ts => ts.Abbreviation));

                foreach (var trade in TradeSettings)
                {
                    trade.PropertyChanged += tradeSetting_PropertyChanged;
                }

                TradeTemplatesAvailable = true;
                NotifyOfPropertyChange(() => TradeTemplatesAvailable);
                NotifyOfPropertyChange(() => TradeSettingSets);
                NotifyOfPropertyChange(() => SelectedTradeSettingSet);
                NotifyOfPropertyChange(() => TradeSettings);
                NotifyOfPropertyChange(() => CurrentTemplateName);
            }
        }

        public bool TradeTemplatesAvailable { get; set; }

        /// <summary>
        /// Rebuilds the grid from the newly selected set's rows. The early return keeps rename and
        /// delete, which set LockedForEditing, from having the grid rebuilt under them.
        /// </summary>
        public void TradeSettingsSetSelected(object sender, SelectionChangedEventArgs eventArgs)
        {
            if (LockedForEditing)
            {
                return;
            }

            CurrentTemplateName = SelectedTradeSettingSet.Name;
            NotifyOfPropertyChange(() => CurrentTemplateName);

            // The handlers move from the old collection and rows to the new ones. The collection
            // handler is attached only after AddRange, and the rows are subscribed in the loop.
            foreach (var trade in TradeSettings)
            {
                trade.PropertyChanged -= tradeSetting_PropertyChanged;
            }

            TradeSettings.CollectionChanged -= trades_CollectionChanged;
            TradeSettings = new BindableCollection<TradeSetting>();
            TradeSettings.AddRange(SelectedTradeSettingSet.TradeSettings.OrderBy(ts => ts.Abbreviation));
            TradeSettings.CollectionChanged += trades_CollectionChanged;

            foreach (var trade in TradeSettings)
            {
                trade.PropertyChanged += tradeSetting_PropertyChanged;
            }

            // The rename button follows the new set's own ChangesMade flag. A set switched away
            // from with unsaved edits still hides it when it is selected again.
            RenameVisibility = Visibility.Visible;

            if (SelectedTradeSettingSet.ChangesMade)
            {
                RenameVisibility = Visibility.Hidden;
            }

            NotifyOfPropertyChange(() => RenameVisibility);
            NotifyOfPropertyChange(() => ChangesMade);
            NotifyOfPropertyChange(() => TradeSettings);
        }

        /// <summary>
        /// Removing the row raises CollectionChanged, and trades_CollectionChanged unsubscribes it.
        /// The set itself loses the row only when SaveTradeSettings runs.
        /// </summary>
        public void DeleteRow(TradeSetting tradeSetting)
        {
            TradeSettings.Remove(tradeSetting);
            ChangesMade = true;
            NotifyOfPropertyChange(() => TradeSettings);
        }

        /// <summary>
        /// The blank row is subscribed by trades_CollectionChanged when it is added.
        /// SaveTradeSettings drops it if it is left without a name and abbreviation.
        /// </summary>
        public void AddNewTradeSetting()
        {
            var addNew = new TradeSetting();
            TradeSettings.Add(addNew);
            ChangesMade = true;
            NotifyOfPropertyChange(() => TradeSettings);
            FocusManager.SetFocus(this, () => TradeSettings);
        }

        /// <summary>
        /// Validates the grid, removes invalid rows from it, then writes the whole selected set,
        /// including its name and other fields, back to the database with Update.
        /// </summary>
        public void SaveTradeSettings()
        {
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();
                var emptyOrWrong = new List<TradeSetting>();
                foreach (var trade in TradeSettings)
                {
                    // Only null counts as missing; an empty string passes this check.
                    if (trade.Abbreviation == null || trade.Name == null)
                    {
                        emptyOrWrong.Add(trade);
                        continue;
                    }

                    // A row must produce at least one view type. For example, a row with Name
                    // "Electrical" and Abbreviation "E" but all three plan flags false is dropped.
                    if (trade.FloorPlan == false && trade.ReflectedCeilingPlan == false && trade.StructuralPlan == false)
                    {
                        emptyOrWrong.Add(trade);
                        continue;
                    }
                }

                TradeSettings.RemoveRange(emptyOrWrong);
                // The set gets a new list copied from the grid, so the saved row order is the grid
                // order.
                SelectedTradeSettingSet.TradeSettings = TradeSettings.ToList();

                tsSetDb.Update(SelectedTradeSettingSet);
            }

            ChangesMade = false;
            NotifyOfPropertyChange(() => TradeSettings);
        }

        /// <summary>
        /// Discards unsaved grid edits by reading the stored copy of the set by id and rebuilding
        /// the grid from its rows. The selected set object itself is not replaced.
        /// </summary>
        public void CancelChanges()
        {
            TradeSettings.CollectionChanged -= trades_CollectionChanged;
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();
                var setting = tsSetDb.FindById(SelectedTradeSettingSet.TradeSettingSetId);
                TradeSettings = new BindableCollection<TradeSetting>();
                TradeSettings.CollectionChanged += trades_CollectionChanged;
                TradeSettings.AddRange(setting.TradeSettings.OrderBy(ts => ts.Abbreviation));

                foreach (var trade in TradeSettings)
                {
                    trade.PropertyChanged += tradeSetting_PropertyChanged;
                }
            }

            ChangesMade = false;
            RenameVisibility = Visibility.Visible;
            NotifyOfPropertyChange(() => TradeSettings);
        }

        /// <summary>
        /// Keeps row subscriptions in step with the grid: rows that leave stop reporting edits, and
        /// rows that arrive start reporting them.
        /// </summary>
        private void trades_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (TradeSetting item in e.OldItems)
                {
                    item.PropertyChanged -= tradeSetting_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (TradeSetting item in e.NewItems)
                {
                    item.PropertyChanged += tradeSetting_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Any property change on any row, whatever the property, counts as an unsaved edit.
        /// </summary>
        private void tradeSetting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ChangesMade = true;
            RenameVisibility = Visibility.Hidden;
            NotifyOfPropertyChange(() => RenameVisibility);
        }

        /// <summary>
        /// Enters rename mode. The set list is hidden and selection is blocked through
        /// LockedForEditing, so the set being renamed stays selected until SaveName leaves the
        /// mode.
        /// </summary>
        public void RenameButton()
        {
            LockedForEditing = true;
            LockUI = true;

            NameField = SelectedTradeSettingSet.Name;
            NotifyOfPropertyChange(() => NameField);
            NotifyOfPropertyChange(() => LockedForEditing);

            TradeSettingSetsVisibility = Visibility.Collapsed;
            RenameVisibility = Visibility.Hidden;
            NameFieldVisibility = Visibility.Visible;
            SaveNameVisibility = Visibility.Visible;
            AddNewEnabled = false;

            NotifyOfPropertyChange(() => TradeSettingSetsVisibility);
            NotifyOfPropertyChange(() => RenameVisibility);
            NotifyOfPropertyChange(() => NameFieldVisibility);
            NotifyOfPropertyChange(() => SaveNameVisibility);
            NotifyOfPropertyChange(() => AddNewEnabled);
            FocusManager.SetFocus(this, () => NameField);
        }

        /// <summary>
        /// Expects a MaterialDesign DialogHost with an open session, which is closed after the set
        /// is deleted.
        /// </summary>
        public void DeleteTemplate(object dialogHost)
        {
            // LockedForEditing is on while the sets are reloaded, so selection events from the
            // rebuilt list do not rebuild the grid a second time.
            LockedForEditing = true;
            var selectedId = SelectedTradeSettingSet.TradeSettingSetId;
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();
                tsSetDb.Delete(selectedId);
            }

            // A fresh best-match selection is made among the remaining sets. If the deleted set
            // was the last one, the screen ends up locked with no grid.
            GetInitialTradeSettingsSet();
            var host = dialogHost as DialogHost;
            host.CurrentSession.Close();
            LockedForEditing = false;
        }

        /// <summary>
        /// Leaves rename mode. A null or whitespace-only name is ignored, and the screen stays in
        /// rename mode until a usable name is entered.
        /// </summary>
        public void SaveName()
        {
            if (NameField == null)
            {
                return;
            }

            if (NameField.Trim().IsNullOrEmpty())
            {
                return;
            }

            var selectedId = SelectedTradeSettingSet.TradeSettingSetId;

            // Row and collection handlers are detached while the set list is rebuilt and the
            // selection restored, then attached again to the same rows.
            foreach (var trade in TradeSettings)
            {
                trade.PropertyChanged -= tradeSetting_PropertyChanged;
            }

            TradeSettings.CollectionChanged -= trades_CollectionChanged;

            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();
                // Only the stored name is changed, on a fresh copy read from the database. Row
                // edits that have not been saved are not written here.
                var selectedSetting = tsSetDb.FindAll().ToList().First(tss => tss.TradeSettingSetId == selectedId);

                selectedSetting.Name = NameField;

                tsSetDb.Update(selectedSetting);

                // The list is rebuilt in name order so the renamed set sorts into place. The
                // selection is then taken from the new list by id, which makes
                // SelectedTradeSettingSet a fresh instance read from the database.
                TradeSettingSets = new BindableCollection<TradeSettingSet>();
                TradeSettingSets.AddRange(tsSetDb.FindAll().OrderBy(t => t.Name).ToList());

                foreach (var trade in TradeSettings)
                {
                    trade.PropertyChanged += tradeSetting_PropertyChanged;
                }

                TradeSettings.CollectionChanged += trades_CollectionChanged;
                NotifyOfPropertyChange(() => TradeSettingSets);

                SelectedTradeSettingSet = TradeSettingSets.First(tss => tss.TradeSettingSetId == selectedId);
                NotifyOfPropertyChange(() => SelectedTradeSettingSet);
            }

            TradeSettingSetsVisibility = Visibility.Visible;
            RenameVisibility = Visibility.Visible;
            NameFieldVisibility = Visibility.Collapsed;
            SaveNameVisibility = Visibility.Collapsed;
            // Clearing ChangesMade here also shows the rename button again through the setter.
            ChangesMade = false;
            CurrentTemplateName = NameField.Trim();
            AddNewEnabled = true;
            NameField = "";
            LockedForEditing = false;
            LockUI = false;
            NotifyOfPropertyChange(() => TradeSettingSetsVisibility);
            NotifyOfPropertyChange(() => TradeSettings);
            NotifyOfPropertyChange(() => RenameVisibility);
            NotifyOfPropertyChange(() => NameFieldVisibility);
            NotifyOfPropertyChange(() => SaveNameVisibility);
            NotifyOfPropertyChange(() => AddNewEnabled);
            NotifyOfPropertyChange(() => NameField);
            NotifyOfPropertyChange(() => LockedForEditing);
            NotifyOfPropertyChange(() => CurrentTemplateName);
        }

        /// <summary>
        /// Creates a set from the seed rows, stores it to obtain its id, shows it, and goes
        /// straight into rename mode so it is named before anything else.
        /// </summary>
        public void NewTemplateButton()
        {
            var newTradeSettingSet = new TradeSettingSet();
            newTradeSettingSet.TradeSettings = new List<TradeSetting>();
            foreach (var trade in Seed.TradeSettingData().OrderBy(ts => ts.Abbreviation))
            {
                newTradeSettingSet.TradeSettings.Add(trade);
            }

            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();
                // The id returned by Insert is kept on the object, so later Update, Delete and
                // FindById calls find this set.
                newTradeSettingSet.TradeSettingSetId = tsSetDb.Insert(newTradeSettingSet).AsObjectId;
            }

            TradeSettingSets.Add(newTradeSettingSet);
            SelectedTradeSettingSet = newTradeSettingSet;

            TradeSettings = new BindableCollection<TradeSetting>();
            // AddRange runs before the collection handler is attached, so only the loop below
            // subscribes these rows.
            TradeSettings.AddRange(newTradeSettingSet.TradeSettings.OrderBy(ts => ts.Abbreviation));
            TradeSettings.CollectionChanged += trades_CollectionChanged;
            foreach (var trade in TradeSettings)
            {
                trade.PropertyChanged += tradeSetting_PropertyChanged;
            }

            NotifyOfPropertyChange(() => TradeSettings);
            NotifyOfPropertyChange(() => TradeSettingSets);
            NotifyOfPropertyChange(() => SelectedTradeSettingSet);
            RenameButton();
        }

        /// <summary>
        /// Copies the selected set into a new stored set named "&lt;name&gt; - Copy", then opens
        /// rename mode for it. The rows are taken from the set's own list, not from the grid.
        /// </summary>
        public void DuplicateTemplate()
        {
            var duplicatedTemplate = new TradeSettingSet();
            duplicatedTemplate.Name = SelectedTradeSettingSet.Name + " - Copy";
            duplicatedTemplate.TradeSettings = new List<TradeSetting>();
            foreach (var trade in SelectedTradeSettingSet.TradeSettings)
            {
                // Each row is copied field by field into a new object, so edits to the copy never
                // touch the original. A field added to TradeSetting must also be added here, or it
                // will not be copied.
                duplicatedTemplate.TradeSettings.Add(new TradeSetting
                {
                    Name = trade.Name,
                    Abbreviation = trade.Abbreviation,
                    FloorPlan = trade.FloorPlan,
                    FloorPlanViewTemplate = trade.FloorPlanViewTemplate,
                    HideFloorPlanViewTitle = trade.HideFloorPlanViewTitle,
                    ReflectedCeilingPlan = trade.ReflectedCeilingPlan,
                    ReflectedCeilingPlanViewTemplate = trade.ReflectedCeilingPlanViewTemplate,
                    HideReflectedCeilingPlanViewTitle = trade.HideReflectedCeilingPlanViewTitle,
                    StructuralPlan = trade.StructuralPlan,
                    StructuralPlanViewTemplate = trade.StructuralPlanViewTemplate,
                    HideStructuralPlanViewTitle = trade.HideStructuralPlanViewTitle,
                    Discipline = trade.Discipline
                });
            }

            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var tsSetDb = db.GetCollection<TradeSettingSet>();
                duplicatedTemplate.TradeSettingSetId = tsSetDb.Insert(duplicatedTemplate).AsObjectId;
            }

            TradeSettingSets.Add(duplicatedTemplate);

            SelectedTradeSettingSet = duplicatedTemplate;

            TradeSettings = new BindableCollection<TradeSetting>();
            TradeSettings.AddRange(duplicatedTemplate.TradeSettings.OrderBy(ts => ts.Abbreviation));
            TradeSettings.CollectionChanged += trades_CollectionChanged;
            foreach (var trade in TradeSettings)
            {
                trade.PropertyChanged += tradeSetting_PropertyChanged;
            }
            NotifyOfPropertyChange(() => TradeSettings);
            NotifyOfPropertyChange(() => TradeSettingSets);
            NotifyOfPropertyChange(() => SelectedTradeSettingSet);
            RenameButton();
        }

        /// <summary>
        /// Publishes the string "Close.Settings" through the event aggregator on the UI thread.
        /// </summary>
        public void CloseSettings()
        {
            _eventAggregator.PublishOnUIThreadAsync("Close.Settings");
        }

        /// <summary>
        /// Imports sets from a JSON file holding a list of TradeSettingSet and adds each one as a
        /// new stored set. Any exception, such as a read error or malformed JSON, shows the error
        /// box instead.
        /// </summary>
        public void ImportSettings()
        {
            try
            {
                var openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = false;
                openFileDialog.Filter = @"Json file (*.json)|*.json";
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                if (openFileDialog.ShowDialog() == true)
                {
                    var fileContents = File.ReadAllText(openFileDialog.FileName);

                    var importedSettingSets = JsonConvert.DeserializeObject<List<TradeSettingSet>>(fileContents);
                    foreach (var set in importedSettingSets)
                    {
                        // Only the rows and the name are taken from the file. The id is left out,
                        // and the one returned by Insert is stored instead.
                        var addMe = new TradeSettingSet
                        {
                            TradeSettings = set.TradeSettings,
                            Name = set.Name,
                            ChangesMade = false
                        };

                        // Names are checked against the list, which already holds sets added
                        // earlier in this import. For example, importing "A" when "A" and "A -
                        // Copy" exist gives "A - CopyCopy". At most three "Copy" suffixes are
                        // added after " - Copy", so a name can still repeat.
                        if (TradeSettingSets.Select(t => t.Name).Contains(set.Name))
                        {
                            addMe.Name += " - Copy";
                            var dupes = 0;
                            while (TradeSettingSets.Select(t => t.Name).Contains(addMe.Name)  && dupes < 3)
                            {
                                addMe.Name += "Copy";
                                dupes++;
                            }
                        }

                        // Each set is written as soon as it is read, so sets stored before a later
                        // failure stay in the database.
                        using (var db = new LiteDatabase(AppBar.DbConn))
                        {
                            var tsSetDb = db.GetCollection<TradeSettingSet>();
                            addMe.TradeSettingSetId = tsSetDb.Insert(addMe).AsObjectId;
                        }

                        TradeSettingSets.Add(addMe);
                    }

                    // With no set loaded, as after an empty database, the best match among the
                    // imported sets is loaded and the screen unlocked.
                    if (TradeSettings == null)
                    {
                        GetInitialTradeSettingsSet();
                        LockUI = TradeSettings == null;
                    }

                    MessageBox.Show(
                        @"Settings have been imported. Any duplicate trade setting sets have been renamed.", @"Success!",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Yes);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(@"Something went wrong importing your settings. Please check file and try again.", @"Import Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.Yes);
            }
        }

        /// <summary>
        /// Writes every stored set to the chosen file as one JSON array. Because the data is read
        /// from the database, unsaved grid edits are not included.
        /// </summary>
        public void ExportSettings()
        {
            try
            {
                var saveFiledialog = new SaveFileDialog();
                saveFiledialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                saveFiledialog.Title = @"Export All GaltaTo Trade Settings";
                saveFiledialog.OverwritePrompt = true;
                saveFiledialog.FileName = "QuaraTro Trade Settings.json";
                saveFiledialog.DefaultExt = "json";
                saveFiledialog.Filter = @"Json file (*.json)|*.json";
                if (saveFiledialog.ShowDialog() == true)
                {
                    var settingsToJson = "";
                    using (var db = new LiteDatabase(AppBar.DbConn))
                    {
                        var tsSetDb = db.GetCollection<TradeSettingSet>();
                        var settingSets = tsSetDb.FindAll().ToList();
                        settingsToJson = settingSets.ToJson();
                    }

                    File.WriteAllText(saveFiledialog.FileName, settingsToJson);

                    MessageBox.Show(@"Settings Exported Successfully", @"Export Successful",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Yes);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(@"Something went wrong exporting your settings. Please try again?", @"EXPORT ERROR",
                    MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.Yes);
            }
        }
    }
}
