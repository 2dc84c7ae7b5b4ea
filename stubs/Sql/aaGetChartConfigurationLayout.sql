-- Gives the chart type and layout of the saved content of a URL.
SELECT ChartType, LayoutInfo FROM ChartConfiguration WHERE ChartConfigurationUrl = @ChartConfigurationUrl;
