/*
 * Saved device storage, adding lookup by a 64-bit unsigned address.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface ISavedDeviceRepository : IRepository<SavedDevice>
    {
        SavedDevice GetByAddress(ulong address);
    }
}
