/*
 * Declares an empty interface in the domain interfaces namespace, with no members.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IFileService
{
}
