-- Records an action on the saved content of a URL, by the caller, now.
INSERT OR IGNORE INTO UserDetail (UserName) VALUES (SUSER_SNAME());
INSERT INTO ChartConfigurationAuditLog (ChartConfigurationUrl, AuditLogDescription, UserKey, AuditDateTimeUtc)
VALUES (@ChartConfigurationUrl, @AuditLogDescription, (SELECT UserKey FROM UserDetail WHERE UserName = SUSER_SNAME()), strftime('%Y-%m-%d %H:%M:%f', 'now'));
