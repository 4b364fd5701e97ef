/*
 * Connects to a named-pipe server and exchanges framed messages over a separate outbound and
 * inbound pipe. Start does a handshake on the shared pipe to learn a connection id and opens the
 * two id-suffixed pipes. It then starts a background reader that parses 8-byte headers plus
 * payloads and raises OnInputMsg until a read fails. write sends frames under a lock on this
 * object. Stop, or a failed read on the current reader, closes both handles and raises
 * OnDisconnect. LoadServiceAndConnect retries Start on its own thread, can first launch the
 * executable named in the registry, and reports through a callback.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DorviLin
{
    public class RouterClient : Router
    {
        public const string DBG_REVITADDIN_FOLDER = @"D:\revit\RevitAddin\";

        /// <summary>
        /// The reader thread that owns the current connection; run compares against it so an
        /// outdated reader cannot tear down a newer connection.
        /// </summary>
        private Thread thread;
        private bool connected;
        /// <summary>
        /// Set by LoadServiceAndConnect and cleared by Stop; when a connect succeeds after Stop
        /// cleared it, the handles are closed instead of reporting success.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// Handle the reader thread reads from; during Start it briefly holds the shared handshake
        /// handle so read() can parse the reply.
        /// </summary>
        private IntPtr pipe_in = IntPtr.Zero;
        private IntPtr pipe_out = IntPtr.Zero;

        public event Action<Msg> OnInputMsg;
        public event Action OnDisconnect;

        /// <summary>
        /// Reads the Location value under the machine-wide key; RegGetString returns null when the
        /// key or value is missing or is not a string.
        /// </summary>
        public static string getServiceLocation()
        {
            return Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE,
                                      @"Software\Daltalia LLC\Evvirel4\Service",
                                      "Location");

        }
        /// <summary>
        /// Handler exceptions are logged and swallowed so a faulty subscriber cannot end the reader
        /// loop.
        /// </summary>
        void onInputMsg(Msg msg)
        {
            if (OnInputMsg != null)
            {
                try
                {
                    OnInputMsg(msg);
                }
                catch (Exception e)
                {
                    SLog.Error("{0}", e.ToString());
                }
            }
        }
        /// <summary>
        /// Handler exceptions are logged and swallowed, like onInputMsg.
        /// </summary>
        void onDisconnect()
        {
            SLog.Write("RouterClient: Peer disconnected.");
            if (OnDisconnect != null)
            {
                try
                {
                    OnDisconnect();
                }
                catch (Exception e)
                {
                    SLog.Error("{0}", e.ToString());
                }
            }
        }
        public bool IsConnected { get { return connected; } }

        /// <summary>
        /// Frames a message as an 8-byte header followed by the payload, written in two WriteFile
        /// calls. Bytes 0-3 are the type and the three peer ids, and bytes 4-7 hold the payload
        /// length little-endian; e.g. a 300-byte buffer gives 0x2C, 0x01, 0x00, 0x00. Returns false
        /// on a failed write or an exception.
        /// </summary>
        bool _write(Msg msg)
        {
            try
            {
                int length = 0;
                // A null buffer is sent as a zero-length payload, and no second write happens.
                if (msg.buf != null)
                {
                    length = msg.buf.Length;
                }
                byte[] header = new byte[8];
                header[0] = (byte)(msg.type & 0xFF);
                header[1] = (byte)(msg.peer_id & 0xFF);
                header[2] = (byte)(msg.src_peer_id & 0xFF);
                header[3] = (byte)(msg.dest_peer_id & 0xFF);
                header[4] = (byte)(length & 0xFF);
                header[5] = (byte)((length >> 8) & 0xFF);
                header[6] = (byte)((length >> 16) & 0xFF);
                // Masked to 0x7F so the length stays within 31 bits, matching the mask read()
                // applies when decoding.
                header[7] = (byte)((length >> 24) & 0x7F);
                UInt32 written = 0;
                if (!Utils.WriteFile(pipe_out, header, (UInt32)header.Length, ref written, IntPtr.Zero))
                {
                    return false;
                }
                if (length != 0)
                {
                    if (!Utils.WriteFile(pipe_out, msg.buf, (UInt32)length, ref written, IntPtr.Zero))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Fills buf completely, looping because a pipe read can return fewer bytes than asked.
        /// Each chunk lands at the start of a scratch array and is copied to offset readed; e.g.
        /// asking for 8 and getting 5 then 3 copies to offsets 0 and 5. A failed or zero-byte read
        /// returns false.
        /// </summary>
        bool _readFile(byte[] buf)
        {
            byte[] buffer = new byte[buf.Length];
            int readed = 0;
            int toRead = buf.Length;
            while (readed < toRead)
            {
                int len = toRead - readed;
                UInt32 r = 0;
                if (!Utils.ReadFile(pipe_in, buffer, (UInt32)len, ref r, IntPtr.Zero))
                {
                    return false;
                }
                if (r == 0)
                {
                    return false;
                }
                Array.Copy(buffer, 0, buf, readed, r);
                readed += (int)r;
            }
            return true;
        }

        /// <summary>
        /// Parses one frame into msg; any short read or exception returns false, which run treats
        /// as the end of the connection.
        /// </summary>
        bool read(ref Msg msg)
        {
            try
            {
                // The 8-byte header is read into msg.buf first. When the length is 0, msg.buf
                // is replaced by an empty payload.
                msg.buf = new byte[8];
                if (!_readFile(msg.buf))
                {
                    return false;
                }
                msg.type = msg.buf[0];
                msg.peer_id = msg.buf[1];
                msg.src_peer_id = msg.buf[2];
                msg.dest_peer_id = msg.buf[3];
                // Reassembles the length written by _write; e.g. bytes 0x2C, 0x01, 0x00, 0x00 give
                // 300.
                int length = msg.buf[4] & 0xFF;
                length |= (msg.buf[5] << 8) & 0xFF00;
                length |= (msg.buf[6] << 16) & 0xFF0000;
                length |= ((msg.buf[7] << 24) & 0x7F000000);
                if (length != 0)
                {
                    msg.buf = new byte[length];
                    if (!_readFile(msg.buf))
                    {
                        return false;
                    }
                }
                else
                {
                    msg.buf = new byte[0];
                }
                return true;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns false without writing when no outbound handle is open.
        /// </summary>
        public virtual bool write(Msg msg)
        {
            // The lock keeps one message's header and payload together when several threads write.
            // It also serializes writes with the handle closing in Stop and in the reader's
            // cleanup.
            lock (this)
            {
                IntPtr p = pipe_out;
                if (p != IntPtr.Zero)
                {
                    return _write(msg);
                }
                return false;
            }
        }

        /// <summary>
        /// Reader loop on a background thread. It ends on the first failed read or when pipe_in has
        /// been cleared by close(). The finally block clears the state and raises OnDisconnect
        /// only while this thread is still the current reader; Stop() raises its own.
        /// </summary>
        void run()
        {
            try
            {
                while (true)
                {
                    if (pipe_in != IntPtr.Zero)
                    {
                        Msg msg = new Msg();
                        if (read(ref msg))
                        {
                            onInputMsg(msg);
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
            }
            finally
            {
                bool current;
                lock (this)
                {
                    // Stop and Start clear or replace thread when they close the handles. A reader
                    // whose read failed because of that close sees a different thread here and
                    // leaves the state alone.
                    current = thread == Thread.CurrentThread;
                    if (current)
                    {
                        connected = false;
                        close();
                        thread = null;
                    }
                }
                // Raised after the lock is released, so handlers run while other threads can still
                // take the lock.
                if (current)
                    onDisconnect();
            }
        }

        /// <summary>
        /// Each field is zeroed before its handle is closed, so the reader loop and write() see no
        /// handle rather than a closed one; CloseHandle errors are ignored.
        /// </summary>
        void close()
        {
            IntPtr p = pipe_out;
            if (p != IntPtr.Zero)
            {
                pipe_out = IntPtr.Zero;
                try
                {
                    Utils.CloseHandle(p);
                }
                catch
                {
                }
            }
            p = pipe_in;
            if (p != IntPtr.Zero)
            {
                pipe_in = IntPtr.Zero;
                try
                {
                    Utils.CloseHandle(p);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Opens the shared pipe, sends one byte and reads a frame whose payload is the connection
        /// id. It then opens the id-suffixed pipes and starts the reader. Returns false, raising no
        /// event, if any pipe cannot be opened.
        /// </summary>
        public virtual bool Start(int timeout)
        {
            // An open connection is closed without raising OnDisconnect; its reader then finds
            // thread changed and exits quietly.
            if (connected)
            {
                connected = false;
                stop();
            }

            string id = null;
            try
            {
                string pipe = @"\\.\pipe\" + Router.PIPE_NAME;
                // Creation disposition 3 is OPEN_EXISTING, so this returns -1 when no server pipe
                // is available instead of creating anything.
                IntPtr handle = Utils.CreateFile(pipe, Utils.GENERIC_READ | Utils.GENERIC_WRITE, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (handle.ToInt32() == -1)
                {
                    // Only one retry, after timeout milliseconds; LoadServiceAndConnect passes 10
                    // or 100.
                    Thread.Sleep(timeout);
                    handle = Utils.CreateFile(pipe, Utils.GENERIC_READ | Utils.GENERIC_WRITE, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
                    if (handle.ToInt32() == -1)
                    {
                        return false;
                    }
                }
                UInt32 w = 0;
                byte[] buffer = new byte[1];
                if (!Utils.WriteFile(handle, buffer, (UInt32)buffer.Length, ref w, IntPtr.Zero))
                {
                    return false;
                }
                // read() reads from pipe_in, so the handshake handle is placed there until the
                // reply has been parsed.
                pipe_in = handle;
                Router.Msg msg = new Router.Msg();
                if (read(ref msg))
                {
                    // The payload is decoded as ASCII and used verbatim as a suffix in the two
                    // pipe names; e.g. id "7" gives names ending in "in7" and "out7".
                    using (StreamReader rd = new StreamReader(new MemoryStream(msg.buf), Encoding.ASCII))
                    {
                        id = rd.ReadToEnd();
                    }
                }
                else
                {
                    return false;
                }
                pipe_in = IntPtr.Zero;

                pipe = @"\\.\pipe\" + Router.PIPE_NAME + "in" + id;
                // The client writes to the pipe suffixed "in" and reads from the one suffixed
                // "out".
                handle = Utils.CreateFile(pipe, Utils.GENERIC_WRITE, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (handle.ToInt32() == -1)
                {
                    return false;
                }
                pipe_out = handle;

                pipe = @"\\.\pipe\" + Router.PIPE_NAME + "out" + id;
                handle = Utils.CreateFile(pipe, Utils.GENERIC_READ, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (handle.ToInt32() == -1)
                {
                    return false;
                }
                pipe_in = handle;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                // Both fields are zeroed so write() and the reader see no connection after a
                // failure.
                pipe_in = IntPtr.Zero;
                pipe_out = IntPtr.Zero;
                return false;
            }

            connected = true;
            // thread is assigned before the reader starts, so the reader's finally block can
            // recognise itself as current.
            thread = new Thread(run);
            thread.IsBackground = true;
            thread.Start();
            SLog.Write("RouterClient: Peer connected.");
            return true;
        }
        /// <summary>
        /// Clearing thread makes the reader, once its read fails on the closed handle, skip its own
        /// cleanup and disconnect event.
        /// </summary>
        void stop()
        {
            close();
            thread = null;
        }

        /// <summary>
        /// Also cancels a pending LoadServiceAndConnect by clearing connecting. OnDisconnect is
        /// raised only if a connection was open, and only after the lock is released.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                connecting = false;
                if (!connected)
                {
                    return;
                }
                connected = false;
                stop();
            }
            onDisconnect();
        }

        /// <summary>
        /// Returns at once and runs the attempt on a background thread. result is called at most
        /// once on that thread. It is not called when a connect succeeds after Stop has cancelled;
        /// the handles are closed instead.
        /// </summary>
        public void LoadServiceAndConnect(int timeoutSec, bool tryStartService, Action<bool> result)
        {
            if (timeoutSec < 1)
            {
                // Clamped to at least one second.
                timeoutSec = 1;
            }
            connecting = true;
            new Thread(() =>
            {
                // A quick first attempt, with a 10 ms retry delay, finds a service that is already
                // running.
                if (Start(10))
                {
                    lock (this)
                    {
                        if (connecting)
                        {
                            connecting = false;
                            result(true);
                        }
                        else
                        {
                            close();
                        }
                        return;
                    }
                }
                if (tryStartService)
                {
                    string file = getServiceLocation();
                    if (String.IsNullOrEmpty(file))
                    {
                        SLog.Write("RouterClient: Unknown Service Location");
                        connecting = false;
                        result(false);
                        return;
                    }
                    try
                    {
                        System.Diagnostics.Process.Start(file);
                    }
                    catch (Exception e)
                    {
                        SLog.Error("{0}", e.ToString());
                        connecting = false;
                        result(false);
                        return;
                    }
                    // Number of polls at 100 ms each; e.g. timeoutSec 5 gives 50. The 100 ms sleep
                    // inside each failing Start paces the loop, so the wait is roughly timeoutSec.
                    int loops = (timeoutSec * 1000) / 100;
                    for (int i = 0; i < loops; i++)
                    {
                        // Checking connecting first stops further attempts once Stop has
                        // cancelled.
                        if (connecting && Start(100))
                        {
                            lock (this)
                            {
                                if (connecting)
                                {
                                    connecting = false;
                                    result(true);
                                }
                                else
                                {
                                    close();
                                }
                                return;
                            }
                        }
                    }
                    SLog.Write("RouterClient: Timeout connection to Service");
                }
                // Reached when the service was not launched or every poll failed.
                connecting = false;
                result(false);
            })
            {
                IsBackground = true
            }.Start();
        }
    }
}
