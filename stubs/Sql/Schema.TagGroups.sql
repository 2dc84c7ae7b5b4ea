-- The tag groups: public groups, every user's private groups (owned by UserName), each under an optional parent group
-- of the same scope, and the tags (Tag.NameKey) each group holds.
CREATE TABLE IF NOT EXISTS PublicGroup (
    GroupKey INTEGER PRIMARY KEY,
    GroupName NVARCHAR(256) NOT NULL,
    GroupType NVARCHAR(32) NOT NULL DEFAULT 'Group',
    ParentKey INT
);
CREATE TABLE IF NOT EXISTS PublicGroupTag (
    GroupKey INT NOT NULL,
    NameKey INT NOT NULL,
    PRIMARY KEY (GroupKey, NameKey)
);
CREATE TABLE IF NOT EXISTS PrivateGroup (
    GroupKey INTEGER PRIMARY KEY,
    GroupName NVARCHAR(256) NOT NULL,
    GroupType NVARCHAR(32) NOT NULL DEFAULT 'Group',
    ParentKey INT,
    UserName NVARCHAR(256) NOT NULL COLLATE NOCASE
);
CREATE TABLE IF NOT EXISTS PrivateGroupTag (
    GroupKey INT NOT NULL,
    NameKey INT NOT NULL,
    PRIMARY KEY (GroupKey, NameKey)
);
