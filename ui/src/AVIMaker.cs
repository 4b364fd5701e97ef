/*
 * Drives a native encoder from the "codec" library to write raw frames, and optionally an audio
 * file, into one video file at inputFile. Calls must go in this order: constructor, Init, any
 * number of AddFrame, then CloseAvi. Init opens the encoder and allocates one unmanaged frame
 * buffer, AddFrame copies each frame into that buffer before encoding it, and CloseAvi closes the
 * file, frees the buffer and deletes the audio file. isCreated gates AddFrame and CloseAvi, so
 * both do nothing unless Init succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using UnityEngine;
using System.IO;

public class AVIMaker
{
    /// <summary>
    /// True only from a successful Init until CloseAvi.
    /// </summary>
    bool isCreated = false;
    string inputFile;
    string soundFile;

    [DllImport("codec", EntryPoint = "av_vim_init_encoder", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I4)]
    [SuppressUnmanagedCodeSecurity]
    static extern int av_vim_init_encoder(int width, int height, int bit_rate, IntPtr filename, IntPtr filenameAudio);

    [DllImport("codec", EntryPoint = "av_vim_encode", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I4)]
    [SuppressUnmanagedCodeSecurity]
    static extern int av_vim_encode(IntPtr in_buffer);

    [DllImport("codec", EntryPoint = "av_vim_close_file", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    static extern void av_vim_close_file();

    int aviWidth = 640;
    int aviHeight = 400;
    int bit_rate = 2 * 1000 * 1024;
    IntPtr in_buffer = IntPtr.Zero;

    public AVIMaker(int w, int h, int BitRate, string WEBMpath, string SoundFile)
    {
        aviWidth = w;
        aviHeight = h;
        bit_rate = BitRate;
        inputFile = WEBMpath;
        soundFile = SoundFile;
    }

    public bool Init()
    {
        if (inputFile == null)
        {
            return false;
        }

        var path = inputFile;

        var filename = Marshal.StringToHGlobalAnsi(path);
        var filenameAudio = IntPtr.Zero;

        try
        {
            // The audio path is passed only when it is non-empty and the file exists; otherwise,
            // or if the check or marshaling throws, the encoder gets IntPtr.Zero.
            filenameAudio = (string.IsNullOrEmpty(soundFile) || !File.Exists(soundFile)) ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(soundFile);
        }
        catch
        {
            filenameAudio = IntPtr.Zero;
        }

        int error = av_vim_init_encoder(aviWidth, aviHeight, bit_rate, filename, filenameAudio);
        // A negative code means the encoder did not open, so isCreated stays false and no frame
        // buffer is allocated.
        if (error < 0)
        {
            DebugConsole.LogError("Initiation AVI error: {0}", error);
            return false;
        }

        // The buffer holds three bytes per pixel, so 640x360 gives 691,200 bytes; AddFrame copies
        // bytes.Length into it, so each frame must be at most this size.
        in_buffer = Marshal.AllocHGlobal(aviWidth * aviHeight * 3);
        isCreated = true;
        return true;
    }

    public bool AddFrame(byte[] bytes)
    {
        // Without a successful Init, frames are dropped and still reported as success.
        if (!isCreated)
            return true;
        Marshal.Copy(bytes, 0, in_buffer, bytes.Length);
        int error = av_vim_encode(in_buffer);
        if (error < 0)
        {
            Debug.Log(string.Format("Error code = {0}", error.ToString()));
            return false;
        }
        return true;
    }

    public void CloseAvi()
    {
        if (!isCreated)
            return;
        DebugConsole.Log("Close AVI");
        DebugConsole.Log("Sound file: " + soundFile);
        av_vim_close_file();
        Marshal.FreeHGlobal(in_buffer);
        isCreated = false;

        // The audio file is deleted once the video is closed, so it is used by a single export.
        if(File.Exists(soundFile))
        {
            File.Delete(soundFile);
        }
    }
}
