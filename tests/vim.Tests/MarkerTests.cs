/*
 * Tests the issue marker model. A marker from NewMarker is turned into its serialisable form by
 * create(true) and round-tripped through bytes and through JSON. The JSON of a differences comment
 * is checked, and MarkerFilter is exercised with its default settings, with text matching and with
 * the Closed category.
 */
using System.Collections.Generic;
using LitJson;
using Xunit;

namespace vim.Tests
{
	public class MarkerTests
	{
		/// <summary>
		/// Builds a marker with its camera at (1, 2, 3), an assignee, InProgress status and one
		/// line from the origin to (5, 5). The round-trip asserts check these values, for example
		/// Position.y of 2 and the line's End.y of 5.
		/// </summary>
		static Marker NewMarker(string title)
		{
			var camera = new Marker.CameraTransform(new Marker.Vector3 { x = 1, y = 2, z = 3 }, new Marker.Vector3 { x = 0, y = 1, z = 0 }, new Marker.Vector3 { x = 0, y = 0, z = 1 }, 60f);
			var m = new Marker("ann@example.com", camera, null);
			m.Title = title;
			m.Assigned = "bob@example.com";
			m.Status = Marker.StatusEnum.InProgress;
			m.Lines = new List<Marker.Line> { new Marker.Line(7, new Marker.Vector3 { x = 0 }, new Marker.Vector3 { x = 5, y = 5 }) };
			return m;
		}

		[Fact]
		public void ProtobufRoundTripKeepsTheMarker()
		{
			var m = NewMarker("Crack in wall");
			var bytes = SMarker.SerializeToBytes(m.create(true));
			var back = new Marker(SMarker.Deserialize(bytes), false, true, true);

			// Comparing GUIDs proves that the marker's identity survives the byte round trip.
			Assert.Equal(m.GUID, back.GUID);
			Assert.Equal("Crack in wall", back.Title);
			Assert.Equal("bob@example.com", back.Assigned);
			Assert.Equal(Marker.StatusEnum.InProgress, back.Status);
			Assert.Equal(2f, back.Camera.Position.y);
			Assert.Single(back.Lines);
			Assert.Equal(5f, back.Lines[0].End.y);
		}

		[Fact]
		public void JsonRoundTripKeepsTheMarker()
		{
			var sm = NewMarker("Leak").create(true);
			var json = SMarker.ToJson(sm, true, false);
			// FromJson reads the LitJson tree that JsonMapper.ToObject builds from the text ToJson
			// produced.
			var back = SMarker.FromJson(JsonMapper.ToObject(json));

			Assert.Equal("Leak", back.title);
			Assert.Equal("bob@example.com", back.assigned);
			Assert.Equal(SMarker.StatusEnum.InProgress, back.status);
		}

		[Fact]
		public void DiffCommentWritesAMissingTagListAsAnEmptyArray()
		{
			// The previous Diff holds no tag list and only the new one holds a tag, yet the output
			// must still give the old side as an array.
			var c = new SMarker.Comment { type = SMarker.Comment.CommentType.Differences, differences = SMarker.Field.Tags,
				prev_marker = new SMarker.Diff(), new_marker = new SMarker.Diff { tags = new List<string> { "safety" } } };
			var json = JsonMapper.ToObject(SMarker.ToJson(new List<SMarker.Comment> { c }, true));

			// The output is an array of comments, each reached through diff, then the field name,
			// then old or new.
			Assert.True(json[0]["diff"]["tags"]["old"].IsArray);
			Assert.Equal("safety", (string)json[0]["diff"]["tags"]["new"][0]);
		}

		[Fact]
		public void FilterHidesClosedAndMatchesTitleText()
		{
			var open = NewMarker("Broken Door");
			var closed = NewMarker("Broken window");
			closed.Status = Marker.StatusEnum.Closed;
			var filter = new MarkerFilter();

			// IsFiltered returning true means the marker passes. By default the open marker passes
			// and the closed one does not.
			Assert.True(filter.IsFiltered(open));
			Assert.False(filter.IsFiltered(closed));

			// The lowercase text matches the title with a capital D, so the match here ignores
			// case.
			filter.subString = "door";
			Assert.True(filter.IsFiltered(open));
			filter.subString = "roof";
			Assert.False(filter.IsFiltered(open));

			// Clearing the text and choosing the Closed category reverses the result, so only the
			// closed marker passes.
			filter.subString = string.Empty;
			filter.category = MarkerFilter.Category.Closed;
			Assert.False(filter.IsFiltered(open));
			Assert.True(filter.IsFiltered(closed));
		}
	}
}
