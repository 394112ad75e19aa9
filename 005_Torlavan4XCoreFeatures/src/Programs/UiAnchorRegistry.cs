// Catalog for declared UI anchors. Features register AnchorWidgetDefinition contributions;
// GetContributions(anchorId) returns them ordered by priority. Disposing a registration removes
// only that contribution.
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.Programs;

public sealed class UiAnchorRegistry : IUiAnchorRegistry
{
    /// <summary>
    /// One lock guards the list for registering, removing by owner, querying and handle disposal.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<Registration> _registrations = new();

    public IDisposable Register(AnchorWidgetDefinition contribution)
    {
        ArgumentNullException.ThrowIfNull(contribution);
        if (string.IsNullOrEmpty(contribution.AnchorId))
            throw new ArgumentException("Anchor contribution requires an AnchorId.", nameof(contribution));
        ArgumentNullException.ThrowIfNull(contribution.WidgetFactory);
        if (string.IsNullOrEmpty(contribution.OwnerFeatureId))
            throw new ArgumentException("Anchor contribution requires an OwnerFeatureId.", nameof(contribution));

        // Each call makes a new handle, so registering the same contribution twice makes it appear
        // twice until both handles are disposed.
        var registration = new Registration(this, contribution);
        lock (_lock)
        {
            _registrations.Add(registration);
        }

        return registration;
    }

    /// <summary>
    /// Every contribution of the owner is removed, whatever its anchor. Their handles can still be
    /// disposed afterwards; Remove simply finds nothing. Because Register rejects empty owners, a
    /// null or empty argument matches nothing.
    /// </summary>
    public void RemoveOwner(string ownerFeatureId)
    {
        lock (_lock)
        {
            _registrations.RemoveAll(r =>
                string.Equals(r.Contribution.OwnerFeatureId, ownerFeatureId, StringComparison.Ordinal));
        }
    }

    public IReadOnlyList<AnchorWidgetDefinition> GetContributions(string anchorId)
    {
        lock (_lock)
        {
            // OrderBy is stable, so contributions with equal Priority keep their registration
            // order. ToList builds the copy inside the lock, so a list already returned does not
            // change with later registrations.
            return _registrations
                .Select(r => r.Contribution)
                .Where(c => string.Equals(c.AnchorId, anchorId, StringComparison.Ordinal))
                .OrderBy(c => c.Priority)
                .ToList();
        }
    }

    private sealed class Registration : IDisposable
    {
        private readonly UiAnchorRegistry _registry;
        public AnchorWidgetDefinition Contribution { get; }

        public Registration(UiAnchorRegistry registry, AnchorWidgetDefinition contribution)
        {
            _registry = registry;
            Contribution = contribution;
        }

        /// <summary>
        /// Registration does not override Equals, so matching is by reference, and a second Dispose
        /// finds nothing to remove and has no effect.
        /// </summary>
        public void Dispose()
        {
            lock (_registry._lock)
            {
                // Removes this handle itself, so another handle's equal contribution stays.
                _registry._registrations.Remove(this);
            }
        }
    }
}
