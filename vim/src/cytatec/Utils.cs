/*
 * Builds a Guid from a position and a rotation. It folds the three coordinates into one 64-bit
 * value and the nine matrix entries into another with vim.Hash.incLong, then packs both values
 * into the Guid's 16 bytes.
 */
using System;

namespace cytatec
{
    public class Utils    
    {

        /// <summary>
        /// A null rotation feeds incLong the same inputs as an identity matrix, in the same order,
        /// so the two cases produce the same low half.
        /// </summary>
        public static Guid CalculatePosGuid(Vector3d position, Matrix3x3d rotation)
        {
            

            ulong hi = 0;
            ulong lo = 0;

            //Hi - position
            hi = vim.Hash.incLong(hi, position.x);
            hi = vim.Hash.incLong(hi, position.y);
            hi = vim.Hash.incLong(hi, position.z);

            //Lo - rotation
            if (rotation != null)
            {
                lo = vim.Hash.incLong(lo, rotation.m00);
                lo = vim.Hash.incLong(lo, rotation.m01);
                lo = vim.Hash.incLong(lo, rotation.m02);
                lo = vim.Hash.incLong(lo, rotation.m10);
                lo = vim.Hash.incLong(lo, rotation.m11);
                lo = vim.Hash.incLong(lo, rotation.m12);
                lo = vim.Hash.incLong(lo, rotation.m20);
                lo = vim.Hash.incLong(lo, rotation.m21);
                lo = vim.Hash.incLong(lo, rotation.m22);
            }
            else
            {
                lo = vim.Hash.incLong(lo, 1.0);
                lo = vim.Hash.incLong(lo, 0.0);
                lo = vim.Hash.incLong(lo, 0.0);
                lo = vim.Hash.incLong(lo, 0.0);
                lo = vim.Hash.incLong(lo, 1.0);
                lo = vim.Hash.incLong(lo, 0.0);
                lo = vim.Hash.incLong(lo, 0.0);
                lo = vim.Hash.incLong(lo, 0.0);
                lo = vim.Hash.incLong(lo, 1.0);
            }

            // lo fills bytes 0–7 and hi fills bytes 8–15, low byte first. For example, lo =
            // 0x0102030405060708 puts 0x08 in byte 0 and 0x01 in byte 7.
            byte[] guidBytes = new byte[16];
            for (int i = 0; i < 8; ++i)
            {
                guidBytes[i] = (byte)lo;
                lo >>= 8;
            }
            for (int i = 8; i < 16; ++i)
            {
                guidBytes[i] = (byte)hi;
                hi >>= 8;
            }

            // Guid(byte[]) needs exactly 16 bytes. Its string form shows the first eight bytes in
            // a reordered sequence, so the text is not simply the hex of lo followed by hi.
            return new System.Guid(guidBytes);
        }    
    }
}
