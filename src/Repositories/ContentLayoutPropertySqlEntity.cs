namespace ElleLix.Historian.OData.Repositories
{
   /// <summary>
   ///  The content layout Property entity model.
   /// </summary>
   public class ContentLayoutPropertySqlEntity
   {
      /// <summary>
      /// Gets or sets the property name.
      /// </summary>
      /// <value>The property name.</value>
      public string Name { get; set; }

      /// <summary>
      /// Gets or sets the value.
      /// </summary>
      /// <value>The value.</value>
      public string Value { get; set; }
   }
}
