/*
 * An empty static class in the domain constants namespace, with no members.
 */
namespace valdaRia.Core.Domain.Constants;

public static class E_InvoiceConstant
{
}
