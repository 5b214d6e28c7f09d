/*
 * Class-level marker, usable several times on one class, pairing an identifier kind with a uid;
 * B1Table builds on it.
 */
using System;

namespace SBO
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class B1ClassIdentifier : Attribute
    {
        public string Uid { get; private set; }
        public B1ClassIdentifierType Type { get; set; }

        public B1ClassIdentifier( B1ClassIdentifierType type, string uid )
        {
            Uid = uid;
            Type = type;
        }
    }
}
