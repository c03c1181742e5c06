// Part of the stand-in for netDxf (not served): the entities of a drawing, in the order they were added.
using System.Collections.Generic;
using System.Linq;
using netDxf.Entities;

namespace netDxf.Collections
{
    internal class EntityCollection
    {
        private readonly List<EntityObject> _entities = new List<EntityObject>();

        public void Add(EntityObject entity)
        {
            _entities.Add(entity);
        }

        public IEnumerable<EntityObject> All => _entities;

        public IEnumerable<T> OfType<T>() where T : EntityObject
        {
            return _entities.OfType<T>();
        }
    }
}
