namespace DataLens.Core.Data;

/// <summary>
/// Weekday uses TimeUtil.Weekday numbering, so Sunday is 6.
/// </summary>
public record HeatCell(int Weekday, int Hour, double Bytes);   // weekday 0=周一
