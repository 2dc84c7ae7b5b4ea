-- Deletes the saved content of a URL with its keywords.
DELETE FROM ChartConfigurationKeyword
WHERE ChartConfigurationKey IN (SELECT ChartConfigurationKey FROM ChartConfiguration WHERE ChartConfigurationUrl = @ChartConfigurationUrl);
DELETE FROM ChartConfiguration WHERE ChartConfigurationUrl = @ChartConfigurationUrl;
