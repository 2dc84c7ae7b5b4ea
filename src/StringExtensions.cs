using System.Text.RegularExpressions;
using System;

namespace ElleLix.Historian.OData
{
   public static class StringExtensions
   {
      /// <summary>
      ///     Parses the azure storage account connection string, and returns a tuple of <see cref="Tuple{Item1, Item2}"/>
      ///     Where <b>Item1</b> : AccountName
      ///     <b>Item2 </b>: AccountKey.
      /// </summary>
      /// <param name="connectionString">
      ///     The connection string. <example>DefaultEndpointsProtocol=https;AccountName=myaccount;AccountKey=&lt;account-key&gt;</example>
      /// </param>
      /// <returns><see cref="Tuple{Item1, Item2}" /> .</returns>
      public static Tuple<string, string> ParseAzureStorageAccountConnectionString(this string connectionString)
      {
         string accountName = string.Empty;
         string accountKey = string.Empty;
         if (string.IsNullOrWhiteSpace(connectionString))
         {
            return new Tuple<string, string>(accountName, accountKey);
         }

         // check for chains , at the end of the key
         var regExWithTrailingSemicolon = new Regex(@"DefaultEndpointsProtocol=([^;]+);AccountName=([^;]+);AccountKey=([^;]+);$", RegexOptions.IgnoreCase);
         var match = regExWithTrailingSemicolon.Match(connectionString);
         if (match.Groups.Count == 4)
         {
            accountName = match.Groups[2].Value;
            accountKey = match.Groups[3].Value;
         }
         else
         {
            var regExWithoutTrailingSemicolon = new Regex(@"DefaultEndpointsProtocol=([^;]+);AccountName=([^;]+);AccountKey=([^;]+)$", RegexOptions.IgnoreCase);
            match = regExWithoutTrailingSemicolon.Match(connectionString);
            if (match.Groups.Count == 4)
            {
               accountName = match.Groups[2].Value;
               accountKey = match.Groups[3].Value;
            }
         }

         return new Tuple<string, string>(accountName, accountKey);
      }

      public static bool HasSpecialCharacters(this string searchText, string specialCharacters)
      {
         var specialCharactersToArray = specialCharacters.ToCharArray();
         if (searchText.IndexOfAny(specialCharactersToArray) == -1)
         {
            return false;
         }
         return true;
      }

      /// <summary>
      ///     Escapes what the search syntax treats as special in a query text. The '*' wildcards and the spaces
      ///     between words stay; a text quoted as a whole stays a phrase, only '\' and '"' inside it escaped.
      /// </summary>
      /// <param name="searchText">The query text.</param>
      /// <returns>The escaped query text.</returns>
      public static string EscapeSearchQuery(this string searchText)
      {
         if (searchText.Length > 1 && searchText.StartsWith("\"") && searchText.EndsWith("\""))
         {
            return "\"" + Regex.Replace(searchText.Substring(1, searchText.Length - 2), @"[\\""]", @"\$0") + "\"";
         }

         return Regex.Replace(searchText, @"[\\+\-=&|><!(){}\[\]^""~?:/]", @"\$0");
      }
   }
}
