-- Notes that the saved content of a URL was accessed now.
UPDATE ChartConfiguration SET LastAccessDateTimeUtc = strftime('%Y-%m-%d %H:%M:%f', 'now') WHERE ChartConfigurationUrl = @ChartConfigurationUrl;
