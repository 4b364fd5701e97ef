/*
 * Builds a pipe name that is fixed for each working folder, and defines the message record that
 * the pipe client exchanges. The record holds a type byte, three peer id bytes and a payload.
 */
using System;

namespace DorviLin
{
    public class Router
    {
        public const string EnvironmentVariable = "EVVIREL_CLIENT";
        private static String _PIPE_NAME;
        public static String PIPE_NAME
        {
            get
            {
                // Computed once and cached; lower-casing the folder first makes differently cased
                // spellings of one path give the same pipe name.
                if (String.IsNullOrEmpty(_PIPE_NAME))
                {
                    string wf = Utils.WindowsWorkingFolder().ToLowerInvariant();
                    ulong hash = vim.Hash.Long(wf);
                    _PIPE_NAME = "$DorviLinPipe$" + hash.ToString();
                }
                return _PIPE_NAME;
            }
        }

        public struct Msg
        {
            public const byte TYPE_DEFAULT = 0x0;
            public const byte TYPE_RPC = 0x3E; // 62
            public const byte TYPE_CONNECT = 0x3F; // 63
            public const byte TYPE_BROADCAST_BIT = 0x40;
            public const byte TYPE_ROUTE_BIT = 0x80;
            /// <summary>
            /// The low six bits hold the type, so flags 0x40 and 0x80 can be added without changing
            /// it; RPC and Connect are 62 and 63, the top of that range.
            /// </summary>
            public const byte TYPE_MASK = 0x3F;
            public enum Types : byte
            {
                Default = TYPE_DEFAULT,
                RPC = TYPE_RPC,
                Connect = TYPE_CONNECT,
            }
            public byte type;
            public byte peer_id;
            public byte src_peer_id;
            public byte dest_peer_id;
            public byte[] buf;
        }
    }
}
