/*
 * Models for creating sheets in a Revit document and for recording view and family mappings in
 * LiteDB. ProjectSetupSheet carries a trade name, an abbreviation, plan flags and a
 * SourceViewSheet. CreateSheet or CopyCreateSheet reads that source to build a new ViewSheet in
 * the target document, then records the new sheet's id, the start and end times and Completed. The
 * operation classes hold element ids, label placement values and progress flags. The map classes
 * pair source and target family ids under a project fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaraTro.Helpers;
using Autodesk.Revit.DB;
using LiteDB;

namespace QuaraTro.Models
{
	
	#region <-- Model -->
	public class ProjectSetupSheet
	{
		public string TradeName { get; set; }

		public string Abbreviation { get; set; }

		public string AreaPlanViewTemplate { get; set; }
		public string FloorPlanViewTemplate { get; set; }
		public string ReflectedCeilingPlanViewTemplate { get; set; }
		public string StructuralPlanViewTemplate { get; set; }
		
		public bool AreaPlan { get; set; }
		public bool FloorPlan { get; set; }
		public bool ReflectedCeilingPlan { get; set; }
		public bool StructuralPlan { get; set; }

		public bool HideAreaPlanViewTitle { get; set; }
		public bool HideFloorPlanViewTitle { get; set; }
		public bool HideReflectedCeilingPlanViewTitle { get;set; }
		
		public bool HideStructuralPlanViewTitle { get; set; }

		public int ViewSheetId { get; set; }
		
		public DateTime CreatedAt { get; set; }
		public bool Completed { get; set; }
		public DateTime StartedAt { get; set; }
		public DateTime EndedAt { get; set; }

		/// <summary>
		/// LiteDB stores only a reference into the trade_settings collection here, so TradeSetting
		/// is filled on load only when the query includes it.
		/// </summary>
		[BsonRef("trade_settings")]
		public TradeSetting TradeSetting { get; set; }
		
		public SourceViewSheet SourceViewSheet { get; set; }
		public int SourceViewSheetElementId { get; set; }
		
		public ProjectSetupSheet()
		{
			// Only CreatedAt is stamped at construction; StartedAt, EndedAt and Completed are set
			// only by the two sheet-creation methods.
			CreatedAt = DateTime.Now;
		}

		/// <summary>
		/// Names the sheet from TradeName and numbers it from Abbreviation. If the title block
		/// symbol id has no element in targetDoc, GetElement returns null and reading Id throws.
		/// ViewSheet.Create changes the document, so the caller must have a Revit transaction open.
		/// The returned pair is read back from the created sheet.
		/// </summary>
		public (string, string) CreateSheet(Document targetDoc)
		{
			StartedAt = DateTime.Now;
			var titleBlockId = targetDoc.GetElement(new ElementId(SourceViewSheet.TargetTitleblockFamilySymbolId)).Id;
			var newName = RevitHelpers.RenameSheetOrView(SourceViewSheet.Name, TradeName);
			var newSheetNumber = RenameSheetNumber(SourceViewSheet.SheetNumber, Abbreviation);

			// The collector is re-enumerated on every FirstOrDefault, and the lambda captures
			// newSheetNumber, so each check in the loop tests the latest prefixed number.
			var viewSheetCollector = new FilteredElementCollector(targetDoc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>();
			var viewSheetInDoc = viewSheetCollector.FirstOrDefault(vs => vs.SheetNumber == newSheetNumber);
			// A number that is already in use gets a "Z" prefix, e.g. "M101" becomes "ZM101", and
			// another while it is still in use.
			while (viewSheetInDoc != null)
			{
				newSheetNumber = "Z" + newSheetNumber;
				viewSheetInDoc = viewSheetCollector.FirstOrDefault(vs => vs.SheetNumber == newSheetNumber);
			}

			var viewSheet = ViewSheet.Create(targetDoc, titleBlockId);
			viewSheet.SheetNumber = newSheetNumber;
			viewSheet.Name = newName;
			ViewSheetId = viewSheet.Id.IntegerValue;
			EndedAt = DateTime.Now;
			Completed = true;

			return (viewSheet.SheetNumber, viewSheet.Name);
		}

		/// <summary>
		/// Works the same way as CreateSheet but keeps the source name and number; the number
		/// changes only on a clash, e.g. "A101" in use gives "ZA101".
		/// </summary>
		public (string, string) CopyCreateSheet(Document targetDoc)
		{
			StartedAt = DateTime.Now;
			var titleBlockId = targetDoc.GetElement(new ElementId(SourceViewSheet.TargetTitleblockFamilySymbolId)).Id;
			var newName = SourceViewSheet.Name;
			var newSheetNumber = SourceViewSheet.SheetNumber;

			var viewSheetCollector = new FilteredElementCollector(targetDoc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>();
			var viewSheetInDoc = viewSheetCollector.FirstOrDefault(vs => vs.SheetNumber == newSheetNumber);
			while (viewSheetInDoc != null)
			{
				newSheetNumber = "Z" + newSheetNumber;
				viewSheetInDoc = viewSheetCollector.FirstOrDefault(vs => vs.SheetNumber == newSheetNumber);
			}

			var viewSheet = ViewSheet.Create(targetDoc, titleBlockId);
			viewSheet.SheetNumber = newSheetNumber;
			viewSheet.Name = newName;
			ViewSheetId = viewSheet.Id.IntegerValue;
			EndedAt = DateTime.Now;
			Completed = true;

			return (viewSheet.SheetNumber, viewSheet.Name);
		}
		
		/// <summary>
		/// With abbreviation "M": "A101" becomes "M101", "D101" becomes "MD101", and "S201" becomes
		/// "MS201". A null originalSheetNumber throws at StartsWith.
		/// </summary>
		string RenameSheetNumber(string originalSheetNumber, string newAbbreviation)
		{
			string tradePrefix = $"{newAbbreviation}";
			string newName = tradePrefix + originalSheetNumber;

			if (originalSheetNumber.StartsWith("D"))
				return newName;

			// Define a regex pattern that matches the prefix "A" at the beginning of the string
			string pattern = @"(^[A]{1})";
			Regex regex = new Regex(pattern);

			Match match = regex.Match(originalSheetNumber);

			// Check if the prefix exists and replace it with the abbreviation
			if (match.Success)
			{
				// Passing a count of 1 with the anchored pattern replaces only the leading "A" and
				// leaves any later "A" untouched.
				return regex.Replace(originalSheetNumber, newAbbreviation, 1);
			}

			// If the prefix doesn't exist, prepend the abbreviation to the original sheet number
			return newName;
		}
		
	}
	public class CreateParentViewOperation
	{
		public List<CreateParentViewSourceView> SourceViews { get; set; }
		/// <summary>
		/// This id is nullable, so "no parent view yet" stays distinct from an id of zero.
		/// </summary>
		public long? NewParentViewElementId { get; set; }
		public bool OperationComplete { get; set; }
	}
	public class CreateParentViewSourceView
	{
		public SourceViewPlan SourceViewPlanData { get; set; }
		public long SourceViewPlanElementId { get; set; }
		public long SourceViewSheetElementId { get; set; }
		public long SourceViewportId { get; set; }

		/// <summary>
		/// Completion flags for each source view, kept on each record separately from the
		/// operation-wide OperationComplete.
		/// </summary>
		public bool SourceDataCopyComplete { get; set; }

		public long NewViewElementId { get; set; }
		
		public bool NewViewPlacedOnSheet { get; set; }
		
		public XYZ LabelOffset { get; set; }
		public double LabelLineLength { get; set; }
	}
	public class ToggleViewPlanOperation
	{
		public SourceViewPlan SourceViewPlan { get; set; }
		public bool IsViewPlanPlaced { get; set; }
		/// <summary>
		/// Holds live Revit Viewport and ViewPlan objects next to plain ids, so only the id and
		/// number fields are plain values.
		/// </summary>
		public Viewport Viewport { get; set; }
		
		public ViewPlan TargetViewPlan { get; set; }
		
		public long SourceViewPlanElementId { get; set; }
		public long SourceViewSheetElementId { get; set; }
		public long SourceViewportId { get; set; }
		public XYZ LabelOffset { get; set; }
		public double LabelLineLength { get; set; }
		
	}
	#endregion

	#region <-- DB Model and Service -->
	public class ViewportTitleFamilyMap
	{
		[BsonId()] public ObjectId ViewportTitleFamilyMapId { get; set; }
		public string ProjectFingerprint { get; set; }
		public int SourceFamilyId { get; set; }
		public string SourceFamilyName { get; set; }
		public int TargetFamilyId { get; set; }
		/// <summary>
		/// ShowTitle is an int, not a bool.
		/// </summary>
		public int ShowTitle { get; set; }
	}
	
	/// <summary>
	/// Has the same shape as ViewportTitleFamilyMap but matches on SourceTypeName, and it has no
	/// title flag.
	/// </summary>
	public class ViewTypeFamilyMap
	{
		[BsonId()] public ObjectId ViewTypeFamilyMapId { get; set; }
		public string ProjectFingerprint { get; set; }
		public int SourceFamilyId { get; set; }
		public string SourceTypeName { get; set; }
		public int TargetFamilyId { get; set; }
	}
	#endregion
	
}
