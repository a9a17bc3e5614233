/*
 * Message codes with explicit values running without gaps from 0 to 36, including the OK and ERR
 * members. Because each value is fixed, a new member must take an unused number, such as 37, to
 * leave every existing code unchanged.
 */
namespace irdbProvider.io
{
    public enum InMemoryProtocol
    {
        AUTH = 0,
        LOAD = 1,
        EXECUTE = 2,
        QUIT = 3,
        OK = 4,
        ERR = 5,
        LIST_TABLES = 6,
        LIST_DBS = 7,
        PENDING_LOAD = 8,
        LIST_FIELDS = 9,
        RELOAD = 10,
        ISLOADING = 11,
        CREATE_CURSOR = 12,
        FETCH_FROM_CURSOR = 13,
        CLOSE_CURSOR = 14,
        AUTH_NO_TIMEOUT = 15,
        PREPARE_STATEMENT = 16,
        DROP_STATEMENT = 17,
        STATEMENT_EXECUTE = 18,
        STATEMENT_CREATE_CURSOR = 19,
        UNLOAD = 20,
        ISLOADINGV2 = 21,
        LIST_DBS_DETAILED = 22,
        EXECUTE_WITH_PARAMS = 23,
        TRANSFER_DB_TO_SERVER = 24,
        DELETE_DB = 25,
        CREATE_TEMPDB = 26,
        ADD_TABLE_TO_TEMPDB = 27,
        ADD_TABLE_CHUNK_TO_TEMPDB = 28,
        COLUMNIZE_TABLE_IN_TEMPDB = 29,
        SAVE_TEMPDB = 30,
        REMOVE_TEMPDB = 31,
        LIST_TEMPDBS = 32,
        LIST_TEMPDB_TABLES = 33,
        LOAD_DB_TO_TEMPDB = 34,
        DROP_TABLE_FROM_TEMPDB = 35,
        EXECUTE_SP_WITH_PARAMS = 36
    }
}
