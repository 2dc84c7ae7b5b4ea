-- The Runtime database's system parameters, with the rows it ships (interpolation defaults: 0 stair-step for integers, 1 linear for reals; no partner).
CREATE TABLE IF NOT EXISTS SystemParameter (
    Name NVARCHAR(50) NOT NULL PRIMARY KEY COLLATE NOCASE,
    Value NVARCHAR(1000),
    Description NVARCHAR(512)
);
INSERT OR IGNORE INTO SystemParameter (Name, Value, Description) VALUES
    ('HistorianPartner', '', 'Host name of the partner historian; empty for none.'),
    ('InterpolationTypeInteger', '0', 'Interpolation of integer tags that use the system default: 0 stair-step, 1 linear.'),
    ('InterpolationTypeReal', '1', 'Interpolation of real tags that use the system default: 0 stair-step, 1 linear.');
