-- Gives back (as its return value) the caller's user key, adding the caller on first use.
INSERT OR IGNORE INTO UserDetail (UserName) VALUES (SUSER_SNAME());
SELECT UserKey FROM UserDetail WHERE UserName = SUSER_SNAME();
