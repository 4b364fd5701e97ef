/*
 * Declares the callback contract for a DWF parse-and-write pass and the object and property shapes
 * it hands over. Each callback has a form built on IDefinedObject or property lists, and a
 * binary-format overload that carries UInt32 reference and parent ids instead.
 */
using System;
using System.Collections.Generic;

namespace dwf
{
    public interface IParseDWFWriteHandler
    {
        void OnBegin();
        void OnEnd();
        void OnProperties(string id, string refs, List<IDefinedProperty> properties);
        void OnObject(IDefinedObject definedObject);
        void OnObjectInstance(IDefinedObject definedObjectInstance);

        //Handlers for binary format
        void OnProperties(string id, string refs, List<IDefinedProperty> properties, List<UInt32> propertyContainerRefs);
        void OnObject(string id, string refs, List<IDefinedProperty> properties, UInt32 refId, UInt32 parentId);
        void OnObjectInstance(string id, UInt32 objectId);
    }


    public interface IDefinedObject
    {
        string Id { get; }
        List<IDefinedProperty> Properties { get; }
        List<string> Refs { get; }

        UInt32 InstanceSequence { get; }
        UInt32 InstanceObjectId { get; }
        string InstanceChildrenId { get; }
    }

    /// <summary>
    /// Name, Value and Category each pair with a UInt32 hash, and only Value and HashValue are
    /// settable, so a handler can change a value but not the name or category.
    /// </summary>
    public interface IDefinedProperty
    {
        string Name { get; }

        string Value { get; set; }
        string Category { get; }

        UInt32 HashName { get; }

        UInt32 HashValue { get; set; }
        UInt32 HashCategory { get; }
    }
}
