/*
 * Pairs an object's name, taken from a GameObject's name through ParseInternalName, with its world
 * position as an immutable value. Equality and hashing use both the name and the exact position.
 * Ordering compares the name ordinally first, then the position, so it can sort or deduplicate
 * objects consistently with Equals.
 */
using System;
using AutoMapPins.Common;
using UnityEngine;

namespace AutoMapPins.Model
{
    internal readonly struct PositionedObject : IComparable
    {
        internal readonly string ObjectName;
        internal readonly Vector3 ObjectPosition;

        public PositionedObject(string objectName, Vector3 objectPosition)
        {
            ObjectName = objectName;
            ObjectPosition = objectPosition;
        }

        internal static PositionedObject FromGameObject(GameObject pinnedObject)
        {
            var objectName = pinnedObject.name.ParseInternalName();
            // The position is read once here, so later movement of the GameObject does not change
            // this value.
            var objectPosition = pinnedObject.transform.position;
            return new PositionedObject(objectName, objectPosition);
        }

        public override bool Equals(object obj)
        {
            return obj is PositionedObject positionedObject && Equals(positionedObject);
        }

        private bool Equals(PositionedObject other)
        {
            // Vector3.Equals compares components exactly, unlike Unity's == operator, which
            // tolerates tiny differences, so nearby but unequal positions stay distinct.
            return ObjectName == other.ObjectName && ObjectPosition.Equals(other.ObjectPosition);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying the name hash by 397 before the XOR keeps the two hashes from simply
                // cancelling, and unchecked lets the product wrap on overflow instead of throwing.
                return (ObjectName.GetHashCode() * 397) ^ ObjectPosition.GetHashCode();
            }
        }

        public int CompareTo(object obj)
        {
            if (obj is PositionedObject positionedObject)
            {
                return CompareTo(positionedObject);
            }

            // Any argument other than a PositionedObject, including null, is rejected here.
            throw new ArgumentException("Object is not a PositionedObject", nameof(obj));
        }

        private int CompareTo(PositionedObject other)
        {
            var nameComparison = string.Compare(ObjectName, other.ObjectName, StringComparison.Ordinal);
            // Name ties are broken by x, then y, then z, so only equal objects compare as 0.
            if (nameComparison != 0) return nameComparison;
            // For example, ("Rock", (1,5,0)) sorts before ("Rock", (2,0,0)) because x decides
            // before y is looked at.
            var xComparison = ObjectPosition.x.CompareTo(other.ObjectPosition.x);
            if (xComparison != 0) return xComparison;
            var yComparison = ObjectPosition.y.CompareTo(other.ObjectPosition.y);
            return yComparison != 0 ? yComparison : ObjectPosition.z.CompareTo(other.ObjectPosition.z);
        }

        public override string ToString()
        {
            return $"'{ObjectName}' at '{ObjectPosition}'";
        }
    }
}
