/*
 * Holds only the company code, the key the factory finds storage settings by.
 */
namespace valdaRia.Domain.Core.Models;

public class Company
{
    public string CompanyCode { get; set; } = "";
}
