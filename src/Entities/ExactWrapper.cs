/*
 * Typed variant of EntityWrapper: the constructors cast the entity to T, so a wrong entity type
 * fails at construction, and BaseEntity returns it as T.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Overrules;
namespace Telrarex.Entities
{
    public class ExactWrapper<T>: EntityWrapper
        where T: Entity
    {
        protected internal ExactWrapper(Entity acadEnt) : base((T)acadEnt)
        {
        }
        protected internal ExactWrapper(Entity acadEnt, Autodesk.AutoCAD.Runtime.Overrule overrule) : base((T)acadEnt, overrule) {}
        public new T BaseEntity
        {
            get { return (T)_acadEnt; }
        }
    }
}
