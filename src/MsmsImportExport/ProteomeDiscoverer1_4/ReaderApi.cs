/*
 * Exposes the Proteome Discoverer 1.4 pepXml import as an exported method. It lets the user pick
 * one or more files and reads them all while a progress form runs.
 */
namespace ProteomeDiscoverer1_4
{
  #region using

  using System.Collections.Generic;
  using System.ComponentModel.Composition;
  using System.Windows.Forms;
  using MsmsImportExport;

  #endregion

  /// <summary>
  /// Exports the Proteome Discoverer 1.4 pepXml protein id import method.
  /// </summary>
  public static class ReaderApi
  {
    /// <summary>
    /// The host finds and labels this method through the contract name and the metadata entries.
    /// </summary>
    [Export("Nonlinear.Rothbury.Lcms.ProteinIdImportMethod")]
    [ExportMetadata("Title", @"Proteome Discoverer 1.4 (pepXml files)")]
    [ExportMetadata("MsmsExportMethod", "MgfFileBuiltIn")]
    [ExportMetadata("Identifier", "F3C1D956-5CC6-4BB5-BA71-389E5ECA07F5")]
    public static IEnumerable<IDictionary<string, object>> ImportPepXml()
    {
      var dialog = new OpenFileDialog { Filter = @"PepXml files (*.pep.xml)|*.pep.xml|(*.xml)|*.xml|All files (*.*)|*.*", Title = @"Import search results", Multiselect = true, SupportMultiDottedExtensions = true};
      // A cancelled dialog returns null rather than an empty sequence.
      return dialog.ShowDialog() == DialogResult.OK ? Import(dialog.FileNames) : null;
    }

    private static IEnumerable<IDictionary<string, object>> Import(IEnumerable<string> fileNames)
    {
      var progressForm = new ReaderProgress();
      // The invoker wraps the progress form and is passed to every file's MGF prompt.
      var invoker = new InvokeOnControlThread(progressForm);
      // The factory builds a separate pepXml reader and MGF prompt for each selected file.
      var reader = new MultiFileReader(file =>
        new PepXmlReaderWithProgress(file, new UseFindMgfFileDialog(invoker)), fileNames);
      progressForm.Run(reader);
      // Hits are taken from the reader only after the progress form's Run call returns.
      return reader.Hits;
    }

  }
}
