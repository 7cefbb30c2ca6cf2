using System.Security.Cryptography;
using System.Text;
using DalviZa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using DalviZa.Infrastructure.Persistence;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Append-only, hash-chained audit trail: each entry's Digest covers its own fields and the Digest
/// of the entry before it, so a changed or removed entry breaks the chain from there on.
/// </summary>
public class AuditService(FenvarexDbContext db)
{
    public void Append(string actorName, Guid? actorUserId, string action, string entityType, string entityId, string details)
    {
        var previous = db.AuditEvents.OrderByDescending(e => e.Id).Select(e => e.Digest).FirstOrDefault() ?? "";
        var e = new AuditEvent
        {
            ActorName = actorName ?? "", ActorUserId = actorUserId, Action = action ?? "", EntityType = entityType ?? "",
            EntityId = entityId ?? "", Details = details ?? "", PreviousDigest = previous
        };
        e.Digest = DigestOf(e);
        db.AuditEvents.Add(e);
        db.SaveChanges();
    }

    /// <summary>
    /// Walks the trail in Id order; BrokenAt is the Id of the first entry whose digest or link to
    /// the one before it does not hold (0 when the chain holds).
    /// </summary>
    public (bool Ok, long BrokenAt) VerifyChain()
    {
        var previous = "";
        foreach (var e in db.AuditEvents.AsNoTracking().OrderBy(e => e.Id).AsEnumerable())
        {
            if (e.PreviousDigest != previous || e.Digest != DigestOf(e)) return (false, e.Id);
            previous = e.Digest;
        }
        return (true, 0);
    }

    private static string DigestOf(AuditEvent e)
    {
        var text = string.Join("\u001f", e.AtUtc.Ticks, e.ActorUserId?.ToString() ?? "",
            e.ActorName, e.Action, e.EntityType, e.EntityId, e.Details, e.PreviousDigest);
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
