/*
 * Abstract base for database-backed entities, holding client, identifier, soft-delete and
 * timestamp fields. Hydrate fills them from a DataRow and skips any column that is null or absent,
 * so that property keeps its current value. Subclasses can override it and call the base to add
 * their own columns.
 */
using CysaRio.Helpers.Data;
using System;
using System.Data;

namespace CysaRio.Helpers.PortalLogic.Entities;

public abstract class AbstractDbObject : IDbObject
{
    public int ClientId { get; set; }
    public string Uuid { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset DateAdded { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public DateTimeOffset DateDeleted { get; set; }

    /// <summary>
    /// Field&lt;DateTimeOffset&gt; unboxes the stored value, so a column holding DateTime rather
    /// than DateTimeOffset throws InvalidCastException.
    /// </summary>
    public virtual void Hydrate(DataRow row)
    {
        if (!row.IsNullOrMissing("IsDeleted"))
        {
            IsDeleted = row.Field<bool>("IsDeleted");
        }
        if (!row.IsNullOrMissing("DateDeleted"))
        {
            DateDeleted = row.Field<DateTimeOffset>("DateDeleted");
        }
        if (!row.IsNullOrMissing("DateAdded"))
        {
            DateAdded = row.Field<DateTimeOffset>("DateAdded");
        }
        if (!row.IsNullOrMissing("LastModified"))
        {
            LastModified = row.Field<DateTimeOffset>("LastModified");
        }
        if (!row.IsNullOrMissing("ClientId"))
        {
            ClientId = row.Field<int>("ClientId");
        }
        if (!row.IsNullOrMissing("Uuid"))
        {
            Uuid = row.Field<string>("Uuid");
        }
    }
}
