using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaraTro.Commands;
using QuaraTro.Helpers;
using QuaraTro.Models;
using Caliburn.Micro;
using MaterialDesignThemes.Wpf;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QuaraTro.UI.ViewModels
{
    /// <summary>
    /// Find/replace screen. The search toggles and ignore-case write through to AppBar statics, so
    /// a new instance starts with the last choices.
    /// </summary>
    public class RefactorViewModel : Screen
    {
        private bool _searchSheetNumbers;
        private bool _searchSheetNames;
        private bool _searchViewNames;
        private bool _lockSelectedItems;
        private ListView _searchResults;
        private readonly IEventAggregator _eventAggregator;
        private StringComparison _stringComparison;
        private bool _ignoreCase;
        private RegexOptions _regexOptions;
        private double _listViewFirstColumnWidth;
        private double _listViewSecondColumnWidth;

        public double ListViewFirstColumnWidth
        {
            get => _listViewFirstColumnWidth; 
            set
            {
                _listViewFirstColumnWidth = value;
                NotifyOfPropertyChange(() => ListViewFirstColumnWidth);
            }
        }

        public double ListViewSecondColumnWidth
        {
            get => _listViewSecondColumnWidth;
            set
            {
                _listViewSecondColumnWidth = value;
                NotifyOfPropertyChange(() => ListViewSecondColumnWidth);
            }
        }

        public Visibility SearchResultVisibility { get; set; }
        public Visibility BlankSearchResultVisibility { get; set; }
        public Visibility PreviewSelectionVisibility { get; set; }
        public Visibility BlankPreviewSelectionVisibility { get; set; }

        public bool SearchSheetNumbers
        {
            get => _searchSheetNumbers;
            set
            {
                _searchSheetNumbers = value;
                // These setters raise no change notification. Only the AppBar value and the field
                // are updated.
                AppBar.RefactorSheetNumberOn = value;
            }
        }

        public bool SearchSheetNames
        {
            get => _searchSheetNames;
            set 
            {
                _searchSheetNames = value;
                AppBar.RefactorSheetNameOn = value;
            }
        }

        public bool SearchViewNames
        {
            get => _searchViewNames;
            set 
            {
                _searchViewNames = value;
                AppBar.RefactorViewNameOn = value;
            }
        }

        public bool IgnoreCase
        {
            get => _ignoreCase;
            set
            {
                _ignoreCase = value;
                AppBar.RefactorIgnoreCase = value;
                // Reset both options first, then set them together. The search filter (Contains)
                // and the replace (Regex.Replace) must agree on case. Otherwise a case-insensitive
                // match would show up in the results but stay unchanged in the preview.
                _stringComparison = StringComparison.Ordinal;
                _regexOptions = RegexOptions.None;
                if (value)
                {
                    _stringComparison = StringComparison.OrdinalIgnoreCase;
                    _regexOptions = RegexOptions.IgnoreCase;
                }
            }
        }

        public string FindString { get; set; }
        public string ReplaceWith { get; set; }

        public bool DialogIsOpen { get; set; }

        public Autodesk.Revit.DB.Document Doc { get; set; }

        public List<View> Views { get; set; }
        public List<ViewSheet> Sheets { get; set; }
        public BindableCollection<RevitSearchResult> SearchResults { get; set; } = new BindableCollection<RevitSearchResult>();
        public BindableCollection<RevitSearchResult> Preview { get; set; } = new BindableCollection<RevitSearchResult>();

        //List of selected items in search results (but not in the same order as search result list)
        public BindableCollection<RevitSearchResult> SelectedSearchResults { get; set; } = new BindableCollection<RevitSearchResult>();

        public List<RefactorEvent> RefactorEvents { get; set; } = new List<RefactorEvent>();

        public RefactorViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            BackgroundImage = new BitmapImage(new Uri(AppBar.AssemblyPath + "/Resources/05.png"));

            //When the class is initially instantiated, re-set the
            //search control values back to their defaults
            SearchSheetNumbers = AppBar.RefactorSheetNumberOn;
            SearchSheetNames = AppBar.RefactorSheetNameOn;
            SearchViewNames = AppBar.RefactorViewNameOn;
            // Assign through the property, not the field. This sets _stringComparison and
            // _regexOptions before UpdateSearchResults runs below.
            IgnoreCase = AppBar.RefactorIgnoreCase;

            ListViewFirstColumnWidth = 120;
            ListViewSecondColumnWidth = 240;

            Logo = new BitmapImage(new Uri(AppBar.AssemblyPath + "/Resources/logo_white.png"));
            PreviewSelectionVisibility = Visibility.Collapsed;
            BlankPreviewSelectionVisibility = Visibility.Visible;
            SearchResultVisibility = Visibility.Visible;
            BlankSearchResultVisibility = Visibility.Collapsed;

            // RefactorNames.Doc must already be set. Both collectors below read from it.
            Doc = RefactorNames.Doc;
            Views = new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Views).Cast<View>().ToList();
            Sheets = new FilteredElementCollector(Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();

            // FindString is still null here and is treated as empty. Contains("") is true, so
            // every enabled view and sheet is listed at first.
            UpdateSearchResults();
        }

        public BitmapImage BackgroundImage { get; set; }
        public BitmapImage Logo { get; set; }

        public void Execute()
        {
            DialogIsOpen = true;
            NotifyOfPropertyChange(() => DialogIsOpen);
            // The callback is stored before Raise. Revit runs the external event later, so the
            // renames have not happened when Execute returns. The refresh only happens when the
            // handler calls back.
            AppBar.RefactorComplete = () =>
            {
                ReInitializeViewModel();
                return true;
            };
            RefactorNames.ExternalEvent.Raise();
        }

        public void ReInitializeViewModel()
        {
            // Collect views and sheets again so the results reflect the renamed values.
            Views = new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Views).Cast<View>().ToList();
            Sheets = new FilteredElementCollector(Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            UpdateSearchResults();
            DialogIsOpen = false;
            NotifyOfPropertyChange(() => DialogIsOpen);
        }

        /// <summary>
        /// Creates a copy of the currently selected search
        /// results and orders them.  For each item in search
        /// results, the find string is replaced with the 
        /// replace string.
        /// </summary>
        public void UpdatePreview()
        {
            // AppBar.RefactorStack points at this same list instance, so clearing and refilling it
            // keeps the stack in step with the latest preview.
            RefactorEvents.Clear();

            //Select items from search results
            var previewResults = new List<RevitSearchResult>();
            foreach (var selectedResult in SelectedSearchResults)
            {
                // An empty FindString produces no preview and no events, so executing then changes
                // nothing.
                if (!selectedResult.Value.IsNullOrEmpty() && !FindString.IsNullOrEmpty())
                {
                    //Create the preview item
                    var displayReplaceWith = ReplaceWith ?? "";
                    // Escape makes FindString match literally, and the evaluator inserts
                    // ReplaceWith as typed, "$" included. Example: value "A.1-A.10", find "A.1",
                    // replace "B" gives "B-B0". A null ReplaceWith deletes the match.
                    var newPreview = Regex.Replace(selectedResult.Value, Regex.Escape(FindString), m => displayReplaceWith, _regexOptions);
                    previewResults.Add(new RevitSearchResult { ElementId = selectedResult.ElementId, Type = selectedResult.Type, Value = newPreview });
                
                    //Create a refactor event so the item can be stored for undo
                    RefactorEvents.Add(new RefactorEvent { ElementId = selectedResult.ElementId, Type = selectedResult.Type, NewValue = newPreview, OldValue = selectedResult.Value }); 
                }
            }

            //Clear the list and add the new results
            Preview.Clear();
            // The preview is sorted for display, but RefactorEvents keep selection order.
            Preview.AddRange(previewResults.OrderBy(x => x.Type).ThenBy(x => x.Value));

            //Copy the revit store object back to the static helper for the
            //callback to use when we raise the external transaction
            AppBar.RefactorStack = RefactorEvents;

            PreviewSelectionVisibility = Visibility.Collapsed;
            BlankPreviewSelectionVisibility = Visibility.Visible;
            if (Preview.Count > 0)
            {
                PreviewSelectionVisibility = Visibility.Visible;
                BlankPreviewSelectionVisibility = Visibility.Collapsed;
            }

            NotifyOfPropertyChange(() => Preview);
            NotifyOfPropertyChange(() => PreviewSelectionVisibility);
            NotifyOfPropertyChange(() => BlankPreviewSelectionVisibility);
        }

        /// <summary>
        /// Called when the user managually changes the selection
        /// in the search results listview.  We only update
        /// the selected item list if the search results grid
        /// is not currently locked.  This is used to lock the
        /// search results view when we are updating the selected
        /// search items with the old results list.  In this
        /// instance a selection change event is raised when we
        /// ubdate the selection list.  The lock ignores those
        /// events.
        /// </summary>
        /// <param name="sender"></param>
        public void ResultSelectionChanged(object sender)
        {
            //Check to see if we are currently updating the filter result list
            var lv = (ListView)sender;
            // The first selection event is what captures the ListView. Until then
            // UpdateSearchResults cannot restore a selection.
            _searchResults = lv;
            // Events raised while UpdateSearchResults clears and refills the list are ignored
            // here. This keeps SelectedSearchResults holding the old selection.
            if (_lockSelectedItems) { return; }

            //Get the objects that come from selection
            //the grid IS sorted by Type then ToString
            var selectedResults = lv.SelectedItems.Cast<RevitSearchResult>().Reverse().ToList();

            //Clear the previous results
            SelectedSearchResults.Clear();

            //Update the selected items collection.
            //Note, this collection is NOT sorted
            if (selectedResults.Count != 0)
            {
                SelectedSearchResults.AddRange(selectedResults);
            }

            NotifyOfPropertyChange(() => SelectedSearchResults);
            // The preview and the pending renames are rebuilt on every selection change.
            UpdatePreview();
        }

        /// <summary>
        /// Called by the search results list view to
        /// re-set the widths of the columns to
        /// better fit the data
        /// </summary>
        /// <param name="sender"></param>
        public void UpdateListViewColumnWidth(object sender)
        {
            //Get the list view thats raised the event
            var lv = sender as ListView;
            var gv = lv.View as GridView;

            //Get the total width of all the columns/rows minus the last one
            double colWidth = 0;
            var totalWidth = lv.ActualWidth;
            // Sum every column except the last, adding 35 padding each. The last column takes what
            // is left. Example: width 500, first column 120, gives a second column of 500 - 155 =
            // 345.
            for (int i = 0; i < gv.Columns.Count - 1; i++)
            {
                colWidth += gv.Columns[i].ActualWidth + 35;
            }

            //Update the column width
            ListViewFirstColumnWidth = gv.Columns[0].Width;
            ListViewSecondColumnWidth = totalWidth - colWidth;
        }

        public void UpdateSearchResults()
        {
            //Lock the search results grid
            _lockSelectedItems = true;
            
            //Create a list of all results
            List<RevitSearchResult> allResults = new List<RevitSearchResult>();

            //Clear the collection
            SearchResults.Clear();

            // The add order does not matter because the combined list is sorted below.
            if (SearchViewNames)
            {
                //Add views results to the collection
                allResults.AddRange(LookupViewNames());
            }

            if (SearchSheetNames)
            {
                //Add sheet name results to the collection
                allResults.AddRange(LookupSheetNames());
            }

            if (SearchSheetNumbers)
            {
                //Add sheet number results to the collection
                allResults.AddRange(LookupSheetNumbers());
            }

            //Sort the list and add the results to the UI binding
            var results = allResults.OrderBy(x => x.Type).ThenBy(x=> x.Value);
            SearchResults.AddRange(results);

            //Adjust the visibilities so the 'blank' UI renders
            //if we have search items
            SearchResultVisibility = Visibility.Collapsed;
            BlankSearchResultVisibility = Visibility.Visible;
            if (SearchResults.Count > 0)
            {
                SearchResultVisibility = Visibility.Visible;
                BlankSearchResultVisibility = Visibility.Collapsed;
            }

            NotifyOfPropertyChange(() => SearchResults);
            NotifyOfPropertyChange(() => SearchResultVisibility);
            NotifyOfPropertyChange(() => BlankSearchResultVisibility);

            //When user updates the search results, we re-load
            //the new results but keep the same items that they
            //had selected as long as the item is still in the
            //new search results.  If the item is not in the new
            //list it will not be re-selected
            if (_searchResults == null)
            {
                _lockSelectedItems = false;
                return;
            }

            //Clone the list of previously selected items
            var reSelectedItems = SelectedSearchResults.ToList();

            //Iterate through the old selected results and help to
            //re-select those items that are currently in the search
            //results.
            foreach (var reSelectedItem in reSelectedItems)
            {
                //Check to see if the results item is in the new search
                //results and if so, set it to in the listview
                var exists = SearchResults.Contains(reSelectedItem);
                if (exists)
                {
                    //This looks wrong but because we have the items selected
                    //in the view, they are two diferent lists.  This is why
                    //we have the _lockSelectedItems to ignore the events on
                    //the list change.
                    _searchResults.SelectedItems.Add(reSelectedItem);
                }
            }

            //Unlock the lock that stops updating the selected items collection
            _lockSelectedItems = false;
            // Called after unlocking, so SelectedSearchResults and the preview are rebuilt from
            // what is actually reselected.
            ResultSelectionChanged(_searchResults);
        }

        public List<RevitSearchResult> LookupViewNames()
        {
            // A null FindString is treated as empty, which matches every name.
            var searchString = FindString.IsNullOrEmpty() ? string.Empty : FindString;
            var results = Views
                .Where(s => s.Name.Contains(searchString, _stringComparison))
                .Select(s => new RevitSearchResult { ElementId = s.Id.IntegerValue, Type = "View Name", Value = s.Name })
                .ToList();
            return results;
        }

        public List<RevitSearchResult> LookupSheetNumbers()
        {
            var searchString = FindString.IsNullOrEmpty() ? string.Empty : FindString;
            var results = Sheets
                .Where(s => s.SheetNumber.Contains(searchString, _stringComparison))
                .Select(s => new RevitSearchResult { ElementId = s.Id.IntegerValue, Type = "Sheet Number", Value = s.SheetNumber })
                .ToList();
            return results;
        }

        public List<RevitSearchResult> LookupSheetNames()
        {
            var searchString = FindString.IsNullOrEmpty() ? string.Empty : FindString;
            var results = Sheets
                .Where(s => s.Name.Contains(searchString, _stringComparison))
                .Select(s => new RevitSearchResult { ElementId = s.Id.IntegerValue, Type = "Sheet Name", Value = s.Name })
                .ToList();
            return results;
        }

        public void CloseWindow()
        {
            // ShellViewModel handles this message by closing the window.
            _ = _eventAggregator.PublishOnUIThreadAsync("Close.FindReplace");
        }
    }
}
