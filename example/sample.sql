-- Sample data for the example's Runtime database (runtime.db): tags, groups, extended properties and raw samples.
INSERT INTO Tag (TagName, TagId, Description, DataType, InterpolationType, EngUnit, SourceServer) VALUES
    ('Plant.Flow', 'a1000000-0000-4000-a000-000000000001', 'Feed flow', 'Real8Type', 'useSystemDefault', 'm3/h', 'Hist1'),
    ('Plant.Temp', 'a1000000-0000-4000-a000-000000000002', 'Reactor temperature', 'Real4Type', 'Linear', 'degC', 'Hist1'),
    ('Plant.Starts', 'a1000000-0000-4000-a000-000000000003', 'Feed pump starts', 'Int4Type', 'useSystemDefault', 'count', 'Hist1'),
    ('Plant.Pump', 'a1000000-0000-4000-a000-000000000004', 'Feed pump running', 'DiscreteType', 'useSystemDefault', NULL, 'Hist1'),
    ('Plant.Mode', 'a1000000-0000-4000-a000-000000000005', 'Operating mode', 'StringType', 'useSystemDefault', NULL, 'Hist1');
INSERT INTO TagVersion (TagName, TagId) VALUES ('Plant.Flow', 'a0000000-0000-4000-a000-000000000001');
INSERT INTO TagExtendedProperty (TagName, PropertyName, PropertyValue) VALUES ('Plant.Flow', 'Area', 'North'), ('Plant.Flow', 'Capacity', '42.5');
INSERT INTO PublicGroup (GroupKey, GroupName, ParentKey) VALUES (1, 'Plant', NULL), (2, 'Feed', 1);
INSERT INTO PublicGroupTag (GroupKey, NameKey) SELECT 2, NameKey FROM Tag WHERE TagName IN ('Plant.Flow', 'Plant.Pump', 'Plant.Starts');
INSERT INTO PrivateGroup (GroupKey, GroupName, ParentKey, UserName) VALUES (1, 'Watch list', NULL, 'alice');
INSERT INTO PrivateGroupTag (GroupKey, NameKey) SELECT 1, NameKey FROM Tag WHERE TagName = 'Plant.Temp';
UPDATE SystemParameter SET Value = 'histhost' WHERE Name = 'HistorianPartner';
INSERT INTO History (TagName, DateTime, Value, StringValue, Quality) VALUES
    ('Plant.Flow', '2026-01-01 00:00:00', 10, NULL, 192), ('Plant.Flow', '2026-01-01 00:10:00', 20, NULL, 192),
    ('Plant.Flow', '2026-01-01 00:20:00', 20, NULL, 192), ('Plant.Flow', '2026-01-01 00:30:00', 40, NULL, 64),
    ('Plant.Flow', '2026-01-01 00:40:00', NULL, NULL, 0), ('Plant.Flow', '2026-01-01 00:50:00', 30, NULL, 192),
    ('Plant.Temp', '2026-01-01 00:00:00', 80.5, NULL, 192), ('Plant.Temp', '2026-01-01 00:30:00', 85, NULL, 192),
    ('Plant.Pump', '2026-01-01 00:00:00', 1, NULL, 192), ('Plant.Pump', '2026-01-01 00:15:00', 0, NULL, 192),
    ('Plant.Pump', '2026-01-01 00:25:00', 1, NULL, 192),
    ('Plant.Mode', '2026-01-01 00:00:00', NULL, 'Auto', 192), ('Plant.Mode', '2026-01-01 00:20:00', NULL, 'Manual', 192),
    ('Plant.Mode', '2026-01-01 00:40:00', NULL, 'Auto', 192);
