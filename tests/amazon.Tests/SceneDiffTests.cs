/*
 * Diffs two scene texts chunk by chunk and checks that inserted and deleted chunk lines are
 * grouped under their categories. It also checks that equal scenes report no change.
 */
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using ralveto.difference;
using Xunit;

namespace amazon.Tests
{
	public class SceneDiffTests
	{
		// a scene as Belbevik.Serialize writes it: one-space indents, chunks as their ids
		static string scene(string objects, string meshes, string lights)
		{
			// Each category array lists its ids as quoted strings, one per line, and the text ends
			// with a newline and a NUL.
			return "{\n \"Objects\": [\n" + objects + "\n ],\n \"Meshes\": [\n" + meshes + "\n ],\n \"Lights\": [\n" + lights + "\n ]\n}\n\0";
		}

		[Fact]
		public void ChangedChunksOfTwoScenesAreSortedByCategory()
		{
			var remote = scene("  \"11\",\n  \"12\",\n  \"13\"", "  \"21\"", "  \"31\"");
			var local = scene("  \"11\",\n  \"14\",\n  \"13\"", "  \"22\"", "  \"31\"");
			IDictionary<string, Changes> categoryMap;
			Belbevik.GetChangedChunks(remote, local, false, out categoryMap);

			Assert.Equal(new ulong[] { 14 }, Belbevik.GetInsertedChunks(categoryMap, "Objects").ToArray());
			Assert.Equal(new ulong[] { 22 }, Belbevik.GetInsertedChunks(categoryMap, "Meshes").ToArray());
			Assert.Empty(Belbevik.GetInsertedChunks(categoryMap, "Lights"));
			// A category with no inserts gives an empty list, while a category absent from both
			// scenes gives null.
			Assert.Null(Belbevik.GetInsertedChunks(categoryMap, "Cameras"));
			// Deleted entries are whole remote lines, indent and trailing comma included.
			Assert.Contains("  \"12\",", categoryMap["Objects"].deleted);
			Assert.Equal(new[] { "  \"21\"" }, categoryMap["Meshes"].deleted.ToArray());

			// equal scenes, trailing padding aside, have no changes
			Assert.Null(Belbevik.GetChangedChunks(remote, remote.TrimEnd('\0', '\n'), true, out categoryMap));
			// With no changes, the out map is left null as well as the result.
			Assert.Null(categoryMap);
		}
	}
}
