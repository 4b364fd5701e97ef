/*
 * Holds the scene-level description (id, units, location and the far-scene flag) and copies it
 * into a SceneDef when saved. It also turns the scene's unit setting into a scale factor. Each new
 * descriptor gets a fresh random id on construction, so descriptors stay distinct unless Id is
 * set. Save writes no bytes to the writer; it only replaces sceneDef.scene_desc with a new
 * SceneDesc built from the current fields.
 */
using System;
using System.IO;

namespace vim.Cytatec2
{
#pragma warning disable 0649

    public class SceneDescriptor : IVIMEXP_Object
    {
        public cytatec.SceneDesc data = new cytatec.SceneDesc();

        public SceneDescriptor()
        {
            this.data.id = Guid.NewGuid();
        }

        #region IVIMEXP Object
        public CYTATEC_TYPE CYTATEC_object_type
        {
            get
            {
                return CYTATEC_TYPE.SCENE_DESCRIPTOR;
            }
        }
        public ushort CYTATEC_object_version
        {
            get
            {
                return 1;
            }
        }

        #endregion    

        public Guid Id
        {
            get { return this.data.id.ToGuid(); }
            set
            {
                this.data.id = value;
            }
        }


        /// <summary>
        /// Returns how many of the scene's unit make up one foot. For example, INCHES gives 12, so
        /// a 10 ft length becomes 120 in, and CENTIMETERS gives about 30.48. Units not listed fall
        /// back to 1, the same as FEET.
        /// </summary>
        public double GetUnitScale() //return units count in foot
        {
            switch (data.units)
            {
                case cytatec.Units.METERS: 
                        return 0.3047999902464003;
                case cytatec.Units.CENTIMETERS: 
                    return 30.479999024640000;
                case cytatec.Units.MILLIMETERS: 
                    return  304.799990246400000;
                case cytatec.Units.FEET: 
                    return 1;
                case cytatec.Units.INCHES: 
                    return 12;
                case cytatec.Units.YARDS: 
                    return 0.33333000;
                case cytatec.Units.KILOMETERS: 
                    return 0.000304799990200;
                case cytatec.Units.MICROINCHES: 
                    return 12000000;
                case cytatec.Units.MICROMETERS: 
                    return 304799.990246400000;
                case cytatec.Units.MILES: 
                    return 0.0001893939393939394;
                case cytatec.Units.MILS: 
                    return 12000;
                default: 
                    return  1;
            }
        }

        #region IVIMEXP Object
        public bool Save(BinaryWriter writer, cytatec.SceneDef sceneDef)
        {
            try
            {
                // The fields go into a new SceneDesc rather than handing over data itself, so
                // reassigning data's fields afterwards does not change what sceneDef holds.
                sceneDef.scene_desc = new cytatec.SceneDesc()
                {
                    id = this.data.id,
                    units = this.data.units,
                    location = this.data.location,
                    fixFarScene = this.data.fixFarScene
                };
            }
            catch (Exception) { return false; }
            return true;
        }
    }
        #endregion
}
