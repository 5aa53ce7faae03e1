/*
 * Extends the non-generic repository with reading all options and saving either one option or
 * many.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IOptionRepository : IRepository
    {
        IEnumerable<Option> GetAll();

        void SaveAll(IEnumerable<Option> options);

        void Save(Option option);
    }
}
