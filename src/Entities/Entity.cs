namespace taltaTro.Hurricane.Entities
{
    using System;

    /// <summary>
    /// Base class of every entity; each instance gets its own identifier.
    /// </summary>
    public abstract class Entity
    {
        /// <summary>
        /// Gets the identifier of this instance, new for each instance and fixed for its life.
        /// </summary>
        /// <value>The entity identifier.</value>
        public Guid EntityIdentifier { get; } = Guid.NewGuid();
    }
}
