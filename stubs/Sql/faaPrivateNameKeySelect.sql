-- params: @GroupKey
SELECT m.NameKey AS item FROM PrivateGroupTag m JOIN PrivateGroup g ON g.GroupKey = m.GroupKey WHERE m.GroupKey = @GroupKey AND g.UserName = SUSER_SNAME()
