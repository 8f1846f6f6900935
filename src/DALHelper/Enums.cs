/*
 * Tells whether a SQL string is run as query text or as a stored procedure name.
 */
namespace DALHelper.Enums
{
    public enum SQLTextType
    {
        Query,
        /// <summary>
        /// This is the default, and any unlisted value also runs as a stored procedure.
        /// </summary>
        Stored_Proc
    }
}
