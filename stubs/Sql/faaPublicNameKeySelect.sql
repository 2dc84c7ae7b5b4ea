-- params: @GroupKey
SELECT NameKey AS item FROM PublicGroupTag WHERE GroupKey = @GroupKey
