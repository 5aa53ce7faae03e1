/*
 * Generic base for single-table repositories: each member forwards to Database.Instance, and
 * subclasses override the virtual members to handle child rows or add extra steps.
 */
using System.Collections.Generic;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public abstract class Repository<T> : IRepository<T> where T : new()
    {
        protected Database db => Database.Instance;
        /// <summary>
        /// The table name for T is looked up on every access, not cached.
        /// </summary>
        protected string table => db.TableName<T>();

        public virtual IEnumerable<T> GetAll()
        {
            return db.QueryAll<T>();
        }

        public virtual T GetById(long id)
        {
            return db.QueryById<T>(id);
        }

        public virtual void Add(T item)
        {
            db.Insert(item);
        }

        public virtual void Update(T item)
        {
            db.Update(item);
        }

        public virtual void Remove(long id)
        {
            db.DeleteById<T>(id);
        }
    }
}
