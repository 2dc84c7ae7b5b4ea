-- Answers 1 when a saved content of the name exists, else 0.
SELECT CASE WHEN EXISTS (SELECT 1 FROM ChartConfiguration WHERE ChartConfigurationName = @ChartConfigurationName) THEN 1 ELSE 0 END;
