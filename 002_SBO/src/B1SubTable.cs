/*
 * Property marker for a sub-table, always of the SubTable identifier kind, recording the
 * header-side and lines-side property uids to match.
 */
namespace SBO
{
    public class B1SubTable : B1PropertyIdentifier
    {
        /// <summary>
        /// With one mapping uid, that same uid is stored for both the header side and the lines
        /// side.
        /// </summary>
        public B1SubTable( string uid, string mappingUid ) : base( B1PropertyIdentifierType.SubTable, uid )
        {
            HeaderPropertyUidToMatch = mappingUid;
            LinesPropertyUidToMatch = mappingUid;
        }

        public B1SubTable( string uid, string headerPropertyUidToMatch, string linesPropertyUidToMatch ) : base( B1PropertyIdentifierType.SubTable, uid )
        {
            HeaderPropertyUidToMatch = headerPropertyUidToMatch;
            LinesPropertyUidToMatch = linesPropertyUidToMatch;
        }

        public string HeaderPropertyUidToMatch { get; private set;}

        public string LinesPropertyUidToMatch { get; private set;}
    }
}
