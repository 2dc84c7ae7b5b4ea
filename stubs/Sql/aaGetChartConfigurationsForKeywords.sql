-- Lists the URLs of the saved contents that carry any of the keywords.
SELECT DISTINCT C.ChartConfigurationUrl
FROM ChartConfiguration C
INNER JOIN ChartConfigurationKeyword K ON K.ChartConfigurationKey = C.ChartConfigurationKey
WHERE K.Keyword IN (SELECT Keyword FROM @Keyword)
ORDER BY C.ChartConfigurationUrl;
