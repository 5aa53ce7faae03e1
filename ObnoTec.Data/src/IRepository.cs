/*
 * Declares the repository marker and a generic contract with listing, lookup by id, add and
 * update.
 */
using System.Collections.Generic;

namespace ObnoTec
{
    /// <summary>
    /// Marks a database repository.
    /// </summary>
    public interface IRepository
    {
    }

    public interface IRepository<T> : IRepository
    {
        IEnumerable<T> GetAll();

        T GetById(long id);

        void Add(T item);

        void Update(T item);

        /// <summary>
        /// Removal takes a long id rather than the item.
        /// </summary>
        void Remove(long id);
    }
}
