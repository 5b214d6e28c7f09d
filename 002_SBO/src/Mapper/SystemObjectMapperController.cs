/*
 * Maps an entity type, through its B1SystemObjectType attribute, to a service layer endpoint name
 * and a primary key field, returned as a pair of strings. Only the business partner kind has a
 * mapping.
 */
using System;
using System.Linq;

namespace SBO.Mapper
{
    /// <summary>
    /// This is a controller class for mapping information about SAP B1 system objects. 
    /// The reason we have this is that you are not allowed to set attributes on partial classes, thus you cannot add SAP B1 system object data access information to a existing B1 system object.
    /// </summary>
    public class SystemObjectMapperController
    {
        /// <summary>
        /// inputObject is never read; the result depends only on the attributes of T.
        /// </summary>
        public SystemObjectInformation GetMappedInformation<T>(T inputObject) where T : IB1SystemObject, new()
        {

            
            var systemObjectType = typeof(T).GetCustomAttributes(typeof(B1SystemObjectTypeAttribute), true).SingleOrDefault() as B1SystemObjectTypeAttribute;
            if (systemObjectType == null)
            {
                throw new ApplicationException("Class of object passed did not have the required B1SystemObjectType Attribute with type " + typeof(T));
            }

            if (systemObjectType.SystemObjectType == B1SystemObjectType.BusinessPartner)
                return new SystemObjectInformation("BusinessPartners", "CardCode");

            // Any system object type other than BusinessPartner ends here with
            // ArgumentOutOfRangeException.
            throw new ArgumentOutOfRangeException("systemObjectType");
        }
    }

    public class SystemObjectInformation
    {
        public string ServiceLayerEndpoint { get; set; }
        public string PrimaryKeyField { get;  set; }

        public SystemObjectInformation(string serviceLayerEndpoint, string primaryKeyField)
        {
            ServiceLayerEndpoint = serviceLayerEndpoint;
            PrimaryKeyField = primaryKeyField;
        }
    }
}
