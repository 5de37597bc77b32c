/*
 * Defines a MEF contract that turns a diagram name into an image Uri.
 */
using System.ComponentModel.Composition;

namespace System.Reactive.Contrib.MarbleContracts
{
    /// <summary>
    /// Implementing classes get exported under this interface without needing their own Export
    /// attribute.
    /// </summary>
    [InheritedExport]
    public interface IIconMapper
    {
        Uri GetImageUri(string marbleDiagramName);
    }
}
