/*
 * Class marker, usable several times, carrying a system object type given to the constructor and
 * changeable afterwards through its setter.
 */
using System;

namespace SBO
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class B1SystemObjectTypeAttribute : Attribute
    {
        public B1SystemObjectType SystemObjectType
        {
            get;
            set;
        }
        public B1SystemObjectTypeAttribute(B1SystemObjectType systemObjectType)
        {
            SystemObjectType = systemObjectType;
        }

    }
}
