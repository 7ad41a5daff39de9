/*
 * Holds one trade's plan-view choices, each template name, whether each plan type is on, and
 * whether each view title is hidden, as a LiteDB document that raises PropertyChanged for bound
 * views. Each setter skips values equal to the current one, so reassigning a value fires nothing.
 * The plan flags keep one rule: StructuralPlan can't be on together with FloorPlan or
 * ReflectedCeilingPlan. Turning structural on clears both others, and turning either of them on
 * clears structural. FloorPlan and ReflectedCeilingPlan may both be on.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LiteDB;
using QuaraTro.Annotations;

namespace QuaraTro.Models
{
    public class TradeSetting : INotifyPropertyChanged
    {
        private string _name;
        private string _abbreviation;
        private string _floorPlanViewTemplate;
        private string _reflectedCeilingPlanViewTemplate;
        private string _structuralPlanViewTemplate;
        private bool _floorPlan;
        private bool _reflectedCeilingPlan;
        private bool _structuralPlan;
        private bool _hideReflectedCeilingPlanViewTitle;
        private bool _hideFloorPlanViewTitle;
        private bool _hideStructuralPlanViewTitle;
        private string _discipline;


        /// <summary>
        /// LiteDB stores this as the document's key.
        /// </summary>
        [BsonId]
        public ObjectId TradeSettingId { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                // An equal value returns here before any event; every setter below keeps the same
                // guard.
                if (value == _name) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Abbreviation
        {
            get => _abbreviation;
            set
            {
                if (value == _abbreviation) return;
                _abbreviation = value;
                OnPropertyChanged(nameof(Abbreviation));
            }
        }

        public string FloorPlanViewTemplate
        {
            get => _floorPlanViewTemplate;
            set
            {
                if (value == _floorPlanViewTemplate) return;
                _floorPlanViewTemplate = value;
                OnPropertyChanged(nameof(FloorPlanViewTemplate));
            }
        }

        public string ReflectedCeilingPlanViewTemplate
        {
            get => _reflectedCeilingPlanViewTemplate;
            set
            {
                if (value == _reflectedCeilingPlanViewTemplate) return;
                _reflectedCeilingPlanViewTemplate = value;
                OnPropertyChanged(nameof(ReflectedCeilingPlanViewTemplate));
            }
        }

        public string StructuralPlanViewTemplate
        {
            get => _structuralPlanViewTemplate;
            set
            {
                if (value == _structuralPlanViewTemplate) return;
                _structuralPlanViewTemplate = value;
                OnPropertyChanged(nameof(StructuralPlanViewTemplate));
            }
        }

        public bool FloorPlan
        {
            get => _floorPlan;
            set
            {
                if (value == _floorPlan) return;
                _floorPlan = value;
                // Switching FloorPlan on clears structural. That setter gets false, so it doesn't
                // call back here and can't loop.
                if (value)
                {
                    StructuralPlan = false;
                }
                OnPropertyChanged(nameof(FloorPlan));
            }
        }

        public bool ReflectedCeilingPlan
        {
            get => _reflectedCeilingPlan;
            set
            {
                if (value == _reflectedCeilingPlan) return;
                _reflectedCeilingPlan = value;
                // Same rule as FloorPlan: a ceiling plan can't sit with a structural plan.
                if (value)
                {
                    StructuralPlan = false;
                }
                OnPropertyChanged(nameof(ReflectedCeilingPlan));
            }
        }

        public bool StructuralPlan
        {
            get => _structuralPlan;
            set
            {
                if (value == _structuralPlan) return;
                _structuralPlan = value;
                // Clearing the other two passes false to their setters, which then leave
                // StructuralPlan alone, so there is no loop. Their change events fire before this
                // one.
                if (value)
                {
                    FloorPlan = false;
                    ReflectedCeilingPlan = false;
                }               
                OnPropertyChanged(nameof(StructuralPlan));
            }
        }

        public bool HideFloorPlanViewTitle
        {
            get => _hideFloorPlanViewTitle;
            set
            {
                if (value == _hideFloorPlanViewTitle) return;
                _hideFloorPlanViewTitle = value;
                OnPropertyChanged(nameof(HideFloorPlanViewTitle));
            }
        }

        public bool HideReflectedCeilingPlanViewTitle
        {
            get => _hideReflectedCeilingPlanViewTitle;
            set
            {
                if (value == _hideReflectedCeilingPlanViewTitle) return;
                _hideReflectedCeilingPlanViewTitle = value;
                OnPropertyChanged(nameof(HideReflectedCeilingPlanViewTitle));
            }
        }

        public bool HideStructuralPlanViewTitle
        {
            get => _hideStructuralPlanViewTitle;
            set
            {
                if (value == _hideStructuralPlanViewTitle) return;
                _hideStructuralPlanViewTitle = value;
                OnPropertyChanged(nameof(HideStructuralPlanViewTitle));
            }
        }

        public string Discipline
        {
            get => _discipline;
            set
            {
                if (value == _discipline) return;
                _discipline = value;
                OnPropertyChanged(nameof(Discipline));
            }
        }

        /// <summary>
        /// Text defaults to empty rather than null, and template names default to "&lt;None&gt;",
        /// which MatchPercent leaves out as no template chosen.
        /// </summary>
        public TradeSetting()
        {
            // These run through the setters, but no handler can be attached yet, so no event
            // reaches anyone. The false flags already match the field defaults and stop at the
            // guard.
            Name = "";
            Abbreviation = "";
            Discipline = "";
            FloorPlan = false;
            ReflectedCeilingPlan = false;
            StructuralPlan = false;
            FloorPlanViewTemplate = "<None>";
            ReflectedCeilingPlanViewTemplate = "<None>";
            StructuralPlanViewTemplate = "<None>";
            HideFloorPlanViewTitle = false;
            HideReflectedCeilingPlanViewTitle = false;
            HideStructuralPlanViewTitle = false;
        }
        
        /// <summary>
        /// Raised once for each real change, with the property's name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips the raise when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
