/*
 * Computes line differences between two JSON texts of a scene, sorts the changed lines into scene
 * categories by the nearest top-level key above them, and can pack the differences into a
 * compressed binary stream. GetChangedChunks does the work: it runs Diff.DiffText, uses findCat to
 * pick a category, and uses fillInserted to copy inserted lines while dropping pairs that hold the
 * same number. GetChanges and GetInsertedChunks wrap it. The file also sets up LitJson so scene
 * objects serialize as ids. BelbevikProgressArgs forms a tree of progress objects whose changes
 * scale up to the root, and only the root raises UI updates and checks the shared static cancel
 * flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using LitJson;
using ralveto;
using ralveto.scene;
using ralveto.difference;
using static ralveto.Utils;
using Diff = difference.Diff;

namespace amazon.lib
{
	public class Belbevik
	{		
		/// <summary>
		/// Runs once before Belbevik is first used, so from then on Chunk.chunkDataEvent is
		/// answered with getChunkData's JSON.
		/// </summary>
		static Belbevik()
		{
			Chunk.chunkDataEvent += getChunkData;
		}

		/// <summary>
		/// Shared pretty-printing writer for Serialize; every call uses this one instance and
		/// resets it first.
		/// </summary>
		static JsonWriter jsonWriterVim = new JsonWriter();
		static JsonWriter jsonWriter = new JsonWriter();

		#region JsonExportFunctions
		/// <summary>
		/// Returns null when the map is null or has no entry for name, and an empty set when that
		/// category has no inserted lines. Otherwise it returns the inserted lines that parse as
		/// ulong, so inserted ["12","x","12"] gives {12}.
		/// </summary>
		public static HashSet<ulong> GetInsertedChunks(IDictionary<string, Changes> categoryMap, string name)
        {
			Changes sectionChanges;
			if (categoryMap == null || !categoryMap.TryGetValue(name, out sectionChanges))
				return null;
			var res = new HashSet<ulong>(vim.UInt64Comparer.Instance);
			var changes = sectionChanges == null ? null : sectionChanges.inserted;
			if (changes == null)
				return res;
			foreach (var diffLine in changes)
			{
				ulong diffLineValue;
				if (diffLine.tryParse(out diffLineValue))
				{
					res.Add(diffLineValue);
				}
			}
			return res;
		}
		/// <summary>
		/// Scans back from line to 0 for a line whose second character is a quote, and takes the
		/// text from index 2 up to the next quote, so ` "Meshes": [` gives Meshes. If no line
		/// matches, cat keeps the value it came in with.
		/// </summary>
		public static void findCat(List<string> strs, int line, ref string cat)
		{
			for (int index2 = line; index2 >= 0; --index2)
			{
				int prefix_chars_count = 2;
				var str = strs[index2];
				if (str.Length > prefix_chars_count + 1 && str[1] == '"')
				{
					var pos2 = str.IndexOf('"', prefix_chars_count);
					if (pos2 > 0)
					{
						cat = str.Substring(prefix_chars_count, pos2 - prefix_chars_count);
						return;
					}
				}
			}
		}
		/// <summary>
		/// Copies lines[prev..cur] into res and leaves prev at cur + 1. When strsD and comparer are
		/// given, each line is compared with strsD[start_d]. On a match, that deleted entry is
		/// removed and the line is not copied, so an unchanged value drops out of both sides.
		/// Otherwise start_d moves to the next deleted entry.
		/// </summary>
		public static void fillInserted(List<string> lines, List<string> res, ref int prev, int cur, List<string> strsD, int start_d, EqualityComparer<string> comparer = null)
		{
			for (; prev <= cur; ++prev)
			{
				if(strsD != null)
				{
					if(comparer != null && comparer.Equals(lines[prev], strsD[start_d]))
					{
						strsD.RemoveAt(start_d);
						continue;
					}
					start_d++;
				}
				if(res != null)
					res.Add(lines[prev]);
			}
		}
		/// <summary>
		/// Writes each non-null item's ToString on its own line in the invariant culture, so the
		/// string overload can diff the items line by line; null items are left out.
		/// </summary>
		public static Changes GetChanges(IEnumerable lst1, IEnumerable lst2) 
		{
			var sw1 = new StringWriter(CultureInfo.InvariantCulture);
			foreach (object o in lst1)
			{
				if (o!= null)
					sw1.WriteLine(o.ToString());
			}
			var sw2 = new StringWriter(CultureInfo.InvariantCulture);
			foreach (object o in lst2)
			{
				if (o!= null)
					sw2.WriteLine(o.ToString());
			}

			return GetChanges(sw1.ToString(), sw2.ToString());
		}
		/// <summary>
		/// Passing res as lst sends every diff into that one Changes object and skips the category
		/// lookup. It also leaves the comparer null, so no insert/delete pairs are cancelled.
		/// </summary>
		public static Changes GetChanges(string string1, string string2) 
		{
			var res = new Changes();
			IDictionary<string, Changes> categoryMap;
			GetChangedChunks(string1, string2, false, out categoryMap, res);

            return res;
        }
		private static List<string> textToLines(string text)
		{
			using (var itSrc = new StringReader(text))
			{
				List<string> strsSrc = new List<string>();
				string line;
				while ((line = itSrc.ReadLine()) != null)
					strsSrc.Add(line);
				return strsSrc;
			}
		}
		/// <summary>
		/// Returns null, with categoryMap null, when the trimmed texts give no diffs. With lst
		/// null, deleted and inserted lines go to the category findCat finds; with lst given, they
		/// all go to lst. When bSaveDiffStream is set, the result is the compressed stream. It
		/// holds the diff count and then, for each diff, two counts, StartA, StartB and the
		/// inserted lines left after cancelling.
		/// </summary>
		public static MemoryStream GetChangedChunks(string json_scene_remote, string json_scene, bool bSaveDiffStream, out IDictionary<string, Changes> categoryMap, Changes lst = null)
		{
			categoryMap = null;
			ChunkComparer cmp_str = lst == null ? new ChunkComparer() : null;
			// Trailing spaces, newlines and NUL characters are removed from both texts so they do
			// not show up as changes at the end.
			char[] trimChars = new char[] { ' ', '\n', '\0' };
			json_scene_remote = json_scene_remote.TrimEnd(trimChars);
			json_scene = json_scene.TrimEnd(trimChars);
			Diff.Item[] diffs = Diff.DiffText(json_scene_remote, json_scene, true, true, true);
			if (diffs == null || diffs.Length == 0) return null;
			// Only these keys collect lines. Environment starts with its own Changes, and the
			// others get one on their first diff. Lines under any other key are still diffed and
			// streamed but not recorded.
			categoryMap = new Dictionary<string, Changes>() { { "Objects", null }, { "Meshes", null }, { "Materials", null }, { "Textures", null }, { "Lights", null }, { "LightMaps", null }, { "Environment", new Changes() } };
			using (var ms = new MemoryStream())
			{
				BinaryWriter bw = bSaveDiffStream ? new BinaryWriter(ms) : null;
				if (bw != null)
					bw.Write(diffs.Length);
				var strsSrc = textToLines(json_scene_remote);
				var strsDst = textToLines(json_scene);
				int prev = 0;
				// Declared outside the loop, so a diff with no matching key line above it reuses
				// the previous diff's category.
				string cat = null;
				foreach (var diff in diffs)
				{
					// Both counts are clamped to the number of lines in the matching text.
					var deletedLinesCount = diff.deletedA > strsSrc.Count ? strsSrc.Count : diff.deletedA;
					var insertedLinesCount = diff.insertedB > strsDst.Count ? strsDst.Count : diff.insertedB;
					List<string> inserted = null, deleted = null;
					var curChanges = lst;
					if (lst == null)
					{
						findCat(strsDst, diff.StartB, ref cat);
						if (cat != null && categoryMap.ContainsKey(cat))
						{
							curChanges = categoryMap[cat];
							if (curChanges == null)
							{
								var changes = new Changes();
								categoryMap[cat] = changes;
								curChanges = changes;
							}
						}
					}
					if (curChanges != null)
					{
						inserted = curChanges.inserted;
                        deleted = curChanges.deleted;
						if (inserted == null && insertedLinesCount > 0)
							curChanges.inserted = inserted = new List<string>(insertedLinesCount);
						if (deleted == null && deletedLinesCount > 0)
							curChanges.deleted = deleted = new List<string>(deletedLinesCount);
					}

					int insertedCount = inserted == null ? 0 : inserted.Count;
					int deletedCount = deleted == null ? 0 : deleted.Count;
					// Deleted lines are appended at the end of the category's list. This diff's
					// lines therefore start at deleted.Count - deletedLinesCount, which is the
					// start_d handed to fillInserted.
					if (deleted != null)
						for (int i = 0; i < deletedLinesCount; ++i)
							deleted.Add(strsSrc[i + diff.StartA]);

					prev = diff.StartB;
					// Lines are paired only when both sides have the same length. For example,
					// deleted ["5","7"] and inserted ["5","9"] lose the matching "5", leaving "7"
					// deleted and "9" inserted.
					var strs_deleted = insertedLinesCount == deletedLinesCount ? deleted : null;
					List<string> buf = new List<string>();
					fillInserted(strsDst, buf, ref prev, prev + insertedLinesCount - 1, strs_deleted, deleted != null ? deleted.Count - deletedLinesCount : 0, cmp_str);
					if (inserted != null)
						inserted.AddRange(buf);
					if (bw != null)
					{
						// Each cancellation removes one line from each side, so buf.Count is the
						// remaining count for both.
						if (strs_deleted != null)
						{ bw.Write(buf.Count); bw.Write(buf.Count); }
						else
						{ bw.Write(deletedLinesCount); bw.Write(insertedLinesCount); }
						bw.Write(diff.StartA);
						bw.Write(diff.StartB);
						foreach(var s in buf)
							bw.Write(s);
					}
				}
				return bSaveDiffStream ? Utils.Compress(ms.GetBuffer(), -1) : null;
			}
		}

		/// <summary>
		/// Returns the local revision parameters only when their revision parses as an int; a null
		/// project, null parameters or an unparsable revision give null. A
		/// ProjectIntegrityException is passed on to the caller, while any other exception is
		/// logged and turned into null.
		/// </summary>
		public static ProjectParams GetLocalCopyParams(Project project)
		{
			if (project == null)
				return null;
			try
			{
				int nRevision;
				ProjectParams pars = project.getRevisionParamsLocal(null);
				if (pars == null)
					return null;
				if (!int.TryParse(pars.revision, out nRevision))
					return null;
				return pars;
			}
			catch (ProjectIntegrityException ex)
			{
				throw ex;
			}
			catch (Exception ex)
			{
				Log.Write("ERROR at GetLocalCopyParams : {0}", ex.Message);
				return null;
			}
		}

		static string getChunkData(Chunk chunk)
		{
			return LitJson.JsonMapper.ToJson(chunk);
		}

		/// <summary>
		/// Registers the id exporters first, so scene chunk objects inside the scene are written
		/// through writeChunk rather than in full. The trailing trim uses the same characters
		/// GetChangedChunks trims.
		/// </summary>
		internal static string Serialize(Scene scene)
		{
			SetWriteChunksAsId();
			jsonWriterVim.Reset();
			LitJson.JsonMapper.ToJson(scene, jsonWriterVim);
			return jsonWriterVim.ToString().TrimEnd(spaces_and_zero_char);
		}

		internal static T Deserialize<T>(string str)
		{
			return JsonMapper.ToObject<T>(str);
		}

		static char[] spaces_and_zero_char = new char[] { ' ', '\n', '\0' };
		/// <summary>
		/// Pretty-printing with a one-character indent puts each top-level key on a line with one
		/// character before its quote, which is the form findCat looks for. With writeChunksAsId
		/// false, the registered exporters are removed, and then the vector, matrix and id
		/// exporters below are registered again.
		/// </summary>
		public static void SetWriteChunksAsId(bool writeChunksAsId = true)
		{
			jsonWriterVim.PrettyPrint = true;
			jsonWriterVim.IndentValue = 1;
			if (writeChunksAsId)
			{
				JsonMapper.RegisterExporter((ExporterFunc<ralveto.scene.Object>)((obj, writer) => writer.writeChunk(obj)));
				JsonMapper.RegisterExporter((ExporterFunc<Mesh>)((obj, writer) => writer.writeChunk(obj)));
				JsonMapper.RegisterExporter((ExporterFunc<Material>)((obj, writer) => writer.writeChunk(obj)));
				JsonMapper.RegisterExporter((ExporterFunc<Texture>)((obj, writer) => writer.writeChunk(obj)));
				JsonMapper.RegisterExporter((ExporterFunc<LightMapTexture>)((obj, writer) => writer.writeChunk(obj)));
				JsonMapper.RegisterExporter((ExporterFunc<Light>)((obj, writer) => writer.writeChunk(obj)));
			}
			else
				JsonMapper.UnregisterExporters();

			// Both hooks are set only when empty, so an earlier assignment stays. Members marked
			// Hidden are skipped, and members marked SceneId are written through the ISceneElement
			// exporter as their Id, or -1 when null.
			if (JsonMapper.IsMemberSkiped == null)
				JsonMapper.IsMemberSkiped = info => Attribute.GetCustomAttribute(info, typeof(HiddenAttribute)) != null;
			if (JsonMapper.SerializerId == null)
				JsonMapper.SerializerId = info => Attribute.GetCustomAttribute(info, typeof(SceneIdAttribute)) != null ? typeof(ISceneElement) : null;
			JsonMapper.RegisterExporter<Vector3>((obj, writer) => writer.Write(obj.toString()));
			JsonMapper.RegisterExporter<Vector2>((obj, writer) => writer.Write(obj.toString()));
			JsonMapper.RegisterExporter<Matrix3x3>((obj, writer) => writer.Write(obj.toString()));
			JsonMapper.RegisterExporter<ISceneElement>((obj, writer) => writer.Write(obj != null ? obj.Id : -1));
			JsonMapper.RegisterImporter<string, Vector3>((value) => value.toVector3());
			JsonMapper.RegisterImporter<string, Vector2>((value) => value.toVector2());
			JsonMapper.RegisterImporter<string, Matrix3x3>((value) => value.toMatrix3x3());
			// Ints read back as Texture, Material or Mesh become stub objects with only Id set.
			JsonMapper.RegisterImporter<int, Texture>(id=>new Texture{Id = id});
			JsonMapper.RegisterImporter<int, Material>(id=>new Material{Id = id});
			JsonMapper.RegisterImporter<int, Mesh>(id=>new Mesh{Id = id});
		}
		#endregion JsonExportFunctions

		/// <summary>
		/// Two strings are equal only when both parse as ulong with the same value, so two
		/// non-numeric strings are never equal. fillInserted calls only Equals.
		/// </summary>
		private class ChunkComparer : EqualityComparer<string>
		{
			public override bool Equals(string x, string y)
			{
				ulong xValue, yValue;
				return x.tryParse(out xValue) && y.tryParse(out yValue) && xValue == yValue;
			}

			public override int GetHashCode(string obj)
			{
				return obj.GetHashCode();
			}
		}
	}

	/// <summary>
	/// A node in a tree of progress values from 0 to 1. A child covers a Scale-sized share of its
	/// parent, starting at the parent's value when the child was made. Changes flow up to the root,
	/// and only the root raises UI updates and checks for cancellation.
	/// </summary>
	public class BelbevikProgressArgs : EventArgs
	{
		public const float MaxValue = 0.99f;
		public static float threshold = 0.005f;
		private float start;
		/// <summary>
		/// Static, so cancelling affects every progress tree; constructing a new root clears it.
		/// </summary>
		private static bool canceled;
		public static event Action OnDoCancel;
		public static bool Canceled { get { 
				return canceled; 
			}
			// Setting true logs and raises OnDoCancel; the exception itself comes later, from
			// CheckCancel on the next root update.
			set {
				canceled = value;
				if (canceled)
				{
					Log.Write("Cancelling...");
					if (OnDoCancel != null)
						OnDoCancel();
				}
			}
		}
		private void CheckCancel()
		{
			if (Canceled || S3Sample.SyncCanceled)
				throw new RevisionControl.UserCancelException();
		}
		#region MemberData
		private float lastProgressValue = -1;
		private BelbevikProgressArgs parent, root;
		public Counter counter;
		private object thisLock = new object();
		#endregion MemberData
		#region method_c
		/// <summary>
		/// A root, meaning no parent, clears both cancel flags. The forced update at the end
		/// reaches the UI only for a root.
		/// </summary>
		[DebuggerStepThrough]
		public BelbevikProgressArgs(string message, BelbevikProgressArgs parent = null, float start = 0, float scale = 1, float sizeRatio = 1)
		{
			if (parent == null)
			{
				Canceled = false;
				S3Sample.SyncCanceled = false;
			}
			this.parent = parent;
			this.start = start;
			root = parent != null ? parent.root : this;
			Scale = scale;
			SizeRatio = sizeRatio;
			Message = message;
			if(GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.PROGRESS))
				Log.Write("New BelbevikProgressArgs {0}", getHierMessage());
			Reset();
			tryUpdateUIProgress(null, true);
		}
		#endregion method_c

		#region memberFuncs
		/// <summary>
		/// When a counter is set, it is marked completed once Value reaches MaxValue, and is then
		/// disposed and cleared. Otherwise it is flushed once IsExpired(1000 * 2) holds. In both
		/// cases a forced zero increment, with the counter check off, pushes a UI update, and
		/// returning true tells the caller to skip its own update.
		/// </summary>
		private bool checkCounter()
		{
			if (counter != null)
			{
				counter.Completed = Value >= MaxValue;
				bool bExpired = counter.Completed || counter.IsExpired(1000 * 2);
				if (bExpired)
				{
					bool logProgness = GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.PROGRESS);
					if (counter.Completed)
					{
						if(logProgness)
							Log.Write("counter.Dispose");
						counter.Dispose();
						counter = null;
					}
					else
					{
						if (logProgness)
							Log.Write("counter.Flush");
						counter.Flush();
					}
					increment(0, null, true, false);
					return true;
				}
			}
			return false;
		}

		void tryUpdateUIProgress(BelbevikProgressArgs initiator, bool forceUpdateUI)
		{
			if (this != root)
				return;
			CheckCancel();
			// Raises progress only when forced or when Value has moved by more than threshold
			// since the last raise; with a last value of 0.100, a Value of 0.104 is skipped and
			// 0.106 is raised. The -1 set by Reset makes the first check pass.
			if (forceUpdateUI || Math.Abs(lastProgressValue - Value) > threshold)
			{
				lastProgressValue = Value;
				RevisionControl.RaiseProgress(root, initiator != null ? initiator.Message : null);
			}
		}
		public void Increment(float inc, BelbevikProgressArgs initiator = null, bool forceUpdateUI = false)
		{
			increment(inc, initiator, forceUpdateUI);
		}

		private void increment(float inc, BelbevikProgressArgs initiator, bool forceUpdateUI, bool bCheckCounter = true)
		{
			lock (thisLock)
			{
				// Clamp: a Value of 0.98 and an inc of 0.05 give value 1 and inc 0.02, so the
				// parent receives only this node's remaining share.
				float value = Value + inc;
				if (value > 1)
				{
					value = 1;
					inc = value - Value;
				}

				if (!forceUpdateUI || inc!=0)
				{
					if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.PROGRESS))
						Log.Write("inc progress {0}->{1} : '{2}'",
							Value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
							value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
							getHierMessage());
				}

				// The parent moves first, by inc times Scale, so 0.2 at Scale 0.5 adds 0.1. The
				// initiator passed up is this node unless the caller gave one with a message. Each
				// level takes its own lock, child before parent.
				if (parent != null)
					parent.increment(Scale * inc, initiator == null || string.IsNullOrEmpty(initiator.Message) ? this : initiator, forceUpdateUI);

				Value += inc;
				if (Value > 1)
					Value = 1;
				if (bCheckCounter && checkCounter())
					return;

				tryUpdateUIProgress(initiator, forceUpdateUI);
			}
		}
		[DebuggerStepThrough]
		internal void Reset()
		{
			Value = 0;
			lastProgressValue = -1;
		}
		#endregion memberFuncs

		#region properties
		internal float Scale { get; private set; }

		internal float SizeRatio { get; private set; }

		public float Value { get; private set; }
		public string Message { get; private set; }
		#endregion properties

		/// <summary>
		/// Truncates toward zero, so SizeRatio 2.5 and 1000 bytes give 2500.
		/// </summary>
		public long ToUncompressedSize(long bytes)
		{
			return (long)(this.SizeRatio * bytes);
		}


		#region overrides
		/// <summary>
		/// Values not above the current one are ignored, so progress only moves forward. The parent
		/// is set to start + Value * Scale: a child made at parent value 0.4 with Scale 0.5 that
		/// reaches 0.6 sets the parent to 0.7.
		/// </summary>
		public void SetValue(float val, BelbevikProgressArgs initiator = null, bool forceUpdateUI = false)
		{
			if (Value >= val)
			{
				if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.PROGRESS))
					Log.Write("progress not set: newVal[{1}] < val[{0}] : '{2}'",
						Value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
						val.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
						getHierMessage());
				return;
			}
			lock (thisLock)
			{
				if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.PROGRESS))
					Log.Write("progress set {0}->{1} : '{2}'",
						Value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
						val.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
						getHierMessage());
				Value = val;
				checkCounter();
				if (Value > 1)
					Value = 1;
				if (parent != null)
				{
					parent.SetValue(start + Value * Scale, initiator == null || string.IsNullOrEmpty(initiator.Message) ? this : initiator);
				}
				tryUpdateUIProgress(initiator, forceUpdateUI);
			}
		}

		private string getHierMessage()
		{
			return string.Format("{0}.{1}",parent != null ? parent.Message : "root", Message);
		}

		/// <summary>
		/// The child's start is this node's current Value.
		/// </summary>
		[DebuggerStepThrough]
		public BelbevikProgressArgs Child(float scale, string message = null, float sizeRatio = 1)
		{
			return new BelbevikProgressArgs(message, this, Value, scale, sizeRatio);
		}
		public override string ToString()
		{
			return Value.ToString(CultureInfo.CurrentCulture);
		}
		#endregion overrides
	}
}
