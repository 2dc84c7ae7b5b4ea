/*
 * Checks three extension helpers with xUnit: splitting an Azure storage connection string into an
 * account name and key, testing a string for any character from a given set, and formatting and
 * classifying a HistorianAccessError.
 */
using System;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    public class ExtensionsTests
    {
        /// <summary>
        /// The trailing semicolon is optional. A blank string, or one without AccountKey, yields a
        /// pair of empty strings rather than an error.
        /// </summary>
        [Theory]
        [InlineData("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k3y==;", "acct", "k3y==")]
        [InlineData("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k3y==", "acct", "k3y==")]
        [InlineData("   ", "", "")]
        [InlineData("AccountName=acct", "", "")]
        public void ParsesAccountNameAndKey(string connectionString, string name, string key)
        {
            Assert.Equal(Tuple.Create(name, key), connectionString.ParseAzureStorageAccountConnectionString());
        }

        [Fact]
        public void FindsSpecialCharacters()
        {
            Assert.True("a.b".HasSpecialCharacters(".-"));
            Assert.False("ab".HasSpecialCharacters(".-"));
        }

        [Fact]
        public void FormatsHistorianAccessErrors()
        {
            var custom = new HistorianAccessError { ErrorType = HistorianAccessError.ErrorTypeValue.Custom, ErrorCode = HistorianAccessError.ErrorValue.NoTagFound, ServerName = "h1", ErrorDescription = "none" };
            var server = new HistorianAccessError { ErrorType = HistorianAccessError.ErrorTypeValue.Server, ErrorCode = HistorianAccessError.ErrorValue.NoTagFound, ServerName = "h1", ErrorDescription = "none" };
            // Only the Custom error type adds ErrorCodeStr with the enum name. Both strings print
            // NoTagFound as its number 5, and IsCustomError is false for the Server error even
            // though it has the same code.
            Assert.Equal("ErrorType: Custom | ErrorCode:5 | ErrorCodeStr:NoTagFound | ServerName: h1 | ErrorMessage:none", custom.GetFormattedString());
            Assert.Equal("ErrorType: Server | ErrorCode:5 | ServerName: h1 | ErrorMessage:none", server.GetFormattedString());
            Assert.True(custom.IsCustomError(HistorianAccessError.ErrorValue.NoTagFound));
            Assert.False(server.IsCustomError(HistorianAccessError.ErrorValue.NoTagFound));
        }
    }
}
