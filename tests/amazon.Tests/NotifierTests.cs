/*
 * Round-trips Notifier protocol messages through their byte serializers and checks that each field
 * comes back. The cases are a property list of string, int, float, bool, byte and null values
 * packed into a Msg's args, an empty Msg, a ProjectOperation code and an ObjFloats list.
 */
using System.Collections.Generic;
using Notifier.protocol;
using Xunit;

namespace amazon.Tests
{
	public class NotifierTests
	{
		[Fact]
		public void MessageWithPropertiesSurvivesTheWire()
		{
			// Each property is keyed by its PropertyId cast to int, which is also the key
			// toDictionary gives back, so the lookups below use the same casts.
			var list = ObjItemList.New();
			list.items.Add(new ObjItem((int)PropertyId.NickName, new Obj("Ann")));
			list.items.Add(new ObjItem((int)PropertyId.ActorFlags, new Obj(-5)));
			list.items.Add(new ObjItem((int)PropertyId.FOV, new Obj(60.5f)));
			list.items.Add(new ObjItem((int)PropertyId.Isolate, new Obj(true)));
			list.items.Add(new ObjItem((int)PropertyId.SheetPort, new Obj(new byte[] { 1, 2, 255 })));
			// A null string survives the trip as a null asString, as the last property check
			// shows.
			list.items.Add(new ObjItem((int)PropertyId.AvatarUrl, new Obj((string)null)));
			var msg = new Msg { eventCode = new ObjInt((int)EventEnum.Props), actorId = new ObjInt(12), args = ObjItemList.SerializeToBytes(list) };

			var got = Msg.Deserialize(Msg.SerializeToBytes(msg));
			// Fields the sender left unset deserialize as null, not as zero-valued objects.
			Assert.Null(got.operation);
			Assert.Null(got.returnCode);
			Assert.Equal((int)EventEnum.Props, got.eventCode.val);
			Assert.Equal(12, got.actorId.val);
			var props = ObjItemList.Deserialize(got.args).toDictionary();
			Assert.Equal("Ann", props[(int)PropertyId.NickName].asString);
			Assert.Equal(-5, props[(int)PropertyId.ActorFlags].asInt.val);
			Assert.Equal(60.5f, props[(int)PropertyId.FOV].asFloat.val);
			Assert.True(props[(int)PropertyId.Isolate].asBool.val);
			Assert.Equal(new byte[] { 1, 2, 255 }, props[(int)PropertyId.SheetPort].asBytes);
			Assert.Null(props[(int)PropertyId.AvatarUrl].asString);

			// the keep-alive message carries nothing
			var empty = Msg.Deserialize(Msg.SerializeToBytes(new Msg()));
			Assert.Null(empty.operation);
			Assert.Null(empty.eventCode);

			// a project operation a sender names is the one its receivers switch on
			var op = ProjectOperation.Deserialize(ProjectOperation.SerializeToBytes(new ProjectOperation { code = ProjectOperation.Code.TeamUpdated }));
			// This holds only when TeamUpdated and CHANGE_PERMISSION share one underlying value.
			Assert.Equal(ProjectOperation.Code.CHANGE_PERMISSION, op.code);
			var camera = ObjFloats.Deserialize(ObjFloats.SerializeToBytes(new ObjFloats { val = new List<float> { 1f, -2.5f, 3f } }));
			Assert.Equal(new[] { 1f, -2.5f, 3f }, camera.val);
		}
	}
}
