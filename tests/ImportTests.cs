/*
 * Exercises the pepXML import against sample.pep.xml in the working directory. The test class is
 * its own IAskForMgfFile, treating a name as a path and returning null when no such file exists.
 * One test checks every field of the single hit, read under a German culture. The other reads two
 * pepXML files through MultiFileReader, first with a cancelled token and then normally.
 */
namespace Tests
{
  #region using

  using System;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using MsmsImportExport;
  using ProteomeDiscoverer1_4;
  using Xunit;

  #endregion

  public class ImportTests : IAskForMgfFile
  {
    public FileInfo FindMgfFile(string mgfFileName)
    {
      return File.Exists(mgfFileName) ? new FileInfo(mgfFileName) : null;
    }

    [Fact]
    public void ReadsHitsWithMatchingTitles()
    {
      // de-DE uses a decimal comma, so a number parsed with the current culture instead of the
      // invariant one would fail or change the expected values.
      Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
      var reader = new PepXmlReaderWithProgress(new FileInfo("sample.pep.xml"), this);
      var hit = reader.Read(CancellationToken.None).Single();
      Assert.Equal(new[] { "sample.1234.1234.2" }, hit["Titles"]);
      Assert.Equal("PEPSCK", hit["Sequence"]);
      Assert.Equal(3.2, hit["Score"]);
      Assert.Equal(796.2823, (double) hit["NeutralMass"], 4);
      Assert.Equal(new[] { "4: Phospho (+79.9660)", "5: (+57.0215)" }, hit["Modifications"]);
      Assert.Equal(new[] { "P1", "P2" }, hit["Proteins"]);
    }

    [Fact]
    public void ImportsFilesSkippingOneWithoutMgf()
    {
      // Overwrites any earlier copy, so reruns start from the same file.
      File.Copy("sample.pep.xml", "unsearched.pep.xml", true);
      var import = new MultiFileReader(file => new PepXmlReaderWithProgress(file, this),
        new[] { "unsearched.pep.xml", "sample.pep.xml" });
      // A token created already cancelled must raise OperationCanceledException and leave Hits
      // null rather than partly filled.
      Assert.Throws<OperationCanceledException>(() => import.Read(new CancellationToken(true), value => { }));
      Assert.Null(import.Hits);
      var progress = 0.0;
      import.Read(CancellationToken.None, value => progress = value);
      // Across both files only one hit is expected, and progress must end at exactly 1.
      Assert.Single(import.Hits);
      Assert.Equal(1, progress);
    }
  }
}
