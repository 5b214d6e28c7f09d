/*
 * Property marker for a single database field, always of the Field identifier kind, that carries
 * the field's definition details alongside its uid.
 */
namespace SBO
{
    /// <summary>
    /// Inherits the base's property-only, multiple-use attribute usage.
    /// </summary>
    public class B1Field : B1PropertyIdentifier
    {
        public B1FieldType FieldType { get; }
        public string Description { get; }
        public int Size { get; }
        public string DefaultValue { get; }
        public bool Mandatory { get; }
        public string LinkedTable { get; }

        public B1FieldValidValues ValidValues { get; }

        /// <summary>
        /// Only uid is required; when omitted, size is -1, the strings are empty, mandatory is
        /// false and both enums are NotSet.
        /// </summary>
        public B1Field( string uid, B1FieldType fieldType = B1FieldType.NotSet, string description = "", int size = -1, string defaultValue = "", bool mandatory = false, string linkedTable = "", B1FieldValidValues validValues = B1FieldValidValues.NotSet )
            : base( B1PropertyIdentifierType.Field, uid )
        {
            FieldType = fieldType;
            Description = description;
            Size = size;
            DefaultValue = defaultValue;
            Mandatory = mandatory;
            LinkedTable = linkedTable;
            ValidValues = validValues;
        }

        /// <summary>
        /// Names of fields common to tables, usable as uid arguments.
        /// </summary>
        public struct Common
        {
            public const string Code = "Code";
            public const string Name = "Name";
            public const string DocEntry = "DocEntry";
            public const string LineId = "LineId";
        }
    }
}
