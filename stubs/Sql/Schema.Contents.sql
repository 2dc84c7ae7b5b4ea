-- The Runtime database's saved contents (chart configurations), their keywords and the audit log of their sharing.
CREATE TABLE IF NOT EXISTS ChartConfiguration (
    ChartConfigurationKey INTEGER PRIMARY KEY,
    ChartConfigurationName NVARCHAR(256) NOT NULL COLLATE NOCASE,
    ChartConfigurationUrl NVARCHAR(256) NOT NULL UNIQUE,
    ChartConfigurationOwnerKey INT NOT NULL REFERENCES UserDetail (UserKey),
    ChartConfigurationType TINYINT NOT NULL,
    ChartType NVARCHAR(64),
    ChartConfigurationShareMode INT NOT NULL,
    EmbedShareMode TINYINT NOT NULL,
    MobileShareMode TINYINT NOT NULL,
    TimeAggregate TINYINT,
    TimePreset NVARCHAR(64),
    LayoutInfo NTEXT,
    CreationDateTimeUtc DATETIME2 NOT NULL,
    LastAccessDateTimeUtc DATETIME2 NOT NULL,
    LastSharedDateTimeUtc DATETIME2
);
CREATE TABLE IF NOT EXISTS ChartConfigurationKeyword (
    ChartConfigurationKey INT NOT NULL REFERENCES ChartConfiguration (ChartConfigurationKey),
    Keyword NVARCHAR(256) NOT NULL COLLATE NOCASE,
    PRIMARY KEY (ChartConfigurationKey, Keyword)
);
CREATE TABLE IF NOT EXISTS ChartConfigurationAuditLog (
    AuditLogKey INTEGER PRIMARY KEY,
    ChartConfigurationUrl NVARCHAR(256) NOT NULL,
    AuditLogDescription NVARCHAR(512) NOT NULL,
    UserKey INT NOT NULL REFERENCES UserDetail (UserKey),
    AuditDateTimeUtc DATETIME2 NOT NULL
);
