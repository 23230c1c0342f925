/*
 * Checks that glass and water names match as whole words in any case and language, but not inside
 * longer words or after an underscore.
 */
using Xunit;

namespace LiveSyncForAutoCAD.Tests
{
	public class MaterialNameTests
	{
		[Fact]
		public void GlassAndWaterAreWholeWordsInAnyCaseAndLanguage()
		{
			Assert.True(LiveSyncUtils.IsGlass("Clear GLASS - tinted"));
			Assert.True(LiveSyncUtils.IsGlass("стекло"));
			Assert.False(LiveSyncUtils.IsGlass("Glassy"));
			Assert.False(LiveSyncUtils.IsGlass("blue_glass"));
			Assert.True(LiveSyncUtils.IsWater("Pool (Wasser)"));
			Assert.False(LiveSyncUtils.IsWater("Waterproof"));
		}
	}
}
