/*
 * Property-level marker, usable several times on one property, pairing an identifier kind with a
 * uid; B1Field and B1SubTable derive from it, and two optional named settings add a value and
 * options.
 */
using System;

namespace SBO
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class B1PropertyIdentifier : Attribute
    {
        public B1PropertyIdentifierType Type { get; set; }

        public string Uid { get; private set; }

        public B1PropertyIdentifier( B1PropertyIdentifierType type, string uid )
        {
            Type = type;
            Uid = uid;
        }

        public override string ToString()
        {
            return "Type: " + Type + " - Uid: " + Uid;
        }

        public object DoNotSetIfThisValue { get; set; }

        public B1PropertyOptions Options { get; set;}
    }
}
