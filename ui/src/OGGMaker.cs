/*
 * Connects to a native codec library for audio in both directions. For recording, InitAudio opens
 * the native encoder on a path, AddAudioFramePC copies 16-bit samples into a reused unmanaged
 * buffer and passes them to the encoder, and CloseAudio closes the encoder and frees that buffer.
 * For playback, DecodeAudio decodes a sound file into a raw file in the temp folder and builds a
 * streaming AudioClip. The clip's callbacks read that file through audioStream, starting at the
 * byte offset nAudioPosition. Once b_LoadDllSucsess is false, AddAudioFramePC, DecodeAudio,
 * StopAudioPlay, CloseAudio and OnAudioRead return at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using UnityEngine;

public class OGGMaker
{
	/// <summary>
	/// Size of samples_buf in bytes, at two bytes per short sample.
	/// </summary>
	private int samples_buf_size;

	private string sOriginalFileName;

	private FileStream audioStream;

	private nint samples_buf = IntPtr.Zero;

	private string sRawAudioName = "samples.bin";

	/// <summary>
	/// Byte offset in audioStream where the next OnAudioRead starts, at four bytes per sample.
	/// </summary>
	private long nAudioPosition;

	/// <summary>
	/// Set to false only when InitAudio throws, for example when the codec library cannot be
	/// loaded; each InitAudio call sets it back to true first.
	/// </summary>
	public bool b_LoadDllSucsess = true;

	[SuppressUnmanagedCodeSecurity]
	[DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	private static extern int av_vim_encodeA(nint samples_buf, int lenght);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	private static extern int av_vim_initA(nint filenameA);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	private static extern void av_vim_closeA();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	private static extern int av_vim_AudioDecodeFileToFile(nint inFilename, nint outFilename);

	public bool InitAudio(string tempPath)
	{
		try
		{
			b_LoadDllSucsess = true;
			nint tempPathPtr = Marshal.StringToHGlobalAnsi(tempPath);
			int returnCode = av_vim_initA(tempPathPtr);
			// A negative return code counts as failure but leaves b_LoadDllSucsess true, so later
			// calls still reach the library.
			if (returnCode < 0)
			{
				DebugConsole.LogError("Init audio failed return code: {0}, filenameA: {1}, ", returnCode, tempPath);
				return false;
			}
		}
		catch (Exception ex)
		{
			b_LoadDllSucsess = false;
			DebugConsole.LogError("Exception while InitAudio: {0}", ex);
			return false;
		}
		return true;
	}

	public bool AddAudioFrameOSX(float[] shortSamples, int position)
	{
		return false;
	}

	public bool AddAudioFramePC(short[] shortSamples, int position)
	{
		if (!b_LoadDllSucsess)
		{
			return false;
		}
		try
		{
			// The buffer is allocated on first use at two bytes per short, so 1024 samples take
			// 2048 bytes. It is reallocated only when a longer array arrives, so it never shrinks
			// until CloseAudio frees it.
			if (samples_buf == IntPtr.Zero)
			{
				samples_buf_size = shortSamples.Length * 2;
				samples_buf = Marshal.AllocHGlobal(samples_buf_size);
			}
			if (samples_buf_size < shortSamples.Length * 2)
			{
				Marshal.FreeHGlobal(samples_buf);
				samples_buf_size = shortSamples.Length * 2;
				samples_buf = Marshal.AllocHGlobal(samples_buf_size);
			}
			// Only the first position samples are copied and encoded; position is a sample count,
			// not a byte count, and must not exceed shortSamples.Length.
			Marshal.Copy(shortSamples, 0, samples_buf, position);
			av_vim_encodeA(samples_buf, position);
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("Exception while AddAudioFrame: {0}", ex);
			return false;
		}
		return true;
	}

	public void StopAudioPlay()
	{
		if (!b_LoadDllSucsess)
		{
			return;
		}
		try
		{
			if (audioStream != null)
			{
				audioStream.Close();
				audioStream = null;
			}
			CloseAudio();
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("Exception while StopAudioPlay: {0}", ex);
		}
	}

	public bool DecodeAudio(string soundClip, TrackingPresenter traking)
	{
		if (!b_LoadDllSucsess)
		{
			return false;
		}
		Debug.Log(soundClip);
		try
		{
			// An empty path or a missing file fails without touching playback.
			if (string.IsNullOrEmpty(soundClip) || !File.Exists(soundClip))
			{
				return false;
			}
			string rawAudioPath = Path.Combine(Path.GetTempPath(), sRawAudioName);
			// Decoding is skipped when this same file was decoded last and its raw output still
			// exists, so replaying reuses the temp file.
			if (sOriginalFileName != soundClip || !File.Exists(rawAudioPath))
			{
				sOriginalFileName = soundClip;
				// Playback stops and the stream closes before decoding, because the decoder writes
				// to the same raw file that audioStream holds open.
				traking.GetComponent<AudioSource>().Stop();
				if (audioStream != null)
				{
					audioStream.Close();
					audioStream = null;
				}
				nint soundClipPtr = Marshal.StringToHGlobalAnsi(soundClip);
				nint rawAudioPathPtr = Marshal.StringToHGlobalAnsi(rawAudioPath);
				int returnCode = av_vim_AudioDecodeFileToFile(soundClipPtr, rawAudioPathPtr);
				if (returnCode < 0)
				{
					Debug.LogError($"Audio decode of '{soundClip}' failed, return code: {returnCode}");
					return false;
				}
				DebugConsole.Log("Decode audio to file: {0}", rawAudioPath);
			}
			// Any open stream is closed so that each call reads through a fresh handle starting at
			// byte 0.
			if (audioStream != null)
			{
				traking.GetComponent<AudioSource>().Stop();
				audioStream.Close();
			}
			audioStream = File.OpenRead(rawAudioPath);
			nAudioPosition = 0L;
			traking.GetComponent<AudioSource>().clip = CreateClip(rawAudioPath, audioStream);
			traking.GetComponent<AudioSource>().Play();
		}
		catch (Exception ex)
		{
			traking.GetComponent<AudioSource>().Stop();
			DebugConsole.LogError("Exception while DecodeAudio: {0}", ex);
			return false;
		}
		return true;
	}

	public void CloseAudio()
	{
		if (!b_LoadDllSucsess)
		{
			return;
		}
		try
		{
			av_vim_closeA();
			if (samples_buf != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(samples_buf);
			}
			// The pointer is reset to zero after freeing, so the next AddAudioFramePC allocates a
			// new buffer.
			samples_buf = IntPtr.Zero;
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("Exception while CloseAudio: {0}", ex);
		}
	}

	/// <summary>
	/// Builds a mono 16 kHz streaming clip fed by OnAudioRead and OnAudioSetPosition; returns null
	/// if creation throws.
	/// </summary>
	private AudioClip CreateClip(string name, Stream stream)
	{
		try
		{
			// The sample count is file length / 4, matching the four bytes per sample that
			// OnAudioRead consumes.
			return AudioClip.Create(name, (int)stream.Length / 4, 1, 16000, true, OnAudioRead, OnAudioSetPosition);
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("{0}", ex);
			return null;
		}
	}

	/// <summary>
	/// Joins two bytes big-endian, with byte1 as the high byte, so (1, 2) gives 258.
	/// </summary>
	private short ToShort(byte byte1, byte byte2)
	{
		return (short)((byte1 << 8) | byte2);
	}

	/// <summary>
	/// Fills data from audioStream at nAudioPosition, four bytes per float sample, so a request for
	/// 4096 samples reads 16384 bytes.
	/// </summary>
	private void OnAudioRead(float[] data)
	{
		if (!b_LoadDllSucsess)
		{
			return;
		}
		if (audioStream == null)
		{
			return;
		}
		long position = nAudioPosition;
		byte[] buffer = new byte[data.Length * 4];
		long bytesRead = 0L;
		long bytesToRead = ((audioStream.Length - position <= buffer.Length) ? (audioStream.Length - position) : buffer.Length);
		// When fewer bytes remain than a full request needs, the request is filled with silence
		// and the position does not move.
		if (position + data.Length * 4 > audioStream.Length)
		{
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = 0f;
			}
			return;
		}
		audioStream.Seek(position, SeekOrigin.Begin);
		// The check above guarantees that bytesToRead equals buffer.Length here; the loop repeats
		// because Read can return fewer bytes than asked.
		while (bytesRead < bytesToRead)
		{
			long remaining = bytesToRead - bytesRead;
			bytesRead += audioStream.Read(buffer, (int)bytesRead, (int)remaining);
		}
		nAudioPosition += bytesRead;
		for (int j = 0; j < data.Length; j++)
		{
			// Each group of four bytes is read as a float in machine byte order and scaled by 256.
			data[j] = 256f * BitConverter.ToSingle(buffer, j * 4);
		}
	}

	private void OnAudioSetPosition(int newPosition)
	{
		// Unity passes a sample index; multiplying by four gives the byte offset, so sample 1000
		// maps to byte 4000.
		nAudioPosition = newPosition * 4;
	}
}
