/*
 * Holds one static error kind for occurrence parsing, either no error, an exception or out of
 * memory, that any code can read or set.
 */
namespace torneTec.EIF.Tools.Occurrence
{
    public static class OccurrenceParser
    {
        public enum ErrorTypes
        {
            NO_ERROR,
            EXCEPTION,
            OUT_OF_MEMORY,
        }

        public static ErrorTypes OccErrorType;
    }
}
