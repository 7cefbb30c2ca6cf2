/*
 * Records for supplier and recall tracking. Each can link to an evidence item by id, gets a fresh
 * Guid, and stamps its creation or update time in UTC when it is built.
 */
namespace DalviZa.Domain.Entities;

public class CompoundSupplier
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Supplies { get; set; } = "";
    public string RegistrationNote { get; set; } = "";
    public bool Active { get; set; } = true;
    public DateOnly? LastReviewed { get; set; }
    public Guid? EvidenceItemId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class ProductRecall
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Product { get; set; } = "";
    public string Batch { get; set; } = "";
    public DateOnly ReceivedDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string Action { get; set; } = "";
    // Open | Traced | Quarantined | Returned
    public string State { get; set; } = "Open";
    public Guid? EvidenceItemId { get; set; }
    /// <summary>
    /// Set only at construction here; changing State does not touch it.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
