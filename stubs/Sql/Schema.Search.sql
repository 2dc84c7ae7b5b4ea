-- The search indexing queue: messages for the search service, kept in the order they were queued.
CREATE TABLE IF NOT EXISTS SearchMessage (
    MessageKey INTEGER PRIMARY KEY,
    JobId NVARCHAR(256) NOT NULL,
    IndexingMessage NVARCHAR(4000) NOT NULL,
    DocumentType NVARCHAR(64) NOT NULL,
    QueuedDateTimeUtc DATETIME2 NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now'))
);
