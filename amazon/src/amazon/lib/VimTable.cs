/*
 * Property bag for a version number, a scene environment and string arrays naming objects, meshes,
 * materials, textures, lights, trees and light maps. Only Environment has a public setter.
 */
using System;

namespace amazon.lib
{
    public class VimTable
    {
        public VimTable()
        { }
        public int Version { get; private set; }
        public String[] Objects { get; private set; }
        public String[] Meshes { get; private set; }
        public String[] Materials { get; private set; }
        public String[] Textures { get; private set; }
        public String[] Lights { get; private set; }
        public String[] Trees { get; private set; }

        public ralveto.scene.Environment Environment { get; set; }

        public String[] LightMaps { get; private set; }
    }
}
