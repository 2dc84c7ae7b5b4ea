-- The tags' extended properties: name and value pairs kept by tag name.
CREATE TABLE IF NOT EXISTS TagExtendedProperty (
    TagName NVARCHAR(256) NOT NULL COLLATE NOCASE,
    PropertyName NVARCHAR(256) NOT NULL COLLATE NOCASE,
    PropertyValue NVARCHAR(4000),
    PRIMARY KEY (TagName, PropertyName)
);
