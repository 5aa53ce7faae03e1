using ObnoTec.Models;

namespace ObnoTec.Repositories
{
  /// <summary>
  /// Provides a database repository of the ObnoTec device.
  /// </summary>
  public class SavedDeviceRepository : Repository<SavedDevice>, ISavedDeviceRepository
  {
    /// <summary>
    /// Gets the saved device with the specified Bluetooth address.
    /// </summary>
    /// <param name="address">The Bluetooth address of the device.</param>
    /// <returns>The saved device if found; otherwise, <c>null</c>.</returns>
    public SavedDevice GetByAddress(ulong address)
    {
      return db.QueryRow<SavedDevice>($"SELECT * FROM {table} WHERE address=?", address);
    }
  }

}
