/*
 * Reads an about document as text from one directory, first mapping the document kind to a file
 * name.
 */
namespace GarroRo.Core.Services;

public sealed class FileAboutDocuments : IAboutDocuments
{
    private string directory;

    public FileAboutDocuments(string directory)
    {
        this.directory = directory;
    }

    /// <summary>
    /// Only License has its own file; every other AboutDocument value falls to NOTICE.md.
    /// </summary>
    public static string FileName(AboutDocument document) => document switch
    {
        AboutDocument.License => "LICENSE-GPL-3.0.txt",
        _ => "NOTICE.md"
    };

    public async Task<string?> ReadAsync(AboutDocument document, CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, FileName(document));
        // A missing file gives null rather than an exception; other I/O errors still propagate to
        // the caller.
        return File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken) : null;
    }
}
