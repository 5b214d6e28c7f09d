/*
 * A read-only view of a parameter's name, value and kind; only DateTimeOptions can be set.
 */
using System;

namespace SBO.DataAccess
{
    public interface IDataLayerCommandParameter
    {
        string Name { get; }
        Object Value { get; }
        DataLayerCommandParameterType ParameterType { get; }
        DateTimeParameterOptions DateTimeOptions { get; set; }
    }
}
