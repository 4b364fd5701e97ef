/*
 * Declares the component kinds and length units for cytatec data; members are numbered implicitly
 * from zero, so METERS is 0 and MICROINCHES is 10.
 */
using System.Xml.Serialization;

namespace cytatec
{
    public enum ComponentType
    {
        PROPS,
        POS,
        LIGHT,
        MATERIALS,
    }

    public enum Units
    {
        METERS,
        CENTIMETERS,
        MILLIMETERS,
        FEET,
        INCHES,
        YARDS,
        KILOMETERS,
        MILES,
        MICROMETERS,
        MILS,
        MICROINCHES,
    };
}
