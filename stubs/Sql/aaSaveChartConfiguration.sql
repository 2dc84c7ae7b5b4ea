-- Saves a content by its URL: a new one owned by the caller, else the existing one updated; its keywords replaced.
INSERT OR IGNORE INTO UserDetail (UserName) VALUES (SUSER_SNAME());
INSERT INTO ChartConfiguration (ChartConfigurationName, ChartConfigurationUrl, ChartConfigurationOwnerKey, ChartConfigurationType, ChartType,
    ChartConfigurationShareMode, EmbedShareMode, MobileShareMode, TimeAggregate, TimePreset, LayoutInfo,
    CreationDateTimeUtc, LastAccessDateTimeUtc, LastSharedDateTimeUtc)
VALUES (@ChartConfigurationName, @ChartConfigurationUrl, (SELECT UserKey FROM UserDetail WHERE UserName = SUSER_SNAME()), @ChartConfigurationType, @ChartType,
    @ChartConfigurationShareMode, @EmbedShareMode, @MobileShareMode, @TimeAggregate, @TimePreset, @LayoutInfo,
    strftime('%Y-%m-%d %H:%M:%f', 'now'), IFNULL(@LastAccessDateTimeUtc, strftime('%Y-%m-%d %H:%M:%f', 'now')), @LastSharedDateTimeUtc)
ON CONFLICT (ChartConfigurationUrl) DO UPDATE SET
    ChartConfigurationName = excluded.ChartConfigurationName,
    ChartConfigurationType = excluded.ChartConfigurationType,
    ChartType = excluded.ChartType,
    ChartConfigurationShareMode = excluded.ChartConfigurationShareMode,
    EmbedShareMode = excluded.EmbedShareMode,
    MobileShareMode = excluded.MobileShareMode,
    TimeAggregate = excluded.TimeAggregate,
    TimePreset = excluded.TimePreset,
    LayoutInfo = excluded.LayoutInfo,
    LastAccessDateTimeUtc = excluded.LastAccessDateTimeUtc,
    LastSharedDateTimeUtc = excluded.LastSharedDateTimeUtc;
DELETE FROM ChartConfigurationKeyword
WHERE ChartConfigurationKey = (SELECT ChartConfigurationKey FROM ChartConfiguration WHERE ChartConfigurationUrl = @ChartConfigurationUrl);
INSERT OR IGNORE INTO ChartConfigurationKeyword (ChartConfigurationKey, Keyword)
SELECT (SELECT ChartConfigurationKey FROM ChartConfiguration WHERE ChartConfigurationUrl = @ChartConfigurationUrl), Keyword
FROM @ChartConfigurationKeyword
WHERE IFNULL(Keyword, '') <> '';
