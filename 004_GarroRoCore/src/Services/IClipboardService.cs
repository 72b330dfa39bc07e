using System.Threading.Tasks;

namespace GarroRo.Core.Services;

/// <summary>
/// Writes text to the system clipboard.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// The whole clipboard is replaced with the given text.
    /// </summary>
    Task SetTextAsync(string text);
}
