using System;
using System.IO;

/// <summary>
/// One blob file of the scene mapped into memory by the native scene builder, for reading the
/// colliders in place: its file and span in the storage, the mapping's index in the plugin and
/// the mapped address.
/// </summary>
public sealed class FileMap
{
	public int plugin_indx;
	public string blobPath;
	public string fileName;
	public long blobOffset;
	public long blobSize;
	public FileStream fileStream;
	public IntPtr basePtr;
	public UInt32 baseOffset;
}
