using System.Linq;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Implements custom functions check for historian access api objects
    /// </summary>
    public static class HistorianAccessErrorExtensions
    {
        /// <summary>
        /// Build user friendly error message from the given error object
        /// </summary>
        /// <param name="error">the given error object</param>
        /// <returns>a well formatted, user friendly error message</returns>
        public static string GetFormattedString(this HistorianAccessError error)
        {
            // Custom errors also print the enum name of the code after its number, as in
            // "ErrorCode:3 | ErrorCodeStr:" followed by that name. The error must not be null,
            // because its properties are read directly.
            if (error.ErrorType == HistorianAccessError.ErrorTypeValue.Custom)
            {
                return string.Format("ErrorType: {0} | ErrorCode:{1} | ErrorCodeStr:{2} | ServerName: {3} | ErrorMessage:{4}",
                   error.ErrorType, (int)error.ErrorCode, error.ErrorCode, error.ServerName, error.ErrorDescription);
            }

            // Other error types print only the numeric code, so the format has one field fewer.
            return string.Format("ErrorType: {0} | ErrorCode:{1} | ServerName: {2} | ErrorMessage:{3}",
                error.ErrorType, (int)error.ErrorCode, error.ServerName, error.ErrorDescription);
        }

        /// <summary>
        /// Check if the given error is a custom error of the given error value
        /// </summary>
        /// <param name="error">the given error instance</param>
        /// <param name="value">The well-defined error value</param>
        public static bool IsCustomError(this HistorianAccessError error, HistorianAccessError.ErrorValue value)
        {
            // Non-Custom errors always give false, even when ErrorCode equals value.
            if (error.ErrorType != HistorianAccessError.ErrorTypeValue.Custom)
            {
                return false;
            }

            return error.ErrorCode == value;
        }
    }
}
