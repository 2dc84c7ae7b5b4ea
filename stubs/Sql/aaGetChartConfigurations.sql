-- Lists the saved contents of a name and/or URL ('' = any) with their owners, the layout when asked, then their keywords.
SELECT C.ChartConfigurationKey, C.ChartConfigurationName, C.ChartConfigurationUrl, C.ChartConfigurationOwnerKey,
       U.UserName AS ChartConfigurationOwnerName, C.ChartType, C.ChartConfigurationType, C.CreationDateTimeUtc,
       C.LastAccessDateTimeUtc, C.LastSharedDateTimeUtc, C.EmbedShareMode, C.MobileShareMode, C.ChartConfigurationShareMode,
       C.TimeAggregate, C.TimePreset, CASE WHEN @LayoutDisplayInfo = 1 THEN C.LayoutInfo END AS LayoutInfo
FROM ChartConfiguration C
INNER JOIN UserDetail U ON U.UserKey = C.ChartConfigurationOwnerKey
WHERE (IFNULL(@ChartConfigurationName, '') = '' OR C.ChartConfigurationName = @ChartConfigurationName)
  AND (IFNULL(@ChartConfigurationUrl, '') = '' OR C.ChartConfigurationUrl = @ChartConfigurationUrl)
ORDER BY C.ChartConfigurationName;
SELECT K.ChartConfigurationKey, K.Keyword
FROM ChartConfigurationKeyword K
INNER JOIN ChartConfiguration C ON C.ChartConfigurationKey = K.ChartConfigurationKey
WHERE (IFNULL(@ChartConfigurationName, '') = '' OR C.ChartConfigurationName = @ChartConfigurationName)
  AND (IFNULL(@ChartConfigurationUrl, '') = '' OR C.ChartConfigurationUrl = @ChartConfigurationUrl)
ORDER BY K.ChartConfigurationKey, K.Keyword;
