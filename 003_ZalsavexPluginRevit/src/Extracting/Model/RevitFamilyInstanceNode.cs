/*
 * Instance node for a family instance; the instance and its symbol also go to the base as Instance
 * and ElementType.
 */
using Autodesk.Revit.DB;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitFamilyInstanceNode : RevitInstanceNodeBase
	{
		/// <summary>
		/// Unlike FamilySymbol the instance can be replaced later, and neither is null-checked.
		/// </summary>
		public FamilyInstance FamilyInstance { get; set; }

		public FamilySymbol FamilySymbol { get; }

		public RevitFamilyInstanceNode(FamilyInstance familyInstance, FamilySymbol familySymbol)
			: base(familyInstance, familySymbol)
		{
			FamilyInstance = familyInstance;
			FamilySymbol = familySymbol;
		}

		public RevitFamilyInstanceNode(RevitFamilyInstanceNode source)
			: base(source)
		{
			FamilyInstance = source.FamilyInstance;
			FamilySymbol = source.FamilySymbol;
		}
	}
}
