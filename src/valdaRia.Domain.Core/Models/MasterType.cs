namespace valdaRia.Domain.Core.Models;

/// <summary>
/// A master data row; row 10010's <see cref="Value"/> holds the JSON of the R2 settings.
/// </summary>
public class MasterType
{
    public int Id { get; set; }

    public string Value { get; set; } = "";
}
