/*
 * Wraps an array of reports together with a total count.
 */
using System.Text;

namespace TelvoLia.SDK.DTO.Dashboards;

public record ReportsTO
{
    public ReportsTO(ReportTO[] Items, int Total)
    {
        this.Items = Items;
        this.Total = Total;
    }

    /// <summary>
    /// Record equality compares this array by reference, so two ReportsTO holding identical reports
    /// in different arrays are unequal.
    /// </summary>
    public ReportTO[] Items { get; init; }
    /// <summary>
    /// Total is stored apart from Items.Length, and nothing here keeps the two in agreement.
    /// </summary>
    public int Total { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("ReportsTO");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    public void Deconstruct(out ReportTO[] Items, out int Total)
    {
        Items = this.Items;
        Total = this.Total;
    }
}
