/*
 * Class marker for a table, always of the Table identifier kind, with a description, table type
 * and menu-display flag.
 */
using System;

namespace SBO
{
    public class B1Table : B1ClassIdentifier
    {
        public string Description { get; }

        /// <summary>
        /// Hides the base Type, so reading Type through a B1ClassIdentifier reference gives the
        /// Table identifier kind instead.
        /// </summary>
        public B1TableType Type { get; }

        public bool DisplayInMenu { get; }

        public B1Table( string uid, string description, B1TableType type ) : base( B1ClassIdentifierType.Table, uid )
        {
            Description = description;
            Type = type;
            DisplayInMenu = true;
        }

        /// <summary>
        /// Only uid is required; displayInMenu defaults to true, as in the three-argument overload.
        /// </summary>
        public B1Table( string uid, string description = null, B1TableType type = B1TableType.NotSet, bool displayInMenu = true) : base( B1ClassIdentifierType.Table, uid )
        {
            Description = description;
            Type = type;
            DisplayInMenu = displayInMenu;
        }
    }
}
