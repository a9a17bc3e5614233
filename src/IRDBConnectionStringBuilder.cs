/*
 * Declares a connection string builder that adds nothing to DbConnectionStringBuilder.
 */
using System.Data.Common;

namespace irdbProvider
{
    public class IRDBConnectionStringBuilder : DbConnectionStringBuilder
    {
    }
}
