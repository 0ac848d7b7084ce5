/*
 * Finds the MGF spectrum titles that could belong to one pepXml spectrum query. The query's start
 * scan, assumed charge, precursor mass and retention time are read into a small details object.
 * Each entry of the MGF file paired with the pepXml file is tested against those values, and the
 * titles of matching entries are returned. The MGF file is looked up by name through a collection
 * built from the supplied prompt.
 */
namespace ProteomeDiscoverer1_4
{
  #region using

  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Xml.Linq;
  using MsmsImportExport;

  #endregion

  /// <summary>
  /// Reads possible MGF headers from a Proteome Discoverer 1.4 pepXml spectrumQuery element.
  /// </summary>
  public class ProteomeDiscovererPepXmlQueryTitleReader : IPepXmlQueryTitleReader
  {
    private readonly string mgfFileName;
    private readonly MascotGenericFormatFiles mgfFiles;
    private static readonly XName startScanAttribute = "start_scan";
    private static readonly XName precursorNeutralMassAttribute = "precursor_neutral_mass";
    private static readonly XName assumedChargeAttribute = "assumed_charge";
    private static readonly XName retentionTimeInSecondsAttribute = "retention_time_sec";

    public ProteomeDiscovererPepXmlQueryTitleReader(IAskForMgfFile mgfFinder, FileInfo pepXmlFileInfo)
    {
      // Both extensions are stripped before .mgf is added: sample.pep.xml becomes sample.pep, then
      // sample.mgf.
      mgfFileName = Path.ChangeExtension(Path.GetFileNameWithoutExtension(pepXmlFileInfo.Name), ".mgf");
      // Created once per reader and reused for every query of this pepXml file.
      mgfFiles = new MascotGenericFormatFiles(mgfFinder);
    }

    /// <summary>
    /// <see cref="IPepXmlQueryTitleReader.PossibleTitles"/>
    /// </summary>
    public IEnumerable<string> PossibleTitles(XElement spectrumQuery)
    {
      var queryDetails = ExtractQueryMatchingDetails(spectrumQuery);
      try
      {
        var mgfFile = mgfFiles.File(mgfFileName);
        if (mgfFile == null)
          throw SkipFileException.CreateMissingMgfException();
        // The result is deferred and unordered. Matching runs only when the caller enumerates it,
        // and PLINQ does not keep the MGF entry order.
        return mgfFile.Entries.AsParallel()
                             .Where(entry => entry.Matches(queryDetails.MassCharge.MZ,
                               queryDetails.Charge, queryDetails.StartScan, queryDetails.RetentionTime))
                             .Select(entry => entry.SequestConventionTitle);
      }
      catch (InvalidOperationException)
      {
        // An InvalidOperationException raised while getting the file yields no titles for this
        // query instead of propagating.
        return Enumerable.Empty<string>();
      }
    }
    
    private static QueryMatchingDetails ExtractQueryMatchingDetails(XElement spectrumQuery)
    {
      // The numeric attribute values are cast to int, so any fractional part is dropped.
      var startScan = (int) spectrumQuery.RequiredAttributeAsNumber(startScanAttribute);
      var assumedCharge = (int) spectrumQuery.RequiredAttributeAsNumber(assumedChargeAttribute);
      var precursorMass = spectrumQuery.RequiredAttributeAsNumber(precursorNeutralMassAttribute);
      // The m/z used for matching is derived from the precursor mass attribute and the assumed
      // charge.
      var massCharge = MassCharge.FromMHPlus(precursorMass, assumedCharge);
      var retentionTime = TimeSpan.FromSeconds(spectrumQuery.RequiredAttributeAsNumber(retentionTimeInSecondsAttribute));
      
      return new QueryMatchingDetails(startScan, massCharge, assumedCharge, retentionTime);
    }
    
    /// <summary>
    /// Immutable bundle of the values every MGF entry is matched against.
    /// </summary>
    private class QueryMatchingDetails
    {
      private readonly int startScan;
      private readonly MassCharge massCharge;
      private readonly int charge;
      private readonly TimeSpan retentionTime;

      public QueryMatchingDetails(int startScan, MassCharge massCharge, int charge, TimeSpan retentionTime)
      {
        this.massCharge = massCharge;
        this.retentionTime = retentionTime;
        this.startScan = startScan;
        this.charge = charge;
      }

      public int StartScan
      {
        get { return startScan; }
      }

      public int Charge
      {
        get { return charge; }
      }

      public MassCharge MassCharge
      {
        get { return massCharge; }
      }

      public TimeSpan RetentionTime
      {
        get { return retentionTime; }
      }
    }
  }
}
