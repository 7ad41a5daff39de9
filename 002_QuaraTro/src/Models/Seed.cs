/*
 * Builds the default list of trade settings: ten trades, each with a name, a two-letter
 * abbreviation, the plan types it gets, the view template name for each plan type, and whether
 * view titles are hidden. Every entry uses "<None>" for all three template names, leaves
 * structural plans off and shows structural plan titles. A new list of new objects is built on
 * each call, so a caller that edits the entries does not change what later calls return.
 */
using System.Collections.Generic;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace QuaraTro.Models
{
    public class Seed
    {
        /// <summary>
        /// Reads no document or Revit state; the result depends only on the literals below.
        /// </summary>
        public static List<TradeSetting> TradeSettingData() {
            List<TradeSetting> tradeDisciplinesData = new List<TradeSetting>();
            // Lighting and Fire Protection get only a reflected ceiling plan; every other trade
            // but HVAC gets only a floor plan.
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Lighting", 
                Abbreviation = "EL",
                ReflectedCeilingPlan = true,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = false,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Power", 
                Abbreviation = "EP",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Telecom", 
                Abbreviation = "ET",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Fire Protection", 
                Abbreviation = "FP",
                ReflectedCeilingPlan = true,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = false,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            // HVAC is the only trade with both a reflected ceiling plan and a floor plan, and the
            // only one that hides the reflected ceiling plan view title.
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "HVAC", 
                Abbreviation = "MH",
                ReflectedCeilingPlan = true,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = true
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Hydronics", 
                Abbreviation = "MP",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Fuel Gas", 
                Abbreviation = "PF",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Gravity Piping", 
                Abbreviation = "PG",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "MedGas", 
                Abbreviation = "PM",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            tradeDisciplinesData.Add(new TradeSetting() { 
                Name = "Pressure Piping", 
                Abbreviation = "PP",
                ReflectedCeilingPlan = false,
                ReflectedCeilingPlanViewTemplate = "<None>",
                FloorPlan = true,
                FloorPlanViewTemplate = "<None>",
                StructuralPlan = false,
                StructuralPlanViewTemplate = "<None>",
                HideStructuralPlanViewTitle = false,
                HideReflectedCeilingPlanViewTitle = false
            });
            // List order follows the Add calls, with Lighting first and Pressure Piping last.
            return tradeDisciplinesData;
        }
    }
}
