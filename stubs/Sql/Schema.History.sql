-- The historian's stored raw samples: one row a sample (DateTime UTC; Value for numeric tags, StringValue for string tags; Quality the OPC quality, 192 = good).
CREATE TABLE IF NOT EXISTS History (
    TagName NVARCHAR(256) NOT NULL COLLATE NOCASE,
    DateTime DATETIME NOT NULL,
    Value FLOAT,
    StringValue NVARCHAR(512),
    Quality INT NOT NULL DEFAULT 192
);
CREATE INDEX IF NOT EXISTS IX_History_TagName_DateTime ON History (TagName, DateTime);
