/*
 * Property marker, usable several times, naming a header field and a value for it.
 */
using System;

namespace SBO
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class B1SubObject : Attribute
    {
        public string OnlyIncludeIfHeaderFieldName { get; set; }
        public string OnlyIncludeIfHeaderFieldHasValue { get;set;}

    }
}
