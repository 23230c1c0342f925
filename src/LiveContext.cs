/*
 * A graphics Context that always reports the current working database and disables boundary
 * clipping and plot generation.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace LiveSyncForAutoCAD
{
	public class LiveContext : Context
	{
		public override Database Database => HostApplicationServices.WorkingDatabase;
		public override bool IsBoundaryClipping => false;
		public override bool IsPlotGeneration => false;
	}
}
