/*
 * Gives each test its own uniquely named temp folder, builds file paths inside it and deletes it
 * with all its contents on Dispose.
 */
using System;
using System.IO;

namespace vim.Tests
{
	/// <summary>A fresh folder under the temp folder, deleted on Dispose.</summary>
	sealed class TestDir : IDisposable
	{
		public readonly string Path;

		public TestDir()
		{
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vim.Tests." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path);
		}

		public string File(string name)
		{
			return System.IO.Path.Combine(Path, name);
		}

		public void Dispose()
		{
			// An IOException during deletion is swallowed, so cleanup does not fail the test.
			try { Directory.Delete(Path, true); }
			catch (IOException) { }
		}
	}
}
