-- Saves a comment: a new one (no @CommentsKey) owned by the caller, else the one keyed; gives back its key.
INSERT OR IGNORE INTO UserDetail (UserName) VALUES (SUSER_SNAME());
INSERT INTO Comments (CommentsTypeKey, FQN, DateTime, DateTimeUtc, Content, CommentsShareMode, CommentsOwnerKey, CreationDateTimeUtc, ModifiedDateTimeUtc, LastSharedDateTime, LastSharedDateTimeUtc)
SELECT (SELECT CommentsTypeKey FROM CommentsType WHERE Name = @CommentsType), @FQN, @DateTime, @DateTimeUtc, @Content, @CommentsShareMode,
       (SELECT UserKey FROM UserDetail WHERE UserName = SUSER_SNAME()),
       strftime('%Y-%m-%d %H:%M:%f', 'now'), strftime('%Y-%m-%d %H:%M:%f', 'now'), @LastSharedDateTime, @LastSharedDateTimeUtc
WHERE @CommentsKey IS NULL;
UPDATE Comments
SET CommentsTypeKey = (SELECT CommentsTypeKey FROM CommentsType WHERE Name = @CommentsType),
    FQN = @FQN,
    DateTime = @DateTime,
    DateTimeUtc = @DateTimeUtc,
    Content = @Content,
    CommentsShareMode = @CommentsShareMode,
    ModifiedDateTimeUtc = strftime('%Y-%m-%d %H:%M:%f', 'now'),
    LastSharedDateTime = IFNULL(@LastSharedDateTime, LastSharedDateTime),
    LastSharedDateTimeUtc = IFNULL(@LastSharedDateTimeUtc, LastSharedDateTimeUtc)
WHERE CommentsKey = @CommentsKey;
SELECT IFNULL(@CommentsKey, last_insert_rowid()) AS CommentsKey;
