/*
 * User storage plus HasAny, lookup by login and GetAllWithDeleted, alongside the generic
 * operations.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IUserRepository : IRepository<User>
    {
        bool HasAny();

        User GetByLogin(string login);

        IEnumerable<User> GetAllWithDeleted();
    }
}
