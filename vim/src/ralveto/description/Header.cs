/*
 * Header data: a four-character signature, a current version value and an instance version.
 */
using System;

namespace ralveto.description
{
    public struct Header
    {
        public static readonly char[] Signature = {'V', 'I', 'B', '\0'};
        public static int CurrentVersion = 13;
        public int Version;
    }
}
