namespace valdaRia.Core.Domain.Models.Enums;

/// <summary>
/// The folders under a company's R2 folder; the lower-case names form the keys.
/// </summary>
public enum StorageR2PreFix
{
    inbox,
    outbox
}
