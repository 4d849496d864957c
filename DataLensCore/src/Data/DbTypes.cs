namespace DataLens.Core.Data;

/// <summary>
/// Query duration window options for reporting metrics.
/// </summary>
public enum Period { Day, Week, Month, Year, All }

/// <summary>
/// Grouping granularity to bucket query results by.
/// </summary>
public enum Bucket { Hour, Day, Month }
