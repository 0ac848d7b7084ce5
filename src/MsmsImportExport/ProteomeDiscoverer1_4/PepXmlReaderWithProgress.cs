/*
 * Reads one pepXml search results file into peptide search hits while reporting fractional
 * progress. Read opens the file and hands it to the generic pepXml reader, which is set up with
 * three Proteome Discoverer parts: an MGF-based query title reader, neutral mass recalculation
 * from sequence, and a modification table reader. The reader also gets this object as its progress
 * sink. Progress is written there, and ProgressUpdated fires only when the whole-percent value
 * rises.
 */
namespace ProteomeDiscoverer1_4
{
  #region using

  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading;
  using MsmsImportExport;

  #endregion

  public class PepXmlReaderWithProgress : IReadSearchResultsFile, IRecordProgress
  {
    private readonly FileInfo pepXmlFileInfo;
    private readonly IAskForMgfFile browseForMgfFilePrompt;
    private double progress;

    public PepXmlReaderWithProgress(FileInfo pepXmlFileInfo, IAskForMgfFile browseForMgfFilePrompt)
    {
      this.pepXmlFileInfo = pepXmlFileInfo;
      this.browseForMgfFilePrompt = browseForMgfFilePrompt;
      progress = 0;
    }

    /// <summary>
    /// <see cref="IReadSearchResultsFile.Read"/>
    /// </summary>
    public IEnumerable<PeptideSearchHit> Read(CancellationToken cancellationToken)
    {
      using (var fileStream = pepXmlFileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
      using (var fileReader = new StreamReader(fileStream))
      {
        var queryTitleReader = new ProteomeDiscovererPepXmlQueryTitleReader(browseForMgfFilePrompt, pepXmlFileInfo);
        var pepXmlReader = new PepXmlReader(fileReader, new[] { "ionscore", "xcorr" }, queryTitleReader,
          new RecalculateNeutralMassFromSequenceAndModifications(),
          new ProteomeDiscovererPepXmlModificationTableReader());
        return pepXmlReader.ReadHits(this, cancellationToken);
      }
    }

    /// <summary>
    /// <see cref="IDisposable.Dispose"/>
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// <see cref="IRecordProgress.Progress"/>
    /// </summary>
    public double Progress
    {
      get
      {
        return progress;
      }
      set
      {
        if (progress != value)
        {
          // The check must run before the field is overwritten, because it compares against the
          // previous value.
          var raiseEvent = AreProgressValuesSignificantlyDifferent(progress, value);
          progress = value;
          if (raiseEvent && ProgressUpdated != null)
            ProgressUpdated(this, EventArgs.Empty);
        }
      }
    }

    private static bool AreProgressValuesSignificantlyDifferent(double oldValue, double newValue)
    {
      // Compares whole percentages. Going from 0.123 to 0.127 rounds 12 to 13 and raises the
      // event, while 0.121 to 0.124 stays at 12 and does not; a falling value never raises it.
      return Math.Round(newValue * 100) > Math.Round(oldValue * 100);
    }

    public event EventHandler ProgressUpdated;
  }
}
