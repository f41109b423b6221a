using System.Text.Json;

namespace Almetia.UserManagement.Common.Model
{
    /// <summary>
    /// Interface that defines a user specific settings blob
    /// </summary>
    public interface IUserSetting
    {
        /// <summary>
        /// JsonDocument is IDisposable, and its elements cannot be used after it is disposed.
        /// </summary>
        JsonDocument PropertyBlob { get; set; }
    }
}
