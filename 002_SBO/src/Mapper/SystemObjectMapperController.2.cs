/*
 * Maps a class marked with B1SystemObjectTypeAttribute to the endpoint name and primary key field
 * of its system object. GetMappedInformation reads the attribute from the generic type T and
 * returns a SystemObjectInformation. Only BusinessPartner is mapped, giving BusinessPartners and
 * CardCode; any other type throws ArgumentOutOfRangeException.
 */
#region Usings

using System;
using System.Linq;

#endregion

namespace SBO.Mapper
{
    public class SystemObjectMapperController
    {
        public SystemObjectInformation GetMappedInformation<T>(T inputObject) 
            where T : IB1SystemObject, new()
        {
            // Inherited attributes count too, and SingleOrDefault throws if more than one is
            // found; with none, the next check throws ApplicationException.
            var objectClassAttribute = typeof (T).GetCustomAttributes(typeof (B1SystemObjectTypeAttribute), true).SingleOrDefault();
            
            if (objectClassAttribute == null)
            {
                throw new ApplicationException("Class of object passed did not have the required B1SystemObjectType Attribute with type " + typeof (T));
            }

            var systemObjectType = ((B1SystemObjectTypeAttribute) objectClassAttribute).SystemObjectType;
            if (systemObjectType == B1SystemObjectType.BusinessPartner)
            {
                return new SystemObjectInformation("BusinessPartners", "CardCode");
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }
    }

    public class SystemObjectInformation
    {
        public string ServiceLayerEndpoint { get; set; }
        public string PrimaryKeyField { get; set; }

        public SystemObjectInformation(string serviceLayerEndpoint, string primaryKeyField)
        {
            ServiceLayerEndpoint = serviceLayerEndpoint;
            PrimaryKeyField = primaryKeyField;
        }
    }
}
