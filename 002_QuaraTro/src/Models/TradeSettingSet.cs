/*
 * Groups named TradeSetting entries into one LiteDB document. It can score how many of their plan
 * view template names exist as templates in a Revit document. Only TradeSettings and Name are
 * stored, while ChangesMade is left out of the database and lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using LiteDB;
using QuaraTro.Annotations;
using ServiceStack;

namespace QuaraTro.Models
{
    public class TradeSettingSet : INotifyPropertyChanged
    {
        [BsonId]
        public ObjectId TradeSettingSetId { get; set; }

        public List<TradeSetting> TradeSettings { get; set; }

        public string Name { get; set; }
        /// <summary>
        /// Not stored by LiteDB, so it is false again after the set is loaded.
        /// </summary>
        [BsonIgnore]
        public bool ChangesMade { get; set; }

        /// <summary>
        /// Returns the percentage of reflected ceiling and floor plan template names, across all
        /// trades, that match a view plan template in doc. Structural templates, null or empty
        /// names and the "&lt;None&gt;" placeholder are not counted. For example, 3 found and 1
        /// missing gives 75.
        /// </summary>
        public double MatchPercent(Document doc)
        {
            double matchCount = 0;
            double missingCount = 0;
            // Collects the template plan views once per call. Names are then matched by exact,
            // case-sensitive string equality through Contains.
            var viewTemplates = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => v.IsTemplate).ToList();
            // TradeSettings must be set before this runs, and each trade can add up to two to the
            // totals.
            foreach (var tradeSetting in TradeSettings)
            {
                if (!tradeSetting.ReflectedCeilingPlanViewTemplate.IsNullOrEmpty() && tradeSetting.ReflectedCeilingPlanViewTemplate != "<None>")
                {
                    if (viewTemplates.Select(v => v.Name)
                        .Contains(tradeSetting.ReflectedCeilingPlanViewTemplate))
                    {
                        matchCount += 1;
                    }
                    else
                    {
                        missingCount += 1;
                    }
                }

                if (!tradeSetting.FloorPlanViewTemplate.IsNullOrEmpty() && tradeSetting.FloorPlanViewTemplate != "<None>")
                {
                    if (viewTemplates.Select(v => v.Name).Contains(tradeSetting.FloorPlanViewTemplate))
                    {
                        matchCount += 1;
                    }
                    else
                    {
                        missingCount += 1;
                    }
                }
            }
            // If no names were counted, both totals are 0, and 0/0 in double gives NaN rather than
            // throwing. For example, 0 found and 2 missing gives 0.
            return matchCount / (matchCount + missingCount) * 100;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
